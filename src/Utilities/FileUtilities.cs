using System.IO;
using System.Linq;

namespace O365Comm.Utilities
{
    /// <summary>
    /// File system helpers
    /// </summary>
    public static class FileUtilities
    {
        /// <summary>
        /// Removes the characters in <see cref="Path.GetInvalidPathChars"/> from a path. Only invalid
        /// path characters are removed; characters that are valid in a path but not in a file name
        /// (such as ':' '*' '?') and separators are kept, as are ".." segments.
        /// </summary>
        /// <param name="path">Path to clean; null gives null</param>
        /// <returns>The path without invalid path characters</returns>
        public static string RemoveInvalidPathSymbols(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            var invalid = Path.GetInvalidPathChars();
            return new string(path.Where(c => !invalid.Contains(c)).ToArray());
        }
    }
}
