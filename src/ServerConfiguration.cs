/*
 * Copies the handler's AppConfiguration into a flat object of strings, numbers and flags, so a
 * serializer sees plain values and no enums or nested types. The constructor reads every setting
 * once; because each value is assigned, a later change to the configuration does not reach an
 * instance that is already built.
 */
namespace Westwind.WebConnection
{
    /// <summary>
    /// The module's settings as plain values, as ShowStatusJson.wc serializes them.
    /// </summary>
    public class ServerConfiguration
    {
        /// <summary>
        /// config must not be null, because the first line dereferences it. Every property is set
        /// here, but the setters stay public, so a caller may still change the copy after
        /// construction.
        /// </summary>
        public ServerConfiguration(AppConfiguration config)
        {
            // Enum settings become their names through ToString, so the JSON carries text such as
            // "File" or "Com" rather than a number; the tests match "MessagingMechanism":"File"
            // literally.
            MessagingMechanism = config.MessagingMechanism.ToString();
            ServerCount = config.ServerCount;
            ComServerProgId = config.ComServerProgId;
            // The loading mode is turned into its name the same way, so it shows as LoadBased or
            // RoundRobin in the status output.
            ComServerLoadingMode = config.ComServerLoadingMode.ToString();
            UseStaComServers = config.UseStaComServers;
            AutoStartServers = config.AutoStartServers;
            Timeout = config.Timeout;
            TempPath = config.TempPath;
            TempFilePrefix = config.TempFilePrefix;
            ExeFile = config.ExeFile;
            UpdateFile = config.UpdateFile;
            UpdateNoComRegistration = config.UpdateNoComRegistration;
            AdminAccount = config.AdminAccount;
            AdminPage = config.AdminPage;
            LogDetail = config.LogDetail;
            LiveReloadEnabled = config.LiveReloadEnabled;
            LiveReloadExtensions = config.LiveReloadExtensions;
            UseWebSockets = config.UseWebSockets;
            WebSocketProcessScriptmap = config.WebSocketProcessScriptmap;
            UseCustomManifestLoading = config.UseCustomManifestLoading;
            MessageDisplayFooter = config.MessageDisplayFooter;
        }

        public string MessagingMechanism { get; set; }
        public int ServerCount { get; set; }
        public string ComServerProgId { get; set; }
        public string ComServerLoadingMode { get; set; }
        public bool UseStaComServers { get; set; }
        public bool AutoStartServers { get; set; }
        public int Timeout { get; set; }
        public string TempPath { get; set; }
        public string TempFilePrefix { get; set; }
        public string ExeFile { get; set; }
        public string UpdateFile { get; set; }
        public bool UpdateNoComRegistration { get; set; }
        public string AdminAccount { get; set; }
        public string AdminPage { get; set; }
        public bool LogDetail { get; set; }
        public bool LiveReloadEnabled { get; set; }
        public string LiveReloadExtensions { get; set; }
        public bool UseWebSockets { get; set; }
        public string WebSocketProcessScriptmap { get; set; }
        public bool UseCustomManifestLoading { get; set; }
        public string MessageDisplayFooter { get; set; }
    }
}
