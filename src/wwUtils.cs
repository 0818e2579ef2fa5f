using System;
using System.IO;

namespace Westwind.Tools
{
    public static class wwUtils
    {
        private static readonly object LogLock = new object();

        /// <summary>
        /// Appends a time-stamped line to a log file, creating its folder when missing.
        /// </summary>
        public static void LogString(string message, string file)
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " - " + message + "\r\n");
            }
        }
    }
}
