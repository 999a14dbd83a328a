/*
 * The sequential ANSI layout of SHFILEINFO for P/Invoke; its two strings are fixed inline buffers
 * of 260 and 80 characters, and the marshaller copies them in place.
 */
using System;
using System.Runtime.InteropServices;

namespace O365Comm.Utilities
{
    /// <summary>
    /// Win32 SHFILEINFO, filled by SHGetFileInfo (see <see cref="OSImages"/>).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }
}
