using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace Quavilor.SecondScreen.Diagnostics
{
    /// <summary>
    /// Writes one diagnostic line through Trace, named by the calling class and method; the
    /// program that uses the library decides where the lines go.
    /// </summary>
    public static class Log
    {
        public static void Write(string message,
                                 [CallerFilePath] string callerFilePath = "",
                                 [CallerMemberName] string callerMemberName = "")
        {
            // Each class of the library stands in a file of its own name.
            Trace.WriteLine(Path.GetFileNameWithoutExtension(callerFilePath) + "." + callerMemberName + " " + message);
        }

        /// <summary>
        /// Keeps a quarter of the value, at most four characters, at each end and stars the rest, so
        /// that an identifier, or a SID at the start of a path, is never logged whole. Null and
        /// empty values are returned as they are.
        /// </summary>
        public static string MaskString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            int keep = Math.Min(4, value.Length / 4);
            return value.Substring(0, keep) + new string('*', value.Length - 2 * keep) + value.Substring(value.Length - keep);
        }
    }
}
