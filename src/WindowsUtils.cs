using System;
using System.Runtime.InteropServices;

namespace Westwind.Tools
{
    public static class WindowsUtils
    {
        /// <summary>
        /// Version of the runtime the code is running on.
        /// </summary>
        public static string GetDotnetVersion()
        {
            return RuntimeInformation.FrameworkDescription;
        }

        /// <summary>
        /// Version of the operating system: the version number, or with full the whole
        /// description.
        /// </summary>
        public static string GetWindowsVersion(bool full)
        {
            return full ? RuntimeInformation.OSDescription : Environment.OSVersion.Version.ToString();
        }
    }
}
