/*
 * Drives the static Logger end to end. A test points it at a temp folder, enables it, writes every
 * kind of entry, shuts it down, then reads the file back line by line. Logger state is static and
 * shared, so the constructor shuts down any open log and Dispose leaves it closed, disabled and
 * without a file for other tests. The second test checks that nothing is written while logging is
 * off or when no usable folder is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using O365Comm.Utilities;
using Xunit;

namespace O365Comm.Tests
{
    public class LoggerTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, which
        /// Dispose deletes.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "O365CommLog" + Guid.NewGuid().ToString("N"));

        public LoggerTests()
        {
            Logger.Shutdown();
        }

        /// <summary>
        /// Leaves the logger as the other tests expect it: closed, off and without a file.
        /// </summary>
        public void Dispose()
        {
            Logger.Shutdown();
            Logger.Enable = false;
            // A path containing a null character cannot be made, so this clears Logger.Filename,
            // as the second test shows.
            Logger.SetDataFolder("\0");
            if (Directory.Exists(mFolder))
            {
                Directory.Delete(mFolder, true);
            }
        }

        /// <summary>
        /// Message bodies are stored in CDATA as base64 of UTF-16 text (Encoding.Unicode). 9 is the
        /// length of the CDATA opening marker, and the text runs up to the first "]]&gt;" after it.
        /// </summary>
        private static string decode(string line)
        {
            int start = line.IndexOf("<![CDATA[", StringComparison.Ordinal) + 9;
            int end = line.IndexOf("]]>", start, StringComparison.Ordinal);
            return Encoding.Unicode.GetString(Convert.FromBase64String(line.Substring(start, end - start)));
        }

        [Fact]
        public void LogMethodsWriteLinesToTheLogFile()
        {
            Logger.SetDataFolder(mFolder);
            Logger.Enable = true;
            var uri = new Uri("http://host/sites/demo/");

            // Base64 cannot contain "]]>" or "<", so this text survives the CDATA wrapping and
            // decodes unchanged.
            Logger.LogMessage("hello ]]> <there>");
            Logger.LogMessage(uri, "with uri");
            Logger.LogError("bad thing");
            Logger.LogError(uri, "bad at uri");
            Logger.LogException(new InvalidOperationException("outer", new Exception("inner")));
            Logger.LogException(uri, "text only");
            var xml = new XmlDocument();
            xml.LoadXml("<a><b>x</b></a>");
            Logger.LogXml(xml.DocumentElement);
            // ExitingMethod returns its first argument, so it can sit in a return statement.
            Assert.True(Logger.ExitingMethod(true, "done"));
            // Shutdown closes the file and also turns Enable off, as checked below.
            Logger.Shutdown();

            // The log file may be in a subfolder of the data folder, hence the recursive search.
            // Filename must name the same file.
            string logFile = Directory.GetFiles(mFolder, "O365Comm.log", SearchOption.AllDirectories).Single();
            Assert.Equal(logFile, Logger.Filename);
            Assert.False(Logger.Enable);
            string[] lines = File.ReadAllLines(logFile);
            // Nine lines: one each for the six Log calls and LogXml, plus two from ExitingMethod
            // (its message, then the ExitingMethod line).
            Assert.Equal(9, lines.Length);
            Assert.StartsWith("<Message Src=\"", lines[0]);
            Assert.Equal("hello ]]> <there>", decode(lines[0]));
            Assert.Contains("<Uri>http://host/sites/demo/</Uri>", lines[1]);
            Assert.Equal("with uri", decode(lines[1]));
            // ERROR and EXCEPTION entries hold plain text after the opening tag, not base64.
            Assert.EndsWith(">bad thing</ERROR>", lines[2]);
            Assert.EndsWith("<Uri>http://host/sites/demo/</Uri>bad at uri</ERROR>", lines[3]);
            // The exception text joins the outer and inner messages with "; ".
            Assert.EndsWith(">outer; inner</EXCEPTION>", lines[4]);
            Assert.EndsWith("<Uri>http://host/sites/demo/</Uri>text only</EXCEPTION>", lines[5]);
            Assert.Equal("<b>x</b>", decode(lines[6]));
            Assert.Equal("done", decode(lines[7]));
            Assert.StartsWith("<ExitingMethod>", lines[8]);
            // Every entry names the same frame, the one that called the Logger, whatever the
            // path through the Logger (ExitingMethod passes its message through LogMessage).
            string src = lines[0].Substring(14, lines[0].IndexOf('"', 14) - 14);
            Assert.NotEqual(string.Empty, src);
            Assert.All(lines.Skip(1).Take(7), l => Assert.Contains("Src=\"" + src + "\"", l));
            Assert.Equal("<ExitingMethod>" + src + "</ExitingMethod>", lines[8]);

            // Writing after Shutdown reopens nothing, and a new run appends to the same file.
            Logger.LogError("after shutdown");
            Logger.Enable = true;
            Logger.LogError("second run");
            Logger.Shutdown();
            // Skips the nine lines of the first run and strips the tags, leaving only the text of
            // the second run.
            Assert.Equal(new[] { "second run" },
                File.ReadAllLines(logFile).Skip(9).Select(l => l.Substring(l.IndexOf("\">", StringComparison.Ordinal) + 2).Replace("</ERROR>", "")));
        }

        [Fact]
        public void NothingIsWrittenWhenDisabledOrWithoutAFolder()
        {
            Logger.SetDataFolder(mFolder);
            // SetDataFolder works out Filename and creates its folder, but the file is only made
            // once something is written.
            string logFile = Logger.Filename;
            Assert.StartsWith(mFolder, logFile);
            Logger.Enable = false;
            Logger.LogError("off");
            Logger.LogMessage("off");
            Assert.True(Directory.Exists(Path.GetDirectoryName(logFile)));
            Assert.False(File.Exists(logFile));

            // A folder that cannot be made leaves no file name, so logging stays off.
            Logger.SetDataFolder("\0");
            Assert.Equal(string.Empty, Logger.Filename);
            Logger.Enable = true;
            Logger.LogError("nowhere");
            Logger.Shutdown();
            Assert.False(File.Exists(logFile));
        }
    }
}
