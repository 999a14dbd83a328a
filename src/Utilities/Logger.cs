/*
 * Holds a date wrapper that formats values the way SharePoint date fields are written, and a
 * static logger that appends one XML-like line per call to a single file. Writing only happens
 * once SetDataFolder has set Filename and Enable is true. The file is opened by the first write
 * and stays open until Shutdown. _syncLock guards the writer, the old-log check and Shutdown, so
 * calls from several threads don't interleave lines.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using O365Comm.REST;

namespace O365Comm.Utilities
{
    public class SharePointISODateTime
    {
        public SharePointISODateTime(DateTime dt) {
            // UTC values are converted to local time; Local and Unspecified values are stored as
            // given.
            mDateTime = dt.Kind != DateTimeKind.Utc ? dt : dt.ToLocalTime();
        }

        DateTime mDateTime = System.DateTime.Now;
        public DateTime DateTime {
            get { return mDateTime; }
            set { mDateTime = value; }
        }

        /// <summary>
        /// Equal to another wrapper, or to a plain DateTime, with the same ticks; DateTime.Equals
        /// ignores Kind.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj is SharePointISODateTime) {
                return mDateTime.Equals((obj as SharePointISODateTime).DateTime);
            } else if (obj is DateTime) {
                return mDateTime.Equals((DateTime)obj);
            }
            return false;
        }

        public override int GetHashCode() {
            return mDateTime.GetHashCode();
        }

        public override string ToString() {
            return ToSharePointDateTimeString();
        }

        /// <summary>
        /// Gives the date part only, with a literal midnight time and no zone suffix.
        /// </summary>
        public string ToSharePointDateOnlyString() {
            return mDateTime.ToString("yyyy'-'MM'-'dd'T00:00:00'");
        }
        /// <summary>
        /// Writes the stored time without a zone suffix. ToZuluString instead converts to UTC and
        /// ends in 'Z', treating an Unspecified value as local.
        /// </summary>
        public string ToSharePointDateTimeString() {
            return mDateTime.ToString("yyyy'-'MM'-'ddTHH':'mm':'ss");
        }
        public string ToZuluString() {
            return mDateTime.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'");
        }
    }

    public class Logger
    {
        /// <summary>
        /// Empty until SetDataFolder succeeds; an empty name turns off all writing.
        /// </summary>
        public static string Filename { get; private set; } = string.Empty;

        public static bool Enable { get; set; } = false;

        /// <summary>
        /// Default index of the stack-trace line recorded as the log source.
        /// </summary>
        const int c_stackDeepLevel = 4;

        private static object _syncLock = new object();

        /// <summary>
        /// Creates the data folder and its two nested subfolders when they are missing, and points
        /// Filename at the log file inside them. An existing log created more than seven whole days
        /// ago is deleted so a fresh file starts: an eight-day-old file goes, while one seven and a
        /// half days old stays. Any failure leaves Filename empty, which turns logging off.
        /// </summary>
        public static void SetDataFolder(string path)
        {

            try
            {

                //--- create a 1. Data Folder
                string localPath = path;
                if (!Directory.Exists(localPath))
                {
                    Directory.CreateDirectory(localPath);
                }

                //--- create a "MindManager Explorer for SharePoint" Folder
                localPath = Path.Combine(localPath, "MindManager Explorer for SharePoint");
                if (!Directory.Exists(localPath))
                {
                    Directory.CreateDirectory(localPath);
                }

                //--- create a logs Folder
                localPath = Path.Combine(localPath, "logs");
                if (!Directory.Exists(localPath))
                {
                    Directory.CreateDirectory(localPath);
                }

                var path2Log = Path.Combine(localPath, "O365Comm.log");
                if (File.Exists(path2Log))
                {
                    lock (_syncLock)
                    {
                        DateTime creationTime = File.GetCreationTime(path2Log);
                        if ((DateTime.Now - creationTime).Days > 7)
                        {
                            File.Delete(path2Log);
                        }
                    }
                }

                Filename = path2Log;
            }
            catch
            {
                Filename = string.Empty;
            }
        }

        /// <summary>
        /// Turns logging off before flushing and closing the writer. The writer is cleared even if
        /// closing throws, so a later write, with Enable set again, opens the file anew.
        /// </summary>
        public static void Shutdown()
        {
            if (m_textWriter != null)
            {
                lock (_syncLock)
                {
                    try
                    {
                        Enable = false;
                        m_textWriter.Flush();
                        m_textWriter.Close();
                        m_textWriter.Dispose();
                    }
                    finally
                    {
                        m_textWriter = null;
                    }
                }
            }
        }

        public static void EnteringMethod()
        {
            writeToLog("<EnteringMethod>" + getRelevantStackTrace(c_stackDeepLevel) + "</EnteringMethod>");
        }

        public static void ExitingMethod()
        {
            writeToLog("<ExitingMethod>" + getRelevantStackTrace(c_stackDeepLevel) + "</ExitingMethod>");
        }
        public static bool ExitingMethod(bool result)
        {
            writeToLog("<ExitingMethod>" + getRelevantStackTrace(c_stackDeepLevel) + "</ExitingMethod>");
            return result;
        }

        public static bool ExitingMethod(bool result, string message)
        {
            // LogMessage adds one frame between this method's caller and the stack lookup, so
            // depth + 1 records the same caller line as the line below.
            LogMessage(message, c_stackDeepLevel + 1);
            writeToLog("<ExitingMethod>" + getRelevantStackTrace(c_stackDeepLevel) + "</ExitingMethod>");
            return result;
        }

        public static void LogMessage(string message, int stackDeepLevel = c_stackDeepLevel)
        {
            // The message is encoded as UTF-16 and written as Base64 inside CDATA, so any text,
            // even ']]>' or markup, keeps the line well formed. LogError and LogException insert
            // their text as it is.
            writeToLog("<Message Src=\"" + getRelevantStackTrace(stackDeepLevel) + "\"><![CDATA[" + Convert.ToBase64String(Encoding.Unicode.GetBytes(message)) + "]]></Message>");
        }

        public static void LogMessage(Uri uri, string message)
        {
            writeToLog(string.Format("<Message Src=\"{0}\"><Uri>{1}</Uri><![CDATA[{2}]]></Message>", getRelevantStackTrace(c_stackDeepLevel), uri, Convert.ToBase64String(Encoding.Unicode.GetBytes(message))));
        }

        public static void LogXml(XmlNode xmlNode)
        {
            writeToLog("<XmlNode Src=\"" + getRelevantStackTrace(c_stackDeepLevel) + "\"><![CDATA[" + Convert.ToBase64String(Encoding.Unicode.GetBytes(xmlNode.InnerXml)) + "]]></XmlNode>");
        }

        public static void LogError(string message)
        {
            writeToLog("<ERROR Src=\"" + getRelevantStackTrace(c_stackDeepLevel) + "\">" + message + "</ERROR>");
        }

        public static void LogError(Uri uri, string message)
        {
            writeToLog(string.Format("<ERROR Src=\"{0}\"><Uri>{1}</Uri>{2}</ERROR>", getRelevantStackTrace(c_stackDeepLevel), uri, message));
        }

        public static void LogException(Exception sysex)
        {
            writeToLog("<EXCEPTION Src=\"" + getRelevantStackTrace(c_stackDeepLevel) + "\">" + GetExceptionMessage(sysex) + "</EXCEPTION>");
        }

        public static void LogException(Uri uri, Exception sysex)
        {
            writeToLog(string.Format("<EXCEPTION Src=\"{0}\"><Uri>{1}</Uri>{2}</EXCEPTION>", getRelevantStackTrace(c_stackDeepLevel), uri, GetExceptionMessage(sysex)));
        }

        public static void LogException(Uri uri, string msg)
        {
            writeToLog(string.Format("<EXCEPTION Src=\"{0}\"><Uri>{1}</Uri>{2}</EXCEPTION>", getRelevantStackTrace(c_stackDeepLevel), uri, msg));
        }

        public static void LogException(SPException spEx)
        {
            writeToLog(
                $"<EXCEPTION Src=\"{getRelevantStackTrace(c_stackDeepLevel)}\"><Uri>{spEx.SPUri}</Uri><Code>{spEx.SPCode}</Code>{GetExceptionMessage(spEx)}</EXCEPTION>");
        }

        /// <summary>
        /// Joins the message of the exception and of each inner exception, outermost first, with ';
        /// '.
        /// </summary>
        internal static string GetExceptionMessage(Exception ex)
        {
            var msg = ex.Message;
            Exception inner = ex.InnerException;

            while (inner != null)
            {
                msg += "; " + inner.Message;
                inner = inner.InnerException;
            }

            return msg;
        }

        /// <summary>
        /// Takes one line of the current stack trace by index, counting from the top. Each extra
        /// call between the public logging method and this one shifts the wanted line down by one.
        /// A trace with too few lines gives an empty string.
        /// </summary>
        private static string getRelevantStackTrace(int stackDeepLevel = c_stackDeepLevel)
        {
            string[] stackTraceLines = Environment.StackTrace.Split('\n');
            if (stackTraceLines.Length > stackDeepLevel)
            {
                return stackTraceLines[stackDeepLevel].Trim();
            }
            return String.Empty;
        }

        private static TextWriter m_textWriter = null;

        /// <summary>
        /// Enable is checked again inside the lock because Shutdown may have turned it off in the
        /// meantime. The writer is created on the first write and kept open; buffered lines are
        /// flushed at the latest by Shutdown.
        /// </summary>
        private static void writeToLog(string message)
        {
            if (!string.IsNullOrEmpty(Filename) && Enable)
            {
                lock(_syncLock) {
                    if (Enable)
                    {
                        if (m_textWriter == null)
                        {
                            m_textWriter = File.AppendText(Filename);
                        }

                        m_textWriter.WriteLine(message);
                    }
                }
            }
        }

    }
}
