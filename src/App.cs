using System;
using System.IO;

namespace Westwind.WebConnection
{
    /// <summary>
    /// Application wide state of the module: its configuration, error page texts,
    /// hold flag and log file.
    /// </summary>
    public static class App
    {
        public static AppConfiguration Configuration { get; set; } = new AppConfiguration();

        /// <summary>
        /// Texts of the webConnectionErrorPages section that replace the message of the
        /// matching error pages.
        /// </summary>
        public static AppErrorMessagePages ErrorMessagePages { get; set; } = new AppErrorMessagePages();

        /// <summary>
        /// When true, requests of users that aren't admins get the maintenance page.
        /// </summary>
        public static bool HoldRequests { get; set; }

        public static string LogFile { get; set; } =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "WebConnectionModule.log");

        public static string WebConnectionVersion { get; } =
            "WebConnectionModule " + typeof(App).Assembly.GetName().Version;
    }
}
