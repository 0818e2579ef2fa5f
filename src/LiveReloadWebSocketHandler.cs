using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.Web.WebSockets;

namespace Westwind.WebConnection
{
    /// <summary>
    /// The live reload socket of a page. A watch on the site's files sends "Refresh"
    /// to every open live reload socket when a file with one of the LiveReloadExtensions
    /// changes, and the page's injected script reloads on it.
    /// </summary>
    public class LiveReloadWebSocketHandler : WebSocketHandler
    {
        public string Id { get; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Sockets created by LiveReloadWebSocketHandlerFactory, by Id.
        /// </summary>
        public static Dictionary<string, LiveReloadWebSocketHandler> ActiveSockets =
            new Dictionary<string, LiveReloadWebSocketHandler>();

        private static FileSystemWatcher Watcher;

        static LiveReloadWebSocketHandler()
        {
            if (HttpRuntime.AppDomainAppPath != null)
                StartFileWatcher(HttpRuntime.AppDomainAppPath);
        }

        /// <summary>
        /// Watches the folder and its subfolders for changed files.
        /// </summary>
        public static void StartFileWatcher(string folder)
        {
            Watcher?.Dispose();
            Watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true };
            Watcher.Changed += OnFileChanged;
            Watcher.Created += OnFileChanged;
            Watcher.Renamed += OnFileChanged;
            Watcher.EnableRaisingEvents = true;
        }

        private static void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            string extension = Path.GetExtension(e.FullPath);
            if (string.IsNullOrEmpty(extension) ||
                !App.Configuration.LiveReloadExtensions.Split(',').Any(ext => ext.Trim().Equals(extension, StringComparison.OrdinalIgnoreCase)))
                return;

            foreach (var socket in ActiveSockets.Values.ToList())
                socket.Send("Refresh");
        }

        public override void OnClose()
        {
            ActiveSockets.Remove(Id);
        }
    }
}
