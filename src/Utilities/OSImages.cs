/*
 * Gets small shell icons for a file extension or a folder through the Windows shell API. It
 * returns managed copies so the native handles can be destroyed straight away. For an extension,
 * an empty temporary file with that extension is created so the shell has a real file to describe.
 */
using System;

using System.IO;
using System.CodeDom.Compiler;

using System.Drawing;
using System.Runtime.InteropServices;

namespace O365Comm.Utilities
{
#pragma warning disable 649

    internal class Win32
    {
        /// <summary>
        /// Flags for SHGetFileInfo. The large icon is the zero default, so only the small flag
        /// changes the size.
        /// </summary>
        public const uint SHGFI_ICON = 0x000000100;     // get icon
        public const uint SHGFI_LARGEICON = 0x000000000;    // get large icon
        public const uint SHGFI_SMALLICON = 0x000000001;    // get small icon

        [DllImport("shell32.dll")]
        public static extern IntPtr SHGetFileInfo(string pszPath,
                                            uint dwFileAttributes,
                                            ref SHFILEINFO psfi,
                                            uint cbSizeFileInfo,
                                            uint uFlags);

        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr hIcon);
    }
#pragma warning restore 649

    public sealed class OSImages
    {
        const uint conFILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        public OSImages () 
        {
        }


        public static Icon GetFileIcon(string fileExtension)
        {
            // With no extension, the icon of the user's Documents folder is returned instead.
            if (String.IsNullOrEmpty(fileExtension))
            {
                return OSImages.GetFolderIcon(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            }
            // The temporary file is not kept, so the collection deletes it when it is disposed at
            // the end of this block.
            using (TempFileCollection tfc = new TempFileCollection())
            {
                string tempFile = tfc.AddExtension(fileExtension, false);
                if (tempFile.Length > 0)
                {
                    // Creating and at once closing the file leaves it empty but present on disk
                    // for the shell to inspect.
                    File.Create(tempFile).Dispose();
                    SHFILEINFO shinfo = new SHFILEINFO();
                    Win32.SHGetFileInfo(tempFile, 0, ref shinfo, (uint)Marshal.SizeOf(shinfo), Win32.SHGFI_ICON | Win32.SHGFI_SMALLICON);
                    // Icon.FromHandle does not take ownership of the handle, so a copy is
                    // returned and the native icon destroyed.
                    Icon icon = (Icon)Icon.FromHandle(shinfo.hIcon).Clone();
                    Win32.DestroyIcon(shinfo.hIcon);
                    return icon;
                }
                else
                {
                    return OSImages.GetFolderIcon(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                }
            }
        }


        public static Icon GetFolderIcon(string folderPath)
        {

            SHFILEINFO shinfo = new SHFILEINFO();
            // The directory attribute is passed with the path. The icon is cloned and the native
            // handle destroyed in the same order as in GetFileIcon.
            Win32.SHGetFileInfo(folderPath, conFILE_ATTRIBUTE_DIRECTORY, ref shinfo, (uint)Marshal.SizeOf(shinfo), Win32.SHGFI_ICON | Win32.SHGFI_SMALLICON);
            Icon icon = (Icon)Icon.FromHandle(shinfo.hIcon).Clone();
            Win32.DestroyIcon(shinfo.hIcon);
            return icon;

        }
    }
}
