// Stand-in for the maker's shared library (Elnerex): only the members O365Comm calls.
using System;
using System.Diagnostics;

namespace Elnerex.IO.Log
{
    /// <summary>
    /// The client's log: debug lines go to the debug trace listeners.
    /// </summary>
    public static class ClientLogManager
    {
        public static void LogDebug(string message, string category, string source)
        {
            Debug.WriteLine($"{DateTime.Now:O} [{category}] {source}: {message}");
        }
    }
}
