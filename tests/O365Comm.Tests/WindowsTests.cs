/*
 * Checks that WindowsCredentialsDialog gives up cleanly off Windows: no stored credential is read,
 * Show returns Abort, and two exception entries naming the site URI go to the log. Logger is
 * static, so the test points it at a fresh temp folder and Dispose shuts it down, disables it and
 * repoints it before deleting that folder.
 */
using System;
using System.IO;
using System.Linq;
using O365Comm.Utilities;
using Xunit;

namespace O365Comm.Tests
{
    public class WindowsTests : IDisposable
    {
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "O365CommWin" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Logger.Shutdown();
            Logger.Enable = false;
            Logger.SetDataFolder("\0");
            if (Directory.Exists(mFolder))
            {
                Directory.Delete(mFolder, true);
            }
        }

        [Fact]
        public void CredentialsDialogAndStoreEndAfterLoggingOffWindows()
        {
            // The test only runs off Windows, where the dialog cannot be shown.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return;
            }
            // Shutting down first means the new data folder takes effect for fresh logging.
            Logger.Shutdown();
            Logger.SetDataFolder(mFolder);
            Logger.Enable = true;
            var uri = new Uri("http://host/sites/demo/");
            var dialog = new WindowsCredentialsDialog(uri);

            Assert.False(dialog.ReadStoredCredential());
            // Show returns a System.Windows.Forms.DialogResult, which the test project does not reference.
            object result = typeof(WindowsCredentialsDialog).GetMethod(nameof(WindowsCredentialsDialog.Show))
                .Invoke(dialog, new object[] { "NTLM,Negotiate", null, "Sign in" });
            Assert.Equal("Abort", result.ToString());
            // Logging stops before the file is read so the test sees every entry.
            Logger.Shutdown();

            string[] lines = File.ReadAllLines(Logger.Filename);
            Assert.Equal(2, lines.Count(l => l.StartsWith("<EXCEPTION") && l.Contains("<Uri>" + uri + "</Uri>")));
            Assert.Null(dialog.Name);
        }
    }
}
