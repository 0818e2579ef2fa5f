using System;
using System.IO;
using System.Web;
using Westwind.WebConnection;

namespace Westwind.WebConnection
{

    /// <summary>
    /// This HTTP Module rewrites requests for `.htm` and `.html` files
    /// to the same path with `.livereload` appended to the extension,
    /// when live reload is enabled in the configuration.
    /// <config>
    ///  <modules>
    ///  <add name="WebConnectionLiveReload"
    ///       type="Westwind.WebConnection.LiveReloadModule"/>
    ///  </modules>
    /// </config>
    /// </summary>
    public class LiveReloadModule : IHttpModule
    {

        public void Init(HttpApplication context)
        {
            // The setting is read only when the module initializes, so changing it later has no
            // effect until the application restarts.
            if (App.Configuration.LiveReloadEnabled)
                context.BeginRequest +=
               new EventHandler(Context_BeginRequest);
        }

        private void Context_BeginRequest(object sender, EventArgs e)
        {
            HttpApplication app = sender as HttpApplication;
            if (app == null)
                return;

            string path = app.Context.Request.Path;
            if (string.IsNullOrEmpty(path))
                return;

            string extension = Path.GetExtension(path);
            // The comparison is case-sensitive, so only lowercase ".htm" and ".html" extensions
            // are rewritten.
            if (string.IsNullOrEmpty(extension) || (extension != ".htm" && extension != ".html"))
                return;

            // For example, "/docs/index.html" becomes "/docs/index.html.livereload".
            var newPath = path + ".livereload";
            app.Context.RewritePath(newPath);
        }

        public void Dispose()
        {
        }
    }
}
