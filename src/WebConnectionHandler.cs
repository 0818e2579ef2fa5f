/*
 * Serves every IIS request mapped to the handler. Each request is set up with its own state, then
 * WebSocket and live-reload traffic is routed, built-in admin commands are run, or the request
 * goes to a File, COM or single-instance COM processor. That processor fills
 * RequestContext.ResponseOutput with a raw HTTP response. SendResponse parses its status line and
 * headers into the ASP.NET Response, may inject the live-reload script, and streams the body or a
 * referenced file. Static state is shared by all requests, while instance properties last one
 * request and are cleared in ProcessRequest's finally block.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web;
using System.Web.Security;
using System.Linq;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Principal;
using Westwind.Tools;

namespace Westwind.WebConnection
{
    /// <summary>
    /// Web Connection IIS HTTP Handler.
    /// 
    /// Configured in web.config:
    ///   <add name="WebConnectionDotNet" verb="*" path="*.wc"
    ///          type="Westwind.WebConnection.WebConnectionHandler" />
    /// </summary>
    public class WebConnectionHandler : IHttpHandler
    {
        // static var so it hangs out after first request
        internal static DateTime ServerStartTime = DateTime.UtcNow;

        /// <summary>
        /// Javascript emmitted into the OnLoad event of the Response
        /// when LiveReload is enabled. Pass in the URL to the script
        /// and retry timeout
        /// </summary>
        public const string LiveReloadScript =  
        "\r\n" + 
            @"<!-- West Wind Live Reload -->
<script>
(function(retryTimeout) {{

setTimeout(function () {{
    if (!WebSocket) {{
        console.log(""No WebSocket support available for LiveReload to work."");
        return;
    }}

    var retry = 0;
    var isClosing = false;
    var connection = tryConnect(true);

    function tryConnect(retryOnFail){{

        try{{
            var host = '{0}';
            connection = new WebSocket(host); 
        }}
        catch(ex) {{ 
            console.log('WebSocket connection failed: ' + ex);  
            if(retryOnFail)
                retryConnection();
        }}

        if (!connection)
           return null;


        connection.onmessage = function(message) 
        {{ 
            if (message.data == 'DelayRefresh') {{
                console.log('Live Reload Delayed Reload.');
                setTimeout( function() {{ location.reload(); }},retryTimeout);
            }}
            if (message.data == 'Refresh') 
              setTimeout(function() {{ location.reload(); }}, 10);
        }}    
        connection.onerror = function(event)  {{
            setTimeout(function() {{
                console.log('Live Reload Socket error.', event);
                if(retryOnFail && !isClosing)
                    retryConnection();
            }},1000);
        }}
        connection.onclose = function(event) {{
            setTimeout(function() {{
                console.log('Live Reload Socket closed.');
                if(retryOnFail && !isClosing)
                    retryConnection();
            }},1000); 
        }}
        connection.onopen = function(event) {{
            console.log('Live Reload socket connected.');
        }}
        return connection;  
    }}
    function retryConnection() {{   
          var interval = setInterval(function() {{ 
            console.log('Live Reload retrying connection.'); 
            connection = tryConnect(false);
            if(connection)
            {{
                if(connection.readyState === 1){{
                    location.reload(true);
                    clearInterval(interval);
                }} else {{
                    connection.onopen = function(event) {{
                        console.log('Live Reload socket connected.');
                        location.reload(true);
                        clearInterval(interval);
                    }}
                }}
            }}                 
        }},retryTimeout);
    }}

    // Prevent reload events triggered by closing the connection from interrupting navigation.
    window.addEventListener(""beforeunload"", function () {{
        isClosing = true;
        console.log(""Live Reload paused for page unload."");
        setTimeout(function () {{
            // Assume that the user clicked Stay on Page if this logic is executing after the timeout.
            isClosing = false;
            if (connection) {{
                connection.onopen = null;
                connection = tryConnect(true);
                console.log(""Live Reload resumed after unload was cancelled."");
            }}
        }}, 3500);
    }});

}}, 500);

}})({1});
</script>
<!-- End Live Reload -->
";
        

        /// <summary>
        /// Shared counter mixed into every RequestId so two requests on the same clock tick still
        /// get different ids. It is raised with Interlocked in ProcessRequest and never reset, so
        /// it keeps growing for the life of the app domain.
        /// </summary>
        private static int RequestIdIncrementer = 0;

        /// <summary>
        /// Current instance of the handler.
        /// </summary>
        public static WebConnectionHandler Current { get; set; }

        /// <summary>
        /// The HttpContext object the handler is executing under
        /// </summary>
        public HttpContext Context { get; set; }

        /// <summary>
        /// Short hand for Context.Request
        /// </summary>
        public HttpRequest Request { get; set; }

        /// <summary>
        /// Short hand for Context.Response
        /// </summary>
        public HttpResponse Response { get; set; }

        /// <summary>
        /// Flag that indicates whether a normal response should not be fired
        /// because an error page was already shown.
        /// </summary>
        public bool ResponseEnded { get; set; }

        /// <summary>
        /// Per-request helper created in ProcessRequest with this handler. The processors fill its
        /// ResponseOutput stream, SendResponse reads that stream, and ProcessRequest's finally
        /// block disposes it and sets this property back to null.
        /// </summary>
        public ContextHelper RequestContext { get; set; }

        /// <summary>
        /// A Request Id that is attached to the Web Connection request and passed back
        /// to the selected process to figure out which response belongs to the client.
        /// </summary>
        public string RequestId { get; set; }

        /// <summary>
        /// Flag that is used to store the User Id that is authenticated
        /// by IsAdminAuthenticated()
        /// </summary>
        public string AuthenticatedUser { get; set; }

        /// <summary>
        /// You will get errors relating to the HandlerBase being
        /// not re-useable if you set this to true. Make sure
        /// to keep it set as false.
        /// </summary>
        public bool IsReusable
        {
            // Returning false makes ASP.NET create a new handler for each request. Context,
            // Request, Response, RequestId and AuthenticatedUser are per-request instance state,
            // and concurrent requests would overwrite each other's values if one instance were
            // reused.
            get { return false; }
        }

        /// <summary>
        /// Boxed bool used two ways: as the once-per-app-domain flag for first-hit setup in
        /// ProcessRequest, and as the lock object for that setup and for loading
        /// DefaultPageTemplate. HandleUpdateExe sets it back to true so the next request runs
        /// first-hit setup again.
        /// </summary>
        private static object _isFirstHit = true;
        /// <summary>
        /// Cached page layout. Null means DefaultPageTemplate reloads it on its next read, and the
        /// readconfiguration admin command relies on that.
        /// </summary>
        private static string _DefaultPageTemplate = null;

        // Default output HTML template that can be overridden via _AdminTemplate.html file
        private const string STR_DefaultPageTemplate =
            @"<!DOCTYPE HTML>
<html>
<head>
<title>{0}</title>
<style>
body,html {{ font-size: 10pt; font-family: verdana, arial; margin: 0; padding: 0;}}
table,td,th {{  border-collapse:collapse; }}
th,td {{  text-align: left; padding: 5px;  }}
th {{ padding: 7px; color: white; background: #535353 }}
tr {{ border-bottom: 1px solid silver; }}
.container {{ margin: 0 10%; }}
.small {{font-size: 0.80em; }}
.page-header-text {{ font-size: 16pt; background:#535353;color:cornsilk;font-weight:bold;text-align:center;padding:8px; margin-bottom: 30px; }}
.alert {{margin: 10px auto 30px; width:auto; color:maroon;background:cornsilk;font-weight:bold;padding:15px 15px;border:solid 1px silver;}}
.table {{ border: 1px solid silver; }}
</style>
<script src='//code.jquery.com/jquery-1.12.0.min.js'></script>
</head>
<body>

<div class=""container"">
            <div class=""page-header-text"">
                <i class=""fa fa-gear""></i>
                {0}
            </div>

            <div>
                {1}
            </div>
        </div>
</div>

</body>
</html>";

        /// <summary>
        /// Lazily loads the page layout used by StandardPageBase. It prefers
        /// views\_AdminTemplate.html under the application root and falls back to
        /// STR_DefaultPageTemplate. Either way the result is a string.Format pattern with slot {0}
        /// for the header, {1} for the message and {2} for the footer.
        /// </summary>
        private static string DefaultPageTemplate
        {
            get
            {
                // Double-checked load. The outer test skips the lock on every call after the first
                // load, and the inner test stops a thread that waited on the lock from reading the
                // file a second time.
                if (_DefaultPageTemplate == null)
                {
                    lock (_isFirstHit)
                    {
                        if (_DefaultPageTemplate == null)
                        {
                            // The property is static, so it takes the path from
                            // HttpContext.Current. That works because StandardPageBase, the only
                            // reader, always runs during a request.
                            string file = Path.Combine(HttpContext.Current.Request.PhysicalApplicationPath, @"views\_AdminTemplate.html");
                            if (File.Exists(file))
                            {
                                _DefaultPageTemplate = File.ReadAllText(file);
                                // Every literal brace in the HTML file, such as CSS rules or
                                // script blocks, is doubled so string.Format prints it as written.
                                // The lines after this one restore the three placeholders. For
                                // example, "{0}" becomes "{{0}" here, "{{0}}" after the
                                // closing-brace replace, and "{0}" again after the restore.
                                // Meanwhile "body { margin:0 }" stays as "body {{ margin:0 }}" and
                                // prints with single braces.
                                _DefaultPageTemplate = _DefaultPageTemplate.Replace("{", "{{");
                                _DefaultPageTemplate = _DefaultPageTemplate.Replace("}", "}}");
                                // Only {0}, {1} and {2} become live placeholders again. Any other
                                // numbered placeholder in the template file stays escaped and
                                // prints literally.
                                _DefaultPageTemplate = _DefaultPageTemplate.Replace("{{0}}", "{0}");
                                _DefaultPageTemplate = _DefaultPageTemplate.Replace("{{1}}", "{1}");
                                _DefaultPageTemplate = _DefaultPageTemplate.Replace("{{2}}", "{2}");
                                var vroot = Westwind.Tools.WebUtils.ResolveServerUrl("~/");
                                // Application-relative "~/" links in the template are replaced
                                // once, at load time, with the root URL from ResolveServerUrl. The
                                // cached copy therefore already holds resolved paths.
                                _DefaultPageTemplate = _DefaultPageTemplate.Replace("~/", vroot);
                            }
                            else
                                _DefaultPageTemplate = STR_DefaultPageTemplate;

                        }
                    }
                }

                return _DefaultPageTemplate;
            }
            // Setting null, as the readconfiguration command does, makes the getter reread the
            // template file the next time a page is rendered.
            set { _DefaultPageTemplate = value; }
        }
      

        /// <summary>
        /// Http Handler main entry point
        /// </summary>
        /// <param name="context"></param>
        public void ProcessRequest(HttpContext context)
        {
            // Created only when detailed logging is on, so the finally block checks for null
            // before it logs the elapsed time.
            Stopwatch sw = null;
            try
            {
                // The HTTP objects are stored on the handler because the processors, SendResponse,
                // ErrorResponse and LogMessage all read Request and Response from this instance
                // instead of taking them as parameters.
                Context = context;
                Request = context.Request;
                Response = context.Response;
                ResponseEnded = false;
                RequestContext = new ContextHelper(this);

                Interlocked.Increment(ref RequestIdIncrementer);
                // Builds the id from the clock ticks with the first seven digits dropped, then the
                // shared counter, then an underscore and the managed thread id. With ticks
                // "638400000123456789", counter 42 and thread 17, the id is "0012345678942_17".
                // SendResponse later checks the RequestId header returned by the server process
                // against this value.
                RequestId = DateTime.Now.Ticks.ToString().Substring(7) + RequestIdIncrementer.ToString() + "_" + Thread.CurrentThread.ManagedThreadId.ToString();

                // With LogDetail on, the start of every request is logged here and its elapsed
                // milliseconds in the finally block.
                if (App.Configuration.LogDetail)
                {
                    LogMessage("Starting Request");
                    sw = new Stopwatch();
                    sw.Start();
                }

                // WebSocket routing runs before first-hit setup and before admin tasks. When it
                // returns true, the socket or broadcast handler has taken the request and nothing
                // else runs here, although the finally block still clears state.
                if (App.Configuration.LiveReloadEnabled || App.Configuration.UseWebSockets)
                {
                    if (HandleWebSocketRequests(context))
                        return;
                }

                // shut everything down on application shutdown - this is the best we can do here
                if ((bool) _isFirstHit) // only need this once - per app (IIS thread) not per request
                {
                    // Double-checked under the lock so that only one request runs this block: the
                    // first in the app domain, or the first after HandleUpdateExe resets the flag.
                    // The block does the File mode auto-start and registers the shutdown hook.
                    lock (_isFirstHit)
                    {
                        if ((bool) _isFirstHit)
                        {
                            // Only in File mode with AutoStartServers on: CheckServers is called
                            // with the configured ServerCount before the first request is
                            // processed.
                            if (App.Configuration.MessagingMechanism == MessagingMechanisms.File &&
                                App.Configuration.AutoStartServers)
                            {
                                FileManager manager = new FileManager(this);
                                manager.CheckServers(App.Configuration.ServerCount);
                            }

                            // OnShutDown is attached to the ApplicationInstance's Disposed event
                            // so File mode servers get KillServers when that application instance
                            // is torn down.
                            Context.ApplicationInstance.Disposed += OnShutDown;
                            _isFirstHit = false;
                        }
                    }
                }

                // Handle common Admin Tasks first
                HandleAdminTasks();

                // Hold all http.wc requests as long as we are holding 
                // servers (maintenance mode requests)
                if (App.HoldRequests && !IsAdminAuthenticated())
                {
                    // Admin commands run before this check, and an authenticated admin passes it,
                    // so maintenance can still be driven while ordinary requests get a 500 "Please
                    // wait" page.
                    if (App.Configuration.LogDetail)
                        LogMessage("Request aborted due to maintenance request.");
                    ErrorResponse("Please wait...",
                        "We're running maintenance requests at the moment and all requests are on hold. Please check back in a minute.",
                        "Maintenance", 500);
                    return;
                }

                // Make sure the Server Object is initialized
                RequestContext.PreProcess();

                // Each processor writes the server's raw HTTP response into
                // RequestContext.ResponseOutput. A false return means the processor already
                // produced its own response, so the method returns without calling SendResponse.
                if (App.Configuration.MessagingMechanism == MessagingMechanisms.File)
                {
                    FileProcessor handler = new FileProcessor(this);
                    if (!handler.ProcessRequest()) // - writes response out to Response object 
                        return;
                }
                else if (App.Configuration.MessagingMechanism == MessagingMechanisms.Com)
                {
                    // In COM mode a request can ask for the single-instance processor with
                    // ?Instancing=single, compared case-insensitively. Any other value, or none,
                    // uses the pooled ComProcessor. In SingleModeCom mode the single-instance
                    // processor is always used.
                    string instancingMode = Request.QueryString["Instancing"];
                    if (!string.IsNullOrEmpty(instancingMode) && instancingMode.ToLower() == "single")
                    {
                        var handler = new SingleInstanceComProcessor(this);
                        if (!handler.ProcessRequest()) // - writes response out to Response object 
                            return;
                    }
                    else
                    {
                        ComProcessor handler = new ComProcessor(this);
                        if (!handler.ProcessRequest()) // - writes response out to Response object 
                            return;
                    }
                }
                else if (App.Configuration.MessagingMechanism == MessagingMechanisms.SingleModeCom)
                {
                    var handler = new SingleInstanceComProcessor(this);
                    if (!handler.ProcessRequest()) // - writes response out to Response object 
                        return;
                }

                // Null or zero-length output means nothing was written. That includes a
                // MessagingMechanism matching none of the three branches. A NoOutput error page is
                // sent instead of an empty reply.
                if (RequestContext.ResponseOutput == null ||
                    RequestContext.ResponseOutput.Length == 0)
                {
                    LogMessage("No output returned");
                    ErrorResponse("No Ouput returned", "This request returned no output from the server application.",
                        "NoOutput",
                        500);
                    return;
                }

                // Everything good so far  - send the response out write headers, output and cleanup.
                try
                {
                    // SendResponse calls Response.End in some paths, for example on a RequestId
                    // mismatch, and that throws ThreadAbortException. It is ignored because the
                    // response has already been written.
                    SendResponse();
                }
                catch (ThreadAbortException)
                {
                    // ignore this error
                }
                catch (Exception ex)
                {
                    // On a write failure the buffer is disposed at once, the failure is logged
                    // with its stack trace, and an error page with the innermost message is sent.
                    // The finally block disposes the buffer again, and a MemoryStream accepts
                    // repeated Dispose calls.
                    if (RequestContext.ResponseOutput != null)
                        RequestContext.ResponseOutput.Dispose();
                    LogMessage("Unhandled Exception (SendResponse): " + ex.GetBaseException().Message + "\r\n" +
                               ex.StackTrace);
                    ErrorResponse("Error writing response to client",
                        "There was a failure that occurred while trying to write the server response output to the client<p>" +
                        ex.GetBaseException().Message, "Exception", 500);
                }

                return;
            }
            catch (ThreadAbortException)
            {
                // ignore this exception
                return;
            }
            catch (Exception ex)
            {
                // Catch-all for everything except ThreadAbortException, which the catch above
                // takes, for example from Response.End on admin pages. Any other exception,
                // including the deliberate one from the moduleerror command, is logged with its
                // stack trace and shown as a 500 page.
                string error = "Unhandled Exception (Mainline): " + ex.GetBaseException().Message + "\r\n" + ex.StackTrace;
                LogMessage(error);
                ErrorResponse("An Error occurred",
                    "Unknown application error<p>" + ex.GetBaseException().Message, "Exception", 500);
                return;
            }
            finally
            {
                // Runs on every exit path, including the early return after WebSocket handling and
                // thread aborts from Response.End, so the response buffer is always released.
                if (RequestContext.ResponseOutput != null)
                    RequestContext.ResponseOutput.Dispose();

                RequestContext = null;

                if (App.Configuration.LogDetail && sw != null)
                {
                    sw.Stop();
                    LogMessage(string.Format("Request Completed in {0:n0}ms", sw.ElapsedMilliseconds));
                }
                // After these assignments Request and Response are null, so calling LogMessage,
                // ErrorResponse or StandardPage on this instance would throw until ProcessRequest
                // sets them again.
                Response = null;
                Request = null;
                Context = null;
            }
        }

        /// <summary>
        /// Handle internal maintenance/admin requests
        /// </summary>
        public void HandleAdminTasks()
        {            
 
            // fix up script name
            string maint = null;
            // The command first comes from the requested file name. SCRIPT_NAME "/app/LoadExes.wc"
            // becomes "loadexes.wc" and, since that name is in the list, maint becomes "loadexes".
            // Any other .wc page leaves maint empty and falls to the query-string form below.
            string strippedPath = Request.ServerVariables["SCRIPT_NAME"];
            if (!string.IsNullOrEmpty(strippedPath))
            {
                strippedPath = Path.GetFileName(strippedPath).ToLower();
                string adminPageNames =
                        ",moduleadministration.wc,administration.wc,showserverlist.wc,showstatusjson.wc,readconfiguration.wc,"
                        + "moduletest.wc,moduleerror.wc,setinstancecount.wc,"
                        + "updateexe.wc,uploadexe.wc,uploadzip.wc,holdrequests.wc,maintmode.wc,togglecomserverloadingmode.wc,"
                        + "loadexes.wc,loadoneexe.wc,loadoneexe.wc,releaseexeservers.wc,shutdowninstance.wc,"
                        + "loadcomserver.wc,releaseservers.wc,releasecomservers.wc,loadonecomserver.wc,loadcomservers.wc,"
                        + "togglemessagingmode.wc,setcommode.wc,setfilemode.wc,setcomserverloadingmode.wc,togglelivereload.wc,"
                        + "togglelogdetail.wc,showerrorlog.wc,clearerrorlog.wc,"
                        + "editconfig.wc,"
                        + "dev.wc,livereload.wc,livereloadscript.wc,";

                // The list starts and ends with a comma, and the file name is wrapped in commas,
                // so only whole names match. ",loadexes.wc," is found, while "exes.wc" becomes
                // ",exes.wc," and is not.
                if (adminPageNames.Contains("," + strippedPath + ","))
                    maint = Path.GetFileNameWithoutExtension(strippedPath);
            }

            // Query-string form: the URL-decoded query must contain "_maintain", and the command
            // is its second '~'-separated token, so "?_maintain~ReleaseServers" gives
            // "releaseservers". This is the only way to reach commands with no page name in the
            // list, such as showstatus, readsetupini or load.
            if (string.IsNullOrEmpty(maint))
            {
                // any other commands must be ?maint, ?releaseservers type queries
                string queryString = Request.QueryString.ToString();
                queryString = HttpUtility.UrlDecode(queryString);

                if (queryString.Contains("_maintain"))
                {
                    string[] tokens = queryString.Split('~');
                    // A query with "_maintain" but no '~' names no command, so the request is
                    // treated as an ordinary one.
                    if (tokens.Length < 2)
                        return;
                    maint = tokens[1].ToLower();
                }
            }

            // Not an admin request. Returning here lets ProcessRequest go on to the hold check and
            // the processors.
            if (string.IsNullOrEmpty(maint))
                return;


            // The dev and live-reload page names answer 204 No Content. Response.End throws
            // ThreadAbortException, so nothing after this runs for them. Real WebSocket upgrades
            // to livereload.wc never get here when live reload or WebSockets are on, because
            // HandleWebSocketRequests takes them first.
            if (maint =="dev" || maint == "livereload" || maint == "livereloadscript")
            {
                Response.StatusCode = 204;
                Response.End();
            }
            
            // moduletest and moduleerror are checked before AuthenticateAdmin, so anyone can use
            // them to confirm the handler's mapping and its error page without logging in.
            if (maint == "moduletest")
            {
                // this code also tests whether the component is working
                Response.Write("<h2>Web Connection .NET Handler is working and responding!</h2><hr/>" +
                               "This means IIS is connecting and communicating with the Web Connection .NET handler " +
                               "so scriptmapping and security are configured properly. If your Web Connection server " +
                               "is not responding there are likely configuration issues in the COM or File mode " +
                               "configuration settings.");
                Response.End();
                return;
            }

            if (maint == "moduleerror")
            {
                // deliberately throws to test error handling
                string works = null;
                // Calling Trim on null throws NullReferenceException. ProcessRequest's outer catch
                // then logs it and renders the generic error page.
                works = works.Trim();
                return;
            }

            // Every command below needs an authenticated admin. On failure, AuthenticateAdmin has
            // already written a 401 page and called Response.End, so the lines after this call are
            // not normally reached.
            if (!AuthenticateAdmin())
            {
                ErrorResponse("You're not authorized for this operation",
                    "This operation requires that you log in to the application. It appears that you do not have the correct credentials",
                    "Unauthorized", 500);
                return;
            }

            // Most branches below finish with ShowStatus, which ends the response itself. That is
            // why they need no return, and why they never fall through to the COM load and release
            // handling at the bottom.
            if (maint == "showstatus" || maint == "moduleadministration" ||
                maint == "administration")
            {
                ShowStatus(null, 12000);
            }
            else if (maint == "showstatusjson")
            {
                // Anonymous status object with a timestamp, a ServerConfiguration built from the
                // current settings, and the per-server list from GetServerListDetails. It is
                // serialized to JSON and linked from the footer of the server list.
                var status = new
                {
                    Timestamp = DateTime.Now,
                    Configuration = new ServerConfiguration(App.Configuration),
                    ServerList = GetServerListDetails(true)
                };
                var ser = new JavaScriptSerializer();
                string json = ser.Serialize(status);
                Response.ContentType = "application/json";
                Response.Write(json);
                Response.End();
            }
            else if (maint == "showserverlist")
            {
                // Returns only the server-list table fragment. The status page's script polls this
                // page every few seconds and loads the result into divServerList.
                StringBuilder sbOutput = new StringBuilder();
                ShowServerList(sbOutput, true);
                Response.Write(sbOutput.ToString());
                Response.End();
            }
            else if (maint == "holdrequests")
            {
                // A state of on, true or 1 sets the hold, and off, false or 0 clears it. A missing
                // or unrecognized value toggles it, which is what the status page's plain
                // HoldRequests.wc link relies on.
                string state = Request.QueryString["state"];
                if (!string.IsNullOrEmpty(state))
                {
                    if (state == "on" || state == "true" || state == "1")
                        App.HoldRequests = true;
                    else if (state == "off" || state == "false" || state == "0")
                        App.HoldRequests = false;
                    else
                        App.HoldRequests = !(App.HoldRequests);
                }
                else
                    App.HoldRequests = !(App.HoldRequests);

                ShowStatus(null, 12000);
            }
            else if (maint == "setautomechanism" || maint == "setcommode")
            {
                // Switching to COM first calls KillServers for File mode. Unlike
                // togglemessagingmode, this change is not written with WriteKeysToConfig, so it
                // lasts until the configuration is read again.
                FileManager manager = new FileManager(this);
                manager.KillServers();
                App.Configuration.MessagingMechanism = MessagingMechanisms.Com;
                ShowStatus(null, 12000);
            }
            else if (maint == "setfilemode" || maint == "setfilemechanism")
            {
                // Switching to File mode unloads any loaded COM servers first. Like setcommode, it
                // changes the mode in memory only.
                if (ComProcessor.ServerManager != null)
                    ComProcessor.ServerManager.UnloadServers();
                App.Configuration.MessagingMechanism = MessagingMechanisms.File;
                ShowStatus(null, 12000);
            }
            else if (maint == "setinstancecount")
            {
                // A missing or non-numeric instances value parses to 0 and leaves the count
                // unchanged, but the status page is still shown. A positive value is applied and
                // persisted. The nested if has no braces, so the pool is unloaded only in COM
                // mode, and only when a manager exists.
                int instances = 0;
                string instancesStr = Request.QueryString["instances"];
                int.TryParse(instancesStr, out instances);
                if (instances > 0)
                {
                    if (App.Configuration.MessagingMechanism == MessagingMechanisms.Com)
                        // unload all instances if we're changing instance count on a running process
                        if (ComProcessor.ServerManager != null)
                            ComProcessor.ServerManager.UnloadServers();
                    App.Configuration.ServerCount = instances;
                    App.Configuration.WriteKeysToConfig();
                }

                ShowStatus(null, 12000);
            }
            else if (maint == "messagingmode" || maint == "togglemessagingmode")
            {
                // When going from File to COM, the File mode executables get KillServers after the
                // switch. When going from COM to File, only the mode changes here. The new mode is
                // persisted either way.
                if (App.Configuration.MessagingMechanism == MessagingMechanisms.File)
                {
                    App.Configuration.MessagingMechanism = MessagingMechanisms.Com;
                    FileManager manager = new FileManager(this);
                    manager.KillServers();
                }
                else
                {
                    App.Configuration.MessagingMechanism = MessagingMechanisms.File;
                }

                App.Configuration.WriteKeysToConfig();

                ShowStatus(null, 12000);
            }
            else if (maint == "setcomserverloadingmode" || maint == "togglecomserverloadingmode")
            {
                // Flips between LoadBased and RoundRobin. Any value other than LoadBased becomes
                // LoadBased. The result is persisted.
                if (App.Configuration.ComServerLoadingMode == ComServerLoadingModes.LoadBased)
                    App.Configuration.ComServerLoadingMode = ComServerLoadingModes.RoundRobin;
                else
                    App.Configuration.ComServerLoadingMode = ComServerLoadingModes.LoadBased;

                App.Configuration.WriteKeysToConfig();

                ShowStatus(null, 12000);
            }
            else if (maint == "togglelivereload")
            {
                // The handler-side flag is flipped and persisted. UpdateServerLiveReload then
                // mirrors it into the server's ini file and returns the text shown in the status
                // alert.
                App.Configuration.LiveReloadEnabled = !App.Configuration.LiveReloadEnabled;
                App.Configuration.WriteKeysToConfig();
                string res = UpdateServerLiveReload();

                ShowStatus(res, 12000);
            }
            else if (maint == "togglelogdetail")
            {
                App.Configuration.LogDetail = !App.Configuration.LogDetail;
                App.Configuration.WriteKeysToConfig();
                ShowStatus(null, 12000);
            }
            else if (maint == "showerrorlog")
            {
                // Sends the log file as plain text directly from disk with TransmitFile, then ends
                // the response.
                Response.ContentType = "text/plain";
                Response.TransmitFile(App.LogFile);
                Response.End();
                return;
            }
            else if (maint == "clearerrorlog")
            {
                string msg = "Log File cleared.";
                try
                {
                    // Truncates the log rather than deleting it. A failure, such as the file being
                    // locked, is shown in the status alert instead of being thrown.
                    File.WriteAllText(App.LogFile, "");
                }
                catch (Exception ex)
                {
                    msg = "Unable to clear log file: " + ex.Message;
                }

                ShowStatus(msg, 12000);
            }
            else if (maint == "updateexe")
            {
                HandleUpdateExe();
            }
            else if (maint == "uploadexe")
            {
                HandleUploadServerExe();
            }
            else if (maint == "uploadzip")
            {
                HandleUploadZipFile();
            }
            else if (maint == "startexe" || maint == "startoneexe" || maint == "loadexes" || maint == "loadoneexe")
            {
                // loadexes and startexe start ServerCount processes, while loadoneexe and
                // startoneexe start one. On failure the manager's ErrorMessage is shown. On
                // success, a one-second pause passes before the status page lists the running
                // processes.
                int serverCount = App.Configuration.ServerCount;
                if (maint == "startoneexe" || maint == "loadoneexe")
                    serverCount = 1;

                FileManager manager = new FileManager(this);
                if (!manager.StartServers(serverCount))
                {
                    ShowStatus(manager.ErrorMessage, 12000);
                    return;
                }

                Thread.Sleep(1000);

                ShowStatus("Server(s) have been started", 12000);
            }
            else if (maint == "killexe" || maint == "releaseexeservers" ||
                     App.Configuration.MessagingMechanism == MessagingMechanisms.File && (maint == "releaseservers" || maint == "release"))
            {
                // This branch also takes release and releaseservers in File mode. In COM mode
                // those names skip this branch and reach the COM section at the end. The
                // one-second pause comes before the status page lists what is still running.
                FileManager manager = new FileManager(this);
                if (!manager.KillServers())
                {
                    ShowStatus("Failed to delete Processes", 12000);
                    return;
                }

                Thread.Sleep(1000);

                ShowStatus("All instances have been unloaded", 12000);
            }
            else if (maint == "shutdowninstance")
            {
                // pid must be present and parse to a non-zero number. Both failures show the same
                // message.
                string pidStr = Request.QueryString["pid"];
                if (string.IsNullOrEmpty(pidStr))
                {
                    ShowStatus("Missing process id", 12000);
                    return;
                }

                int pid = 0;
                int.TryParse(pidStr, out pid);
                if (pid == 0)
                {
                    ShowStatus("Missing process id", 12000);
                    return;
                }

                // Uses the first loaded COM server whose ProcessId matches. When none matches,
                // FirstOrDefault returns a default KeyValuePair, and the Equals test detects that.
                var serverItem = ComProcessor.ServerManager.Servers.FirstOrDefault(kv => kv.Value != null && kv.Value.ProcessId == pid);

                if (serverItem.Equals(default(KeyValuePair<int, ComServerInstance>)))
                {
                    ShowStatus("Invalid Process ID", 12000);
                    return;
                }
                var server = serverItem.Value;

                int id = server.ServerId;
                // The server's slot is set to null under ComServerManager.SyncLock before
                // UnloadServer runs. The slot key is ServerId - 1, so ServerId 3 clears key 2.
                lock (ComServerManager.SyncLock)
                    ComProcessor.ServerManager.Servers[id - 1] = null;
                if (server.UnloadServer())
                    ShowStatus("Server unloaded.", 12000);
                else
                    ShowStatus("Server unloading failed", 12000);
            }
            else if (maint == "readsetupini" || maint == "readconfiguration")
            {
                // Rereads the settings and clears the cached page template, so both the
                // configuration and any edited _AdminTemplate.html take effect on the next page.
                App.Configuration.ReadKeysFromConfig();
                DefaultPageTemplate = null;  // mneed to reload next time round
                ShowStatus(null, 12000);
            }
            else if (maint =="editconfig")
            {
                // Opens web.config through the shell's file association, but only for a local
                // request while the process runs with an interactive user session. Everywhere else
                // the status page shows an explanation.
                if (Request.IsLocal && Environment.UserInteractive)
                {
                    string configPath = Path.Combine(Request.PhysicalApplicationPath, "web.config");

                    try
                    {
                        ProcessStartInfo pi = new ProcessStartInfo
                        {
                            UseShellExecute = true,
                            FileName = configPath
                        };
                        // Process.Start can return null when the shell hands the file to an
                        // already running program, hence the null-conditional Dispose. Disposing
                        // releases only the process handle and leaves the editor open.
                        var process = Process.Start(pi);
                        Thread.Sleep(500);
                        process?.Dispose();
                        ShowStatus("Editor has been opened.", 12000);

                    }
                    catch (Exception ex)
                    {
                        ErrorResponse("Failed to open local Configuration Editor " + ex.Message, 
                            $"Couldn't open an editor for {configPath}. \r\n\r\nThis means either you don't have permissions to open the file or there is no file association for `.config`." +
                            $" Please make sure you have a file association mapped to `XML` for the `.json` extension in your code editor of choice.", null, 500);
                    }
                }
                else
                {
                    ShowStatus("Configuration Editing only works on localhost addresses when running the local development server using the INTERACTIVE user.", 12000);
                }
            }

            // now handle the load and unload servers based on the new configuration
            if (App.Configuration.MessagingMechanism == MessagingMechanisms.Com)
            {
                // In COM mode, every admin request that gets this far makes sure a server manager
                // exists, creating one through ComProcessor.LoadServers(true) if needed.
                if (ComProcessor.ServerManager == null)
                {
                    ComProcessor proc = new ComProcessor(this);
                    proc.LoadServers(true);
                }

                // The release names unload the whole COM pool and redisplay the status page.
                if (maint == "release" || maint == "releasecomservers" || maint == "releaseservers")
                {
                    ComProcessor.ServerManager.UnloadServers();
                    ShowStatus(null, 12000);
                    return;
                }

                // If the configured count differs from the manager's, the pool is unloaded first
                // so the reload uses the new size. For example, a manager at 2 with ServerCount 4
                // is unloaded, set to 4 and loaded again. A failed load shows the manager's
                // ErrorMessage.
                if (maint == "load" || maint == "loadcomservers")
                {
                    if (ComProcessor.ServerManager.ServerCount != App.Configuration.ServerCount)
                        ComProcessor.ServerManager.UnloadServers();

                    ComProcessor.ServerManager.ServerCount = App.Configuration.ServerCount;
                    bool result = ComProcessor.ServerManager.LoadServers();
                    if (!result)
                    {
                        ShowStatus(ComProcessor.ServerManager.ErrorMessage, 12000);
                        return;
                    }

                    ShowStatus(null, 12000);
                    return;
                }

                // maintmode and loadonecomserver set the manager's count to one before loading.
                // This is what the status page's "Load One Server" link requests.
                if (maint == "maintmode" || maint =="loadonecomserver")
                {
                    ComProcessor.ServerManager.ServerCount = 1;
                    ComProcessor.ServerManager.LoadServers();
                    ShowStatus(null, 12000);
                    return;
                }
            }
            else
            {
                // Outside COM mode, any command that reached this point without a branch ending
                // the response is rejected. In COM mode an unmatched command simply returns, and
                // the request continues into normal processing.
                ErrorResponse("Invalid Maintenance Request", "The request you made is not a valid maintenance request. Please check the URL.", null, 500);
                Response.End();
                return;
            }
        }

        private void HandleUpdateExe()
        {
            try
            {
                // The hold is set first, so ordinary requests get the maintenance page while
                // executables are swapped. The short pause comes before servers are unloaded.
                App.HoldRequests = true;
                Thread.Sleep(200);

                if (App.Configuration.MessagingMechanism == MessagingMechanisms.Com)
                {
                    if (ComProcessor.ServerManager != null)
                        ComProcessor.ServerManager.UnloadServers();
                }
                else
                {
                    FileManager manager = new FileManager(this);
                    manager.KillServers();
                }

                // Three-second wait before copying, giving unloaded or killed server processes
                // time to exit. If the target executable is still in use, File.Copy throws, and
                // the catch below reports it.
                Thread.Sleep(3000);

                File.Copy(App.Configuration.UpdateFileAdjusted, App.Configuration.ExeFileAdjusted, true);

                // An optional DLL with the update file's stem, such as update.dll beside
                // update.exe, is copied next to the live executable under the live executable's
                // stem.
                string dllFile = Path.ChangeExtension(App.Configuration.UpdateFileAdjusted, "dll");
                if (File.Exists(dllFile))
                {
                    string targetDllFile = Path.ChangeExtension(App.Configuration.ExeFileAdjusted, "dll");
                    File.Copy(dllFile, targetDllFile, true);
                }

                // Unless UpdateNoComRegistration is set, the new executable is started with
                // /regserver. A failure to start it is ignored, so the update still counts as
                // done.
                if (!App.Configuration.UpdateNoComRegistration)
                {
                    // re-register the COM components - otherwise we keep hitting the old servers
                    try
                    {
                        Process.Start(App.Configuration.ExeFileAdjusted, "/regserver");
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // A copy failure shows the source and target paths. Response.End then aborts the
                // thread, but the finally block below still runs, releasing the hold and
                // restarting File mode servers.
                ErrorResponse("Unable to copy Update Exe file",
                    "The file copy failed: " + ex.Message + "<br/><br/>" + App.Configuration.UpdateFile + " to " +
                    App.Configuration.ExeFileAdjusted, "Exception", 500);
                Response.End();
                return;
            }
            finally
            {
                // Always releases the hold and resets _isFirstHit, so the next request reruns
                // first-hit setup. In File mode the configured number of servers is started again,
                // since they were killed above.
                App.HoldRequests = false;
                _isFirstHit = true; // the next pass will unload the server because the exe changed
                // so restart it if we're not using COM mode
                if (App.Configuration.MessagingMechanism == MessagingMechanisms.File)
                {
                    FileManager manager = new FileManager(this);
                    manager.StartServers(App.Configuration.ServerCount);
                }
            }

            // Version and date are best effort and stay "n/a" if the file can't be read. The size
            // is shown in thousands of bytes, so 2,500,000 bytes displays as "2,500 kb".
            string ver = "n/a";
            string dtm = "n/a";
            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(App.Configuration.ExeFileAdjusted);
                ver = info.FileVersion;
                dtm = File.GetLastWriteTime(App.Configuration.ExeFileAdjusted).ToString();
            }
            catch
            {
            }

            StandardPage("Exe File Updated",
                "The Exe file has been updated on your server and the latest version is now running." +
                "<br/><br/>" + "File Name: " + Path.GetFileName(App.Configuration.ExeFileAdjusted) + "<br/>" +
                "File Size: " +
                ((new FileInfo(App.Configuration.ExeFileAdjusted)).Length / 1000).ToString("n0") + " kb<br/>" +
                "File Version: " + ver + "<br/>" +
                "File Date: " + dtm +
                "<hr/>" +
                "<p><a href='" + WebUtils.ResolveServerUrl(App.Configuration.AdminPage) +
                "' class='btn btn-primary'>Back to Admin Page</a>",
                null, 200);

            Response.End();
        }

        private void HandleUploadServerExe()
        {
            // With no uploaded file, a 500 error page is sent and the response ends.
            if (Request.Files.Count < 1)
            {
                ErrorResponse("No files sent", "It appears that there was no file uploaded.", null, 500);
                Response.End();
                return;
            }

            // The files are copied into a list so LINQ can search them. The first name ending in
            // .exe, compared case-insensitively, is taken as the server executable wherever it
            // appears in the upload. The first .dll, if any, is its companion.
            List<HttpPostedFile> files = new List<HttpPostedFile>();
            for (int i = 0; i < Request.Files.Count; i++)
            {
                files.Add(Request.Files[i]);
            }

            // Find
            var exeFile = files.FirstOrDefault(f => f.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
            if (exeFile == null)
            {
                ErrorResponse("Can't find Exe file", "Make sure you are uploading a Web Connection executable as the first file uploaded.", null);
                Response.End();
                return;
            }

            var dllFile = files.FirstOrDefault(f => f.FileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));

            // Both files are saved to the update location, not over the live executable;
            // UpdateExe.wc copies them later. The DLL path uses the update file's stem, so
            // update.exe pairs with update.dll whatever the uploaded files were called.
            string exePath = App.Configuration.UpdateFileAdjusted;
            string dllPath = Path.ChangeExtension(App.Configuration.UpdateFileAdjusted, "dll");

            if (string.IsNullOrEmpty(exePath))
            {
                ErrorResponse("UpdateExe setting not set",
                    "The UpdateExe setting in the configuration is not configured and the value is empty or missing.",
                    null, 500);
                Response.End();
                return;
            }

            try
            {
                // The old update files are deleted before saving. File.Delete does not throw for a
                // missing file, so a first upload works. The DLL is saved only when one was
                // uploaded.
                File.Delete(exePath);
                File.Delete(dllPath);
                exeFile.SaveAs(exePath);
                dllFile?.SaveAs(dllPath);
            }
            catch (Exception ex)
            {
                ErrorResponse("Unable to save Update Exe file",
                    "The save operation  failed: " + ex.Message, "Exception", 500);
                Response.End();
                return;
            }

            // The existence check confirms the save. The success page shows the saved file's
            // length and links to UpdateExe.wc to swap the live server.
            if (File.Exists(exePath))
                StandardPage("File has been uploaded",
                    "<h3>File Uploaded:</h3> \r\n<p>\r\n    " + App.Configuration.UpdateFileAdjusted +
                    " (" + new System.IO.FileInfo(exePath).Length.ToString("n0") + " bytes)\r\n</p>\r\n" +
                    "<hr/>\r\n<p>\r\n    <a href='UpdateExe.wc' class='btn btn-primary'>Swap Servers</a>" +
                    "\r\n    <a href='ModuleAdministration.wc' class='btn btn-default'>Handler Admin Page</a>\r\n</p>", null, 200);
            else
                ErrorResponse("Exe File Upload failed", "<b>File Uploaded:</b><br/>" +
                    App.Configuration.UpdateFileAdjusted +
                    " (" + exeFile.ContentLength.ToString("n0") +
                    " bytes)", null, 500);            

            Response.End();
        }

        private void HandleUploadZipFile()
        {
            if (Request.Files.Count < 1)
            {
                ErrorResponse("Missing File", "It appears that there was no file uploaded.", null, 500);
                Response.End();
                return;
            }

            // The file is picked by its form field name, the one used by the zip upload form on
            // the status page, not by its position in the upload.
            var httpFile = Request.Files["FileZip"];
            if (httpFile == null)
            {
                ErrorResponse("Missing File", "It appears that there was no file uploaded.", null, 500);
                Response.End();
                return;
            }

            // The file goes into a temp folder beside the server executable. Path.GetFileName
            // drops any directory the client sent, so only the bare name is appended. tempPath
            // keeps the trailing separator from "temp\", which is why plain concatenation forms a
            // valid path.
            string tempPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(App.Configuration.ExeFileAdjusted),@"temp\"));
            string file = Path.GetFileName(httpFile.FileName);
            try
            {
                File.Delete(tempPath + file);
                httpFile.SaveAs(tempPath + file);
            }
            catch (Exception ex)
            {
                ErrorResponse("Unable to save uploaded .zip file.",
                    "The save operation  failed: " + ex.Message, "Exception", 500);
                Response.End();
                return;
            }

            if (File.Exists(tempPath + file))
            {
                // Size in thousands of bytes using integer division: 1,234,567 bytes becomes 1,234
                // kb.
                long len = new FileInfo(tempPath + file).Length;
                len = len / 1000; // KB                    
                StandardPage("File has been uploaded",
                    "<h3>File Uploaded:</h3> \r\n<p>\r\n    <b>" + tempPath +  file + "<b> <br/>" +
                    "\r\n    " + len.ToString("n0") + " kb\r\n</p>\r\n" +
                    "<hr/>\r\n" +
                    "<p>    \r\n    <a href='" + WebUtils.ResolveUrl(App.Configuration.AdminPage) + 
                    "' class='btn btn-default'>Back to Admin Page</a>\r\n</p>", null, 200);
            }
            else
                ErrorResponse("File upload failed",
                    "<p>We were unable to upload and save the file to disk.</p>" + "<p>" +
                    "<a href='ModuleAdministration.wc' class='btn btn-default'>Handler Admin Page</a></p>", null, 500);
            
            Response.End();
        }

        /// <summary>
        /// Handles a file transmit via WC_TRANSMITFILE statement - send the file to the client
        /// </summary>
        /// <param name="fullWcTransmitFileString"></param>
        /// <returns></returns>
        private bool HandleTransmitFile(string fullWcTransmitFileString)
        {
            try
            {
                // The path is the text after "WC_TRANSMITFILE:" up to the next carriage return,
                // trimmed. TransmitFile then streams that file under the headers already copied
                // from the server's response.
                var filename = fullWcTransmitFileString.ExtractString("WC_TRANSMITFILE:", "\r", false, true, false)?.Trim();
                Response.TransmitFile(filename);
            }
            catch (Exception ex)
            {
                // On failure, the Content-Disposition header that marks the reply as a download is
                // dropped, the error is logged, and a 404 page is sent. SendResponse ignores the
                // boolean result.
                Response.Headers.Remove("Content-Disposition");
                LogMessage("Transmit File Failure: " + ex.Message);
                ErrorResponse("File Not Found", "We were unable to send the requested file because the file is missing or not available.<p>", "TranmitFileFailure", 404);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends a live reload config setting.
        /// </summary>
        /// <returns></returns>
        private string UpdateServerLiveReload()
        {
            // Base message reflecting the new handler setting. It is returned with a hint appended
            // when the server's ini file can't be located.
            string msg = "Live Reload " + (App.Configuration.LiveReloadEnabled ? "turned on" : "turned off") + " for the Web Connection Module and Server. ";


            // The server's ini file is expected beside the executable with the same stem, so
            // C:\app\server.exe maps to C:\app\server.ini. An empty ExeFile setting or a missing
            // ini returns a hint instead of throwing.
            string iniFile = App.Configuration.ExeFileAdjusted;

            if (string.IsNullOrEmpty(iniFile))
            {
                return msg + "Please set the `ExeFile` setting in the configuration file and ensure the ini file has the same file stem name.";
            }

            iniFile = Path.ChangeExtension(iniFile, "ini");
            if (!File.Exists(iniFile))
                return msg + "Can't find server ini file " + iniFile + " to update.";
            try
            {
                // The Replace below swaps the extracted text for a complete "LiveReloadEnabled=On"
                // or "=Off" line ending in CRLF. For example, "LiveReloadEnabled=Off\r\n" becomes
                // "LiveReloadEnabled=On\r\n". If the key isn't found, the file is left untouched.
                string iniText = File.ReadAllText(iniFile);

                // supports: "blah for=bar\r\nLiveReloadEnabled=true\r\n"
                string toggleVal = iniText.ExtractString("LiveReloadEnabled=", "\n", false, false, true);

                if (!string.IsNullOrEmpty(toggleVal))
                {
                    string newIniText = iniText.Replace(toggleVal, "LiveReloadEnabled=" + (App.Configuration.LiveReloadEnabled
                                                             ? "On"
                                                             : "Off") + "\r\n");
                    // The file is written only when the text actually changed, so toggling to the
                    // value already stored causes no write.
                    if (newIniText != iniText)
                        File.WriteAllText(iniFile, newIniText);
                }


                // The final message replaces the base one. When live reload is turned on, it
                // reminds the user to reload the server once so the server picks up the changed
                // ini value.
                if (App.Configuration.LiveReloadEnabled)
                {
                    msg = "Live Reload " + (App.Configuration.LiveReloadEnabled ? "turned on" : "turned off") + " for the Web Connection Module and Server. " +
                                           "Reload the Web Connection FoxPro Server once to reflect the new setting.";
                }
                else
                {
                    msg = "Live Reload turned off for Web Connection Module and Server.";
                }
            }
            catch (Exception ex)
            {
                // Any read or write failure on the ini file is returned as the message instead of
                // being thrown.
                msg = "Live Reload not updated: " + ex.Message;
            }

            return msg;
        }


        /// <summary>
        /// Expects a valid HTTP response in the Response Output
        /// dump. Checks that result content is a valid HTTP response
        /// and then writes the HTTP response out into the HttpContext's
        /// Response object.
        /// </summary>
        public void SendResponse()
        {
            // The buffer is expected to hold a full HTTP response: an optional status line and
            // headers, a blank line, then the body.
            MemoryStream output = RequestContext.ResponseOutput;

            // HTTP Response must be converted so we can parse it
            output.Seek(0, SeekOrigin.Begin);
            // Headers are decoded with Encoding.Default. StreamReader reads ahead in blocks, so
            // output.Position after ReadLine marks the end of the buffered block, not the start of
            // the body. That is why the byte scan below finds the blank line exactly.
            StreamReader reader = new StreamReader(output, Encoding.Default);


            // Start by reading in headers:
            string[] Lines = null;
            int HttpHeaderPos = 0;
            // If the output does not begin with "HTTP/", no headers are parsed and HttpHeaderPos
            // stays 0. The whole buffer is then sent as the body with the response's current
            // status.
            string line = reader.ReadLine();
            if (line.StartsWith("HTTP/"))
            {
                Response.ClearContent();
                // ClearContent drops anything written so far. TrySkipIisCustomErrors stops IIS
                // from replacing the server's error statuses with its own error pages.
                Response.TrySkipIisCustomErrors = true;

                // If we have a status response like HTTP/1.0 500 Internal Server Error
                int iSpace = line.IndexOf(' ');
                // Status line example: "HTTP/1.1 404 Not Found" gives iSpace 8 and iSpace2 12. The
                // status text is "404 ", parsed as 404, and the description is "Not Found".
                // Without a second space, as in "HTTP/1.1 200", the status is left unchanged.
                int iSpace2 = line.IndexOf(' ', iSpace + 1);

                if (iSpace > 0 && iSpace2 > 0)
                {
                    string HttpStatus = line.Substring(iSpace + 1, iSpace2 - iSpace);
                    Response.StatusCode = int.Parse(HttpStatus.Trim());
                    Response.StatusDescription = line.Substring(iSpace2 + 1);
                }

                var isCompressed = false;
                string contentType = "text/html"; // assume html if we can't find headers
                while ((line = reader.ReadLine()) != "")
                {
                    Lines = line.Split(new char[] {':'}, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (Lines.Length == 2)
                    {
                        // A RequestId header different from this request's RequestId means the
                        // output belongs to another request. The error page is written and
                        // Response.End stops processing.
                        if (line.StartsWith("RequestId") && Lines[1].Trim() != RequestId)
                        {
                            ErrorResponse("Invalid Request Id",
                                "The RequestId header doesn't match the request Id",
                                "InvalidRequestId");
                            Response.End();
                        }

                        var header = Lines[0].Trim();
                        var value = Lines[1].Trim();
                        // Content-Type, which defaults to text/html, and Content-Encoding are
                        // noted for the live-reload decision below. Every header is passed on to
                        // the client as sent.
                        if (header.Equals("content-type", StringComparison.InvariantCultureIgnoreCase))
                            contentType = value;
                        if (header.Equals("content-encoding", StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (value == "gzip" || value == "deflate" || value == "br")
                                isCompressed = true;
                        }

                        Response.AppendHeader(header, value);
                    }
                }

                // Response Output Body Starts Here
                HttpHeaderPos = (int) output.Position; // start of Body
                
                // The script is injected only into uncompressed HTML, since inserting text into
                // gzip, deflate or br bytes would break them. The whole buffer, headers included,
                // is decoded as UTF-8, the script is placed before </body>, and the text is
                // re-encoded into a new stream. The old stream and reader are disposed.
                if (App.Configuration.LiveReloadEnabled && !isCompressed && contentType.StartsWith("text/html"))
                {
                    string html = Encoding.UTF8.GetString(output.ToArray());
                    html = InjectLiveReloadScript(html, Request);

                    reader.Dispose();
                    output.Dispose();                    
                    output = new MemoryStream(Encoding.UTF8.GetBytes(html));                    
                }
                
                // Position the output at the start of the body
                output.Seek(0, SeekOrigin.Begin);

                // Scans from the start of the current, possibly rebuilt, buffer for the first
                // CRLFCRLF to get the exact body offset. cmp holds the current run of CR and LF
                // characters and resets on any other byte. At most the old HttpHeaderPos bytes are
                // examined. If no blank line is found, HttpHeaderPos keeps its earlier value.
                string cmp = "";
                for (int x = 0; x < HttpHeaderPos; x++)
                {
                    char c = (char) output.ReadByte();
                    if (c == '\r')
                        cmp += "\r";
                    else if (c == '\n')
                        cmp += "\n";
                    else
                        cmp = "";

                    if (cmp == "\r\n\r\n")
                    {
                        HttpHeaderPos = (int) output.Position;
                        break;
                    }
                }
            }

            output.Seek(HttpHeaderPos, SeekOrigin.Begin);

            // When a body exists, up to its first 512 bytes are decoded to look for the
            // WC_TRANSMITFILE marker. Otherwise every byte from HttpHeaderPos to the end is
            // written out unchanged.
            if (output.Length > HttpHeaderPos)
            {
                byte[] res = new byte[513];
                int read = output.Read(res, 0, output.Length < 512 ? (int) output.Length : 512);
                string EntityBody = Encoding.Default.GetString(res, 0, read);

                if (EntityBody.StartsWith("WC_TRANSMITFILE"))
                {
                    HandleTransmitFile(EntityBody);
                    return;
                }

                // The rest of the output is the actual HTML
                Response.OutputStream.Write(output.ToArray(), HttpHeaderPos, ((int) output.Length - HttpHeaderPos));
            }
            else if (output.Length < 1)
            {
                // Reached only for a completely empty buffer. Output that holds headers but no
                // body sends just the headers.
                LogMessage("No body output returned (headers were sent)");
                ErrorResponse("No Ouput returned", "This request returned no output from the server application.",
                    "NoOutput", 500);
                return;
            }

            reader.Close();
        }

        /// <summary>
        /// Renders a raw unstyled error response to the client
        /// </summary>
        /// <param name="Header"></param>
        /// <param name="Message"></param>
        public void ErrorResponse(string Header, string Message, string ExternalFile, int statusCode = 500)
        {
            // ClearHeaders drops headers already appended, for example from a parsed server
            // response, so the page carries only its own status and content type.
            Response.ClearHeaders();
            Response.TrySkipIisCustomErrors = true;
            Response.StatusCode = statusCode;
            Response.ContentType = "text/html";

            StandardPageBase(Header, Message, ExternalFile);
        }

        /// <summary>
        /// Formats and sends an HTML page response with a WC Standard
        /// header block.
        /// </summary>
        /// <param name="Header"></param>
        /// <param name="Message"></param>
        /// <param name="ExternalFile"></param>
        public void StandardPage(string Header, string Message, string ExternalFile = null, int statusCode = 200)
        {
            // Same steps as ErrorResponse; the only difference is the default status of 200
            // instead of 500.
            Response.ClearHeaders();
            Response.TrySkipIisCustomErrors = true;
            Response.StatusCode = statusCode;
            Response.ContentType = "text/html";

            StandardPageBase(Header, Message, ExternalFile);
        }

        /// <summary>
        /// Outputs a standard Web Connection .NET formatted default page.
        /// </summary>
        /// <param name="Header"></param>
        /// <param name="Message"></param>
        /// <param name="ExternalFile"></param>
        protected void StandardPageBase(string Header, string Message, string ExternalFile)
        {
            // Once ResponseEnded is set, no page is written, so a second page cannot be appended
            // to one already sent.
            if (ResponseEnded)
                return;

            string html = DefaultPageTemplate;

            // a text set in the webConnectionErrorPages section replaces the message
            string pageText = string.IsNullOrEmpty(ExternalFile) ? null :
                typeof(AppErrorMessagePages).GetProperty(ExternalFile)?.GetValue(App.ErrorMessagePages) as string;
            // ExternalFile names a string property of AppErrorMessagePages, such as "NoOutput" or
            // "AccessDenied". If that property exists and holds non-empty text, the text replaces
            // Message. A null or unknown name keeps Message.
            if (!string.IsNullOrEmpty(pageText))
                Message = pageText;

            // Expires 0 marks the page as already expired, so browsers fetch it again instead of
            // reusing a cached copy.
            Response.Expires = 0;
            // Header fills {0}, Message fills {1} and MessageDisplayFooter fills {2} of the
            // template. Header and Message are inserted as raw HTML.
            Response.Write(string.Format(html, Header, Message,
                App.Configuration.MessageDisplayFooter));
        }

        /// <summary>
        /// Checks to see if the current user has been authenticated via Authentication
        /// or if the current user name is among the listed Admin users.
        /// </summary>
        /// <returns></returns>
        public bool IsAdminAuthenticated()
        {
            // check for the already authenticated flag
            if (!string.IsNullOrEmpty(AuthenticatedUser))
            {
                // clear out auth user
                AuthenticatedUser = string.Empty;
                // The cached user is one-shot: the first call after a success returns true and
                // clears it, so the next call authenticates again.
                return true;
            }

            // The user name comes from Context.User's identity, with the REMOTE_USER server
            // variable as a fallback. With neither present, the user is not an admin.
            string authUser = Context.User?.Identity?.Name;
            if (string.IsNullOrEmpty(authUser))
                authUser = Request.ServerVariables["REMOTE_USER"];

            if (string.IsNullOrEmpty(authUser))
            {
                AuthenticatedUser = string.Empty;
                return false;
            }

            // An AdminAccount of "any", compared case-insensitively, accepts every authenticated
            // user.
            if (App.Configuration.AdminAccount.Equals("any", StringComparison.InvariantCultureIgnoreCase) &&
                !string.IsNullOrEmpty(authUser))
            {
                AuthenticatedUser = authUser;
                return true;
            }

            // Both sides are lowercased and wrapped in commas to match whole entries. AdminAccount
            // "admin,ops" becomes ",admin,ops,", which contains ",ops," for user "OPS". Entries
            // with spaces after the commas would not match.
            if (("," + App.Configuration.AdminAccount.ToLower() + ",").Contains("," + authUser.ToLower() + ","))
            {
                AuthenticatedUser = authUser;
                return true;
            }

            // in case the app is back slash qualified check the user name without the domain
            int lnAt = authUser.IndexOf("\\");
            // A domain-qualified name is retried without the domain, so "MYDOMAIN\ops" is checked
            // as "ops".
            if (lnAt > 0 && authUser.Length > lnAt)
            {
                authUser = authUser.Substring(lnAt + 1);
                if (("," + App.Configuration.AdminAccount.ToLower() + ",").Contains("," + authUser.ToLower() +
                                                                                    ","))
                {
                    AuthenticatedUser = authUser;
                    return true;
                }
            }

            AuthenticatedUser = string.Empty;
            return false;
        }

        /// <summary>
        /// Authenticates an administration page. This doesn't check for administrative
        /// credentials but rather checks whether the user is authenticated at all.
        /// </summary>
        /// <returns></returns>
        public bool AuthenticateAdmin()
        {
            if (IsAdminAuthenticated())
                return true;

            // The failure response is rebuilt from scratch with status 401. Windows-based browsers
            // may use that status to prompt for credentials.
            Response.Clear();
            Response.ClearHeaders();
            Response.ContentType = "text/html";
            Response.StatusCode = 401;
            string msg =
                "<p>Administration Page access requires that you log in with a valid Windows account that is configured for this application.</p>";

            // Setup hints are added only for local requests, so remote users see just the short
            // message.
            if (Request.IsLocal)
            {
                msg +=
                    "<div class='alert alert-warning'><p>Make sure that <b>Windows Authentication</b> is enabled on your IIS Web Site or Virtual Directory for this application.</p>" +
                    "<p>Check your <b>AdminAccount</b> setting in the server <b>web.config</b> file and make sure you set it to <b>ANY</b> or a valid Windows username(s) in the comma delimited list of valid accounts.</p>" +
                    "<p>Finally, if you are on the local machine and can't log in with your Windows credentials, " +
                    "it may be because <a href='https://webconnection.west-wind.com/docs/_4gi0ql5jb.htm'>Loopback Protection is enabled</a> on the machine. This Windows policy setting disables local logins through Windows Authentication and it can be disabled via Powershell command or Registry setting.</p>" +
                    "<p style='margin-top: 1em' class='text-danger'><small><i>you only see this message on a local login. Remote access sees only the error message above.</i></small></p></div>";
            }


            // The AccessDenied entry in the error-page settings can replace the whole message.
            // Response.End then stops the request, so callers rarely see the false return.
            ErrorResponse("Unauthorized Operation", msg, "AccessDenied", 401);

            Response.End();
            return false;
        }


        // --- DEMO/TOOLS MODULE OPERATIONS

        public void ShowStatus(string message = null, int timeout = 12000)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("<div style='margin-top: -10px; margin-bottom: 20px;color: #888'><small>" + App.WebConnectionVersion + " &bull; .NET " + WindowsUtils.GetDotnetVersion() + "</small>");
            // The Edit link appears only for a local request with an interactive user, the same
            // check editconfig makes before opening the file.
            if (Request.IsLocal && Environment.UserInteractive)

                sb.AppendLine("<a href='editconfig.wc' class='btn btn-primary btn-sm float-right small' style='font-size: 0.65em;'" +
                              "title='Edit configuration file.\nOnly works on a local server in INTERACTIVE mode.'><i class='fa fa-edit'></i> Edit</a>");
            sb.AppendLine("</div>");

            // An alert is shown only when a message was passed. Its script hides it after timeout
            // milliseconds, so the usual 12000 keeps it for 12 seconds, or when its close button
            // is clicked.
            if (!string.IsNullOrEmpty(message))
            {
                sb.AppendLine("<div id='Alert-Message' class='alert alert-warning alert-dismissible fade show' role='alert' style='display: flex'>\n" +
                              "<i class='fas fa-info-circle text-info' style='display: block; margin: 0.3em 0.5em 0 0'></i>");
                sb.AppendLine(message);
                sb.AppendLine(@"  <button type=""button"" class=""close"" data-dismiss=""alert"" aria-label=""Close"">
    <span aria-hidden=""true"">&times;</span>
  </button>");
                sb.AppendLine("</div>");
                sb.AppendLine(
                    $"<script>\r\nvar $alert = $('#Alert-Message');\r\nsetTimeout(function() {{ $alert.hide() }}, {timeout});\r\n$('#Alert-Message button').click(function() {{ $alert.hide(); }});\r\n</script>");
            }

            sb.AppendLine("<div style='margin:10px 0 3px;'>");
            sb.AppendLine("<div class='small' style='float: right'>Refresh: <input type='text' id='txtRefresh' value='3000' style='width: 4em; font-size: 0.8em;  height: 1.7em; ' /> ms</div>");
            sb.Append(@"<div  class=""small"">
<a href='ReadConfiguration.wc'>Re-Read Configuration</a> &nbsp; &bull;&nbsp; ");

            // The load and unload links match the current messaging mode, so only one of the two
            // link sets appears.
            if (App.Configuration.MessagingMechanism == MessagingMechanisms.Com)
                sb.AppendLine("<a href='ReleaseComServers.wc'>Unload Com Servers</a> &nbsp; &bull;&nbsp; " +
                              "<a href='LoadComServers.wc'>Load Servers</a> &nbsp; &bull;&nbsp; " +
                              "<a href='LoadOneComServer.wc'>Load One Server</a>");

            if (App.Configuration.MessagingMechanism == MessagingMechanisms.File)
                sb.AppendLine("<a href='ReleaseExeServers.wc'>Unload File Servers</a> &nbsp; &bull;&nbsp;" +
                              "<a href='LoadExes.wc'>Load File Servers</a> &nbsp; &bull;&nbsp; " +
                              "<a href='LoadOneExe.wc'>Load One File Server</a>");
            sb.AppendLine("</div><div style='clear: both;'></div>");
            sb.AppendLine("</div>");


            // Best-effort version and write date of the live executable. Both stay "n/a" if the
            // file can't be read.
            string ver = "n/a";
            string dtm = "n/a";
            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(App.Configuration.ExeFileAdjusted);
                ver = info.FileVersion;
                DateTime date = File.GetLastWriteTime(App.Configuration.ExeFileAdjusted);
                dtm = date.ToString("MMM dd, yyyy") + " " + date.ToString("t");
            }
            catch
            {
            }

            sb.AppendLine("<div id='divServerList'>");
            // The first server list is rendered with noPerf true, so the page skips the
            // performance-counter setup and its pauses.
            ShowServerList(sb, noPerf: true);
            sb.AppendLine("</div>");

            // Polling script: the first refresh comes after 5 seconds, then at the interval typed
            // into txtRefresh, which defaults to 3000 ms. Values under 1000 fall back to 5000. The
            // timestamp in the query makes each load a distinct URL.
            string
                script =
                    @"
<script>    
    $(document).ready( function() {            
        setTimeout(updateServerList,5000);
    });

    function updateServerList() {         
        // call again
        var refresh = $('#txtRefresh').val() * 1.0;
        if(refresh < 1000)
           refresh = 5000;

        $('#divServerList').load('ShowServerList.wc?' + new Date().getTime());
        setTimeout(updateServerList,refresh);
    }
</script>
<style>
    td { 
        font-size: 1em; 
        padding: 8px !important;
    }
</style>
";
            sb.AppendLine(script);

            // --- INFO INFORMATION AREA
            sb.AppendLine(
                "<table class='table table-dark-headers table-striped' style=' margin-bottom: 20px;'>");

            sb.AppendLine("<tr><th colspan='2'>Server Loading</td></tr>");
            sb.AppendLine("<tr><td>Messaging Mechanism</td><td><b style='font-size: 1.2em;'>" + (App.Configuration.MessagingMechanism == MessagingMechanisms.Com
                    ? "<i class='fas fa-cogs text-primary'></i> COM Mode"
                    : "<i class='fas fa-folder-open' style='color: darkgoldenrod'></i> File Mode") +
                "</b> <small><a href='ToggleMessagingMode.wc' title='Toggle between File and COM modes.'><i class='fas fa-exchange-alt'></i> switch</a></small></td></tr>");
            sb.AppendLine("<tr><td>Server Count</td><td><form action='SetInstanceCount.wc' method='GET' class='form-inline'>" +
                          "<input name='instances' value='" + App.Configuration.ServerCount.ToString() + "' style='width:65px;text-align: right' class='form-control form-control-sm d-inline'  />&nbsp;" +
                          "<button type='submit' class='btn btn-primary btn-sm'><i class='fas fa-check'></i> Update</button></form></td></tr>");
            sb.AppendLine("<tr><td>Hold Requests</td><td>" + (App.HoldRequests ? "<b><i class='fas fa-times-circle text-danger' ></i> Servers on Hold</b>" : "<b> <i class='fas fa-check-circle text-success'></i> Servers running") +
                          "  <small><a href=\"HoldRequests.wc\" title='Toggles between running requests and holding all non-authenticated admin requests.'><i class='fas fa-exchange-alt'></i> switch</a></small></td></tr>");
            sb.AppendLine("<tr><td>Script Timeout</td><td>" + App.Configuration.Timeout.ToString() + " seconds</td></tr>");

            sb.AppendLine("<tr><th colspan='2'>Version and Updates</td></tr>");
            sb.AppendLine("<tr><td>Exe Version</td><td>v" + ver + " &nbsp;&bull;&nbsp; " + dtm + "</td></tr>");
            sb.AppendLine("<tr><td>Exe File</td><td>" + App.Configuration.ExeFileAdjusted + "</td></tr>");
            sb.AppendLine("<tr><td>Update File</td><td>" + App.Configuration.UpdateFileAdjusted + "</td></tr>");
            sb.AppendLine(@"<tr><td colspan='2'>
                            <style>
                            /* Container*/
                            .fileUpload {
                                position: relative;
                                overflow: hidden;
                            }
                            /* hide the actual file upload control by making it invisible */
                            .fileUpload input.upload {
                                position: absolute;
                                top: 0;
                                right: 0;
                                margin: 0;
                                padding: 0;
                                font-size: 20px;
                                cursor: pointer;
                                opacity: 0;
                                filter: alpha(opacity=0);
                            }
                        </style>
                        <form action=""uploadexe.wc"" method=""POST"" enctype=""multipart/form-data""  style=""display: inline"">
                            <div class=""fileUpload btn btn-sm btn-primary stackable"">
                                <span>
                                    <i class=""fa fa-upload""></i>
                                    Upload Server Exe
                                </span>
                                <input type=""file"" id=""file"" name=""file"" class=""upload"" multiple=""multiple"" accept="".exe,.dll"" />
                            </div>
                            
                            <button id=""UploadButton"" type=""submit"" class=""visually-hidden"" >                                                                
                                Upload
                            </button>                            
                            <script>
                                document.getElementById(""file"").onchange = function () {                                    
                                    $(""#UploadButton"").trigger(""click"");
                                };
                            </script>
                        </form>
                        &nbsp;
                        <a href=""updateexe.wc"" class=""btn btn-sm btn-primary stackable"" >
                            <i class=""fas fa-retweet""></i>
                            Update Server Exe
                        </a>
                        &nbsp;
                        <form action=""uploadzip.wc"" method=""POST"" enctype=""multipart/form-data"" style=""display: inline"">
                            <div class=""fileUpload btn btn-sm btn-primary stackable"" 
                                 title=""Uploads a Zip file to the application's Temp folder. Make sure you set the <httpRuntime maxRequestLength='<bytes>' size big enough to accept your upload."" >
                                <span>
                                    <i class=""fa fa-upload""></i>
                                    Upload Zip File
                                </span>
                                <input type=""file"" id=""fileZip"" name=""fileZip"" class=""upload"" />
                            </div>
                            
                            <button id=""UploadButtonZip"" type=""submit"" class=""visually-hidden"" >                                                                
                                Upload
                            </button>                            
                            <script>
                                document.getElementById(""fileZip"").onchange = function () {                                    
                                    $(""#UploadButtonZip"").trigger(""click"");
                                };
                            </script>
                        </form>
                </td></tr>");

            sb.AppendLine("<tr><th colspan='2'>Web Server</td></tr>");
            string procName;
            // Friendly host name: w3wp with process id 4120 shows as "IIS (w3wp.exe - 4120)", and
            // iisexpress shows similarly. Any other process shows its bare name.
            using (var proc = Process.GetCurrentProcess())
            {
                procName = proc.ProcessName;
                if (procName.Equals("w3wp", StringComparison.OrdinalIgnoreCase))
                    procName = $"IIS (w3wp.exe - {proc.Id})";
                else if (procName.Equals("iisexpress", StringComparison.OrdinalIgnoreCase))
                    procName = $"IIS Express (iisexpress.exe - {proc.Id})";
            }

            sb.AppendLine("<tr><td>Virtual Root</td><td>" + Request.ApplicationPath + "</td></tr>");
            sb.AppendLine("<tr><td>Physical Path</td><td><b>" + Request.PhysicalApplicationPath + "</b></td></tr>");
            sb.AppendLine("<tr><td>Config File</td><td><b>" + Request.PhysicalApplicationPath + "web.config</b>");
            if (Request.IsLocal && Environment.UserInteractive)
                sb.AppendLine("<a href='editconfig.wc' title='Edit configuration file.\nOnly works on a local server in INTERACTIVE mode.'><i class='fas fa-edit'></i></a>");
            sb.AppendLine("</td></tr>");
  
            sb.AppendLine("<tr><td>Web Server</td><td>" + Request.ServerVariables["SERVER_SOFTWARE"] +
                          " &bull; " + procName + " &bull; " + (Environment.Is64BitProcess ? "64bit" : "32bit") + "</td></tr>");
            

            sb.AppendLine("<tr><td>System Versions</td><td>.NET " + WindowsUtils.GetDotnetVersion() + 
                "  &bull; <a href='https://en.wikipedia.org/wiki/Windows_10_version_history' target='_blank'>Windows " + WindowsUtils.GetWindowsVersion(false) + "</a></td></tr>");



            sb.AppendLine("<tr><th colspan='2'>File Mode Messaging</td></tr>");
            sb.AppendLine("<tr><td>Temp File Path</td><td><b>" + App.Configuration.TempPathAdjusted + "</b></td></tr>");
            sb.AppendLine("<tr><td>Temp File Prefix</td><td><b>" + App.Configuration.TempFilePrefix + "</b></td></tr>");

            sb.AppendLine("<tr><th colspan='2'>COM Mode Messaging</td></tr>");
            sb.AppendLine("<tr><td>COM ProgId</td><td>" + App.Configuration.ComServerProgId + "</td></tr>");
            sb.AppendLine("<tr><td>Com Server Loading</td><td>" + App.Configuration.ComServerLoadingMode.ToString() +
                          " <small><a href=\"ToggleComServerLoadingMode.wc\" "
                          +
                          "title='Toggles between Load Based (1st server available) and Round Robin (pool sequence) to load a server instance for the next request.'>"
                          + "<i class='fas fa-exchange-alt'></i> switch</a><small></td></tr>");

            sb.AppendLine("<tr><th colspan='2'>Logging</td></tr>");
            sb.AppendLine("<tr><td>Module Logging</td><td>" + (App.Configuration.LogDetail ? "<i class='far fa-list-alt'></i> Detailed" : "<i class='fas fa-list'></i> Standard") +
                          " <a href=\"ToggleLogDetail.wc\" title='Toggle between detailed and normal logging modes. Detailed mode provides detailed individual request info, while regular only reports errors and basic startup/stop info.'>" +
                          "<i class='fas fa-exchange-alt' ></i> switch</a>" +
                          "  &nbsp;&bull;&nbsp;  <a href=\"ShowErrorLog.wc\" title='Show the low level Module Error Log'>Show Log</a>" +
                          " &nbsp;&bull;&nbsp;<a href='ClearErrorLog.wc' title='Clear the low level Module Error Log' " +
                          "onclick=\"if (!confirm('Are you sure you want to clear the log?')) return false;\">Clear Log</a> </td></tr>");
            sb.AppendLine("<tr><td>Server Logging</td><td>" +
                          "<i class='far fa-list-alt text-info' ></i> <a href='wc.wc?wwmaint~showlog' title='Show FoxPro or SQL Request log data'>Request Log</a>" +
                          " &nbsp;&bull;&nbsp;<i class='fas fa-exclamation-triangle text-warning'></i> <a href='wc.wc?wwmaint~showlog~Error' title='Show Web Connection FoxPro or SQL Error log data'>Show Error Log</a>" +
                          " &nbsp;&bull;&nbsp;<i class='far fa-times-circle text-danger'></i> " +
                          "<a href='wc.wc?wwMaint~ClearLog~NoBackup' title='Clear the Web Connection FoxPro or SQL log to today's date' " +
                          "onclick=\"if (!confirm('Are you sure you want to clear the log?')) return false;\">Clear Log </a> </td></tr>");

            sb.AppendLine(
                "<tr><td>Server Files</td><td><i class='fas fa-compress-arrows-alt text-info'></i> <a href='wc.wc?wwMaint~ReindexSystemFiles'>Pack and Reindex Session and RequestLog</a></small></td></tr>");

            sb.AppendLine("<tr><th colspan='2'>Web Connection Server Administration</td></tr>");
            sb.AppendLine(@"<tr><td>Script Compilation</td><td><form method=""POST"" action=""wc.wc?wwmaint~CompileWCS"">                    
                            <input type=""text"" 
                                    name=""Extension"" 
                                class=""form-control form-control-sm d-inline"" placeholder=""extension""
                                value=""wcs"" style=""width: 8em; float: left;  margin-right: 7px;""
                                title=""Specify a comma delimited list of script extensions to be compiled
                            in the Web folder. Scripts are compiled recursively"" />    

                                <button type=""submit"" name=""btnSubmit"" class=""btn btn-primary btn-sm"">
                                    <i class=""fas fa-code""></i>
                                    Compile Script Pages
                                </button>
                            </form>");

            // The script mode is read from the server's ini file and defaults to 1 when the file,
            // the key or a numeric value is missing.
            int scriptMode = 1;
            if (!string.IsNullOrEmpty(App.Configuration.ExeFile))
            {
                string iniFile = Path.ChangeExtension(App.Configuration.ExeFileAdjusted, "ini");
                if (File.Exists(iniFile))
                {
                    string iniText = File.ReadAllText(iniFile);
                    string mode = iniText.ExtractString("ScriptMode=", "\n")?.Trim();
                    if (!string.IsNullOrEmpty(mode))
                        int.TryParse(mode, out scriptMode);
                }
            }

            // The switch link asks the server for the opposite mode: "compiled" when the current
            // mode is 1, otherwise "interpreted". The page reloads once the call returns.
            sb.AppendLine("<script>\r\nfunction scriptMode() {\r\n    $.get('wc.wc?wwmaint~ScriptMode~" + (scriptMode == 1 ? "compiled" : "interpreted") +
                          "',\r\n             function() {\r\n                window.location.reload();\r\n            });\r\n}             \r\n</script>");
            sb.AppendLine("<tr><td>Script Mode</td><td> " + scriptMode.ToString() + " - " + (scriptMode == 1 ? "interpreted" : "pre-compiled") + "  &nbsp;&nbsp;<a href='#0' onclick='scriptMode();'" +
                          "title='Toggle server script mode: 1 - interpreted  2 - pre-compiled.\nAfter changing this value you should restart all server instances.'><small><i class='fas fa-exchange-alt'></i> switch</a></td></tr>");

            sb.AppendLine("<tr><th colspan='2'>Security</td></tr>");
            sb.AppendLine("<tr><td>Admin Account</td><td>" + App.Configuration.AdminAccount + "</td></tr>");
            // Reads Context.User directly. AuthenticateAdmin has already passed by this point, so
            // a user identity is present.
            sb.AppendLine("<tr><td>Authenticated User</td><td>" + Context.User.Identity.Name + "</td></tr>");
            sb.AppendLine("<tr><td>Auth Mode</td><td>" + Context.User.Identity.AuthenticationType + "</td></tr>");
            sb.AppendLine("<tr><td>Server Account</td><td><b>" + Environment.UserName + "</b></td></tr>");

       
            sb.AppendLine("<tr><th colspan='2'>Web Sockets</td></tr>");
            sb.AppendLine("<tr><td>Web Sockets </td><td>" + (App.Configuration.UseWebSockets
                              ? "<i class='fas fa-check-circle text-success'></i> Enabled"
                              : "<i class='fas fa-times-circle text-danger'></i> Off") + "</td></tr>");
            sb.AppendLine("<tr title='Script map to the single Web Connection Process class that handled WebSocket requests.'><td >WebSocket Process Scriptmap</td><td>" +
                          App.Configuration.WebSocketProcessScriptmap + "</td></tr>");
            sb.AppendLine("<tr><th colspan='2'>Live Reload</td></tr>");
            sb.AppendLine("<tr><td>Live Reload</td><td>" + (App.Configuration.LiveReloadEnabled ? "<i class='fas fa-check-circle text-success'></i> Enabled" : "<i class='fas fa-times-circle text-danger'></i> Off") +
                          "  <small><a href='ToggleLiveReload.wc'><i class='fas fa-exchange-alt'></i> switch</a></small></td></tr>");
            sb.AppendLine("<tr><td>Live Reload Extensions</td><td>" + App.Configuration.LiveReloadExtensions + "</td></tr>");

            sb.AppendLine("</table>");

            // The assembled HTML becomes the message slot of the standard page with status 200.
            // Response.End then ends the request, so callers never continue after ShowStatus.
            StandardPage("Web Connection Handler Status Page", sb.ToString());

            Response.End();
        }


        /// <summary>
        /// Retrieves the single process memory and time information in an expandable object
        /// </summary>
        /// <returns></returns>
        public List<ServerListItem> GetServerListDetails(bool noPerf = true)
        {
            // Builds one item per running server. It returns an empty list in COM mode when no
            // manager exists, and for any mode other than COM or File.
            var list = new List<ServerListItem>();

            if (App.Configuration.MessagingMechanism == MessagingMechanisms.Com)
            {
                if (ComProcessor.ServerManager == null)
                {
                    return list;
                }

                // Iterates the copy returned by GetServerListSafe. Empty slots are skipped, and so
                // are servers whose process no longer exists, since GetProcessById throws for
                // them.
                var serverList = ComProcessor.ServerManager.GetServerListSafe();
                foreach (ComServerInstance server in serverList)
                {
                    if (server == null)
                        continue;

                    Process ctlproc;
                    try
                    {
                        ctlproc = Process.GetProcessById(server.ProcessId);
                    }
                    catch
                    {
                        continue;
                    }

                    var listItem = new ServerListItem
                    {
                        ServerId = server.ServerId,
                        ProgId = server.ServerProgId,
                        Started = server.Started.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        ProcessId = server.ProcessId,
                        Type = "com"
                    };
                    
                    // Active time counts only while busy: with StartTickCount 100000 and TickCount
                    // 104500 the item shows 4.5 seconds. A StartTickCount of 0 gives 0.
                    int ticks = 0;
                    if (server.StartTickCount > 0)
                        ticks = Environment.TickCount - server.StartTickCount;

                    if (server.Busy)
                        listItem.ActiveSeconds = (decimal) (ticks/1000.00);

                    listItem.TotalHits = server.Hits;
                    listItem.TotalSeconds = (decimal) server.MilliSeconds/1000.00M;
                    // The average is filled in only after at least one hit, which avoids dividing
                    // by zero.
                    if (server.Hits > 0)
                        listItem.AverageRequestMs = Convert.ToDecimal(server.MilliSeconds/server.Hits);

                    // Memory is reported in millions of bytes, so a working set of 52,428,800
                    // bytes shows as 52.4288.
                    listItem.WorkingSetMb = (Decimal) ctlproc.WorkingSet64/1000000;

                    list.Add(listItem);
                }
            }
            else if (App.Configuration.MessagingMechanism == MessagingMechanisms.File)
            {
                // For CPU we need to use performance counters
                PerformanceCounterCategory pcCategory = new PerformanceCounterCategory("Process");
                PerformanceCounter cpuPerformanceCounter = null;

                // File mode servers are found by process name, taken as the executable's file name
                // without extension, so any process with that name is listed.
                string procName = Path.GetFileNameWithoutExtension(App.Configuration.ExeFileAdjusted);
                Process[] procs = Process.GetProcessesByName(procName);
                int ctr = 0;
                if (!noPerf)
                {
                    foreach (Process proc in procs)
                    {
                        // With noPerf false, each process's "Process" counter instance is found by
                        // comparing the counter's ID Process value with the process id. Same-named
                        // processes get instances such as "server" and "server#1". A counter is
                        // then created and sampled once.
                        string[] instanceNames = pcCategory.GetInstanceNames();
                        string instanceName = Path.GetFileNameWithoutExtension(proc.ProcessName);
                        foreach (string name in instanceNames)
                        {
                            if (name.StartsWith(instanceName))
                            {
                                using (var counter = new PerformanceCounter("Process", "ID Process", name, true))
                                {
                                    int val = (int) counter.RawValue;
                                    if (val == proc.Id)
                                    {
                                        instanceName = name;
                                        break;
                                    }
                                }
                            }
                        }

                        cpuPerformanceCounter = new PerformanceCounter("Process", "% Processor Time", instanceName);
                        cpuPerformanceCounter.NextValue();
                    }
                }

                // Time is just based on the active hours the process has been running for    
                foreach (Process proc in procs)
                {
                    // ServerId here is only the 1-based position in the process list for this
                    // call, not a stable id.
                    ctr++;

                    var listItem = new ServerListItem()
                    {
                        ServerId = ctr,
                        ProgId = procName,
                        Started = proc.StartTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        ProcessId = proc.Id,
                        WorkingSetMb = (decimal)proc.WorkingSet64 / 1000000,
                        TotalSeconds = Convert.ToDecimal(proc.TotalProcessorTime.TotalSeconds),
                        Type = "file"
                    };
                    list.Add(listItem);
                }
            }
            return list;

        }

        /// <summary>
        /// Displays the Server List subform
        /// </summary>
        /// <param name="output"></param>
        private void ShowServerList(StringBuilder output, bool noPerf = false)
        {
            // Appends HTML only. ShowStatus and the showserverlist command decide how it is sent.
            output.AppendLine("<div style='margin: 0 0 30px;'>");
            output.AppendLine(
                "<table id='serverlisttable' class='table table-striped table-dark-headers table-bordered' style='width:100%;margin-bottom: 5px;'>");

            if (App.Configuration.MessagingMechanism == MessagingMechanisms.Com)
            {
                // COM Servers display
                output.AppendLine(
                    "<tr><th>COM Server</th><th title='idle or time processing for the current request'>Status</th>" +
                    "<th title='number of hits since this instance was started'>Hits</th>" +
                    "<th title='total spent processing by this instance'>Time</th>" +
                    "<th class='hidable' title='average request time for requests since instance was started'>Avg</th>" +
                    "<th title='time the instance was started'>Started</th>" +
                    "<th class='hidable' title='amount of memory in use for this instance'>Memory</th>" +
                    "<th></th></tr>");

                if (ComProcessor.ServerManager != null)
                {
                    {
                        var serverList = ComProcessor.ServerManager?.GetServerListSafe();

                        // Unless noPerf is set, missing per-server CPU counters are created once.
                        // A failure turns counters off for the rest of this call. The 300 ms pause
                        // comes after counter setup.
                        if (!noPerf)
                        {
                            // clear out the performance counters
                            foreach (ComServerInstance fi in serverList)
                            {
                                if (fi != null)
                                {
                                    if (!noPerf && fi.PerfCounter == null)
                                    {
                                        try
                                        {
                                            fi.InitializePerfCounter();
                                        }
                                        catch
                                        {
                                            // if counter fails to load it throws so just turn off - Might work later so try again in 5 seconds
                                            noPerf = true;
                                        }

                                    }
                                }
                            }

                            // give the counters a second to set
                            Thread.Sleep(300);
                        }

                        // A null list still closes the table before returning, so the surrounding
                        // markup stays balanced.
                        if (serverList == null)
                        {
                            output.AppendLine("</table>");
                            return;
                        }

                        foreach (ComServerInstance serverInfo in serverList)
                        {
                            if (serverInfo != null)
                            {
                                // Servers whose process has exited are skipped, since
                                // GetProcessById throws for them.
                                Process ctlproc;
                                try
                                {
                                    ctlproc = Process.GetProcessById(serverInfo.ProcessId);
                                }
                                catch { continue; }

                                output.AppendLine("<tr>");

                                output.AppendLine(
                                    $"<td style='min-width: 220px'>{serverInfo.ServerId}. &nbsp;{serverInfo.ServerProgId}</td>");
                                int ticks = 0;
                                if (serverInfo.StartTickCount > 0)
                                    ticks = Environment.TickCount - serverInfo.StartTickCount;

                                // Busy servers show seconds spent on the current request in red.
                                // For example, 2,340 ticks displays "2.34s". Idle servers show
                                // "idle" in green.
                                if (serverInfo.Busy)
                                {
                                    output.AppendLine(
                                        $"<td style='color:red'>{ticks / 1000.00M:n2}s </td>");
                                }
                                else
                                    output.AppendLine("<td style='color:green'>idle</td>");

                                output.AppendLine($"<td>{serverInfo.Hits:n0}</td>");
                                output.AppendLine(
                                    $"<td align='right'>{serverInfo.MilliSeconds / 1000.00M:n2}s </td>");
                                // The average column appears only after at least one hit, which
                                // avoids dividing by zero; otherwise it shows 0ms.
                                if (serverInfo.Hits > 0)
                                    output.AppendLine(
                                        $"<td class='hidable'>{serverInfo.MilliSeconds / serverInfo.Hits:n0}ms</td>");
                                else
                                    output.AppendLine(
                                        "<td class='hidable'>0ms</td>");

                                output.AppendLine(
                                    $"<td align='center'>{serverInfo.Started:MM-dd HH:mm}</td>");
                                output.AppendLine(
                                    $"<td align='center'  class='hidable'>{(decimal) ctlproc.WorkingSet64 / 1000000:n1}mb");

                                float cpuLoad = 0.00F;

                                // With counters active, a 100 ms pause precedes each CPU sample.
                                // Sampling errors are ignored.
                                if (!noPerf && serverInfo.PerfCounter != null)
                                {
                                    System.Threading.Thread.Sleep(100);
                                    try
                                    {
                                        cpuLoad = serverInfo.PerfCounter.NextValue();
                                    }
                                    catch
                                    {
                                    }
                                }
                                
                                // Each row links to shutdowninstance.wc with its process id, which
                                // removes just that instance from the pool.
                                output.AppendLine($"<td align='center'><a href='shutdowninstance.wc?pid={serverInfo.ProcessId}' title='Kill Server Instance&#10;Process Id: {serverInfo.ProcessId}'>" +
                                                  $"<i class='fas fa-times-circle text-error'></i></a></td>");
                            }
                        }
                    }
                }
                else
                {
                    output.AppendLine(
                        "<tr><td colspan='9' style='color: darkred; font-weight: bold;'>No servers loaded...</td></tr>");
                }

                output.AppendLine("</table>");
            }
            else
            {
                output.AppendLine(
                    "<tr><th>File Server</th><th title='total time spent processing since this instance was started'>Time</th>" +
                    "<th title='amount of memory used by this instance'>Memory</th>" +
                    "<th title='time this instance was started'>Started</th><th title='process id'>Process</th></tr>");

                // File mode rows come from the processes named after the executable's stem.
                // TotalProcessorTime and StartTime can throw for processes the site's account
                // can't inspect, so those cells show "n/a".
                string procName = Path.GetFileNameWithoutExtension(App.Configuration.ExeFileAdjusted);
                Process[] procs = Process.GetProcessesByName(procName);
                int ctr = 0;

                if (procs.Length < 1)
                    output.AppendLine(
                        "<tr><td colspan='9' style='color: darkred; font-weight: bold;'>No servers loaded...</td></tr>\n<tr>");

                foreach (Process proc in procs)
                {
                    ctr++;
                    output.AppendLine($"<td>{ctr}. " + procName + ".exe</td>");
                    try
                    {
                        output.AppendLine("<td>" + proc.TotalProcessorTime.TotalSeconds.ToString("n2") + "s</td>");
                    }
                    catch
                    {
                        output.AppendLine("<td>n/a</td>");
                    }
                    output.AppendLine("<td>" + ((decimal) proc.WorkingSet64 / 1000000).ToString("n1") + "mb</td>");
                    try
                    {
                        output.AppendLine("<td>" + proc.StartTime.ToString("MM-dd HH:mm") + "</td>");
                    }
                    catch
                    {
                        output.AppendLine("<td>n/a</td>");
                    }
                    output.AppendLine("<td>" + proc.Id + "</td>");
                    output.AppendLine("</tr>");
                }
                output.AppendLine("</table>");
            }
            // Footer with the current mode, the time of this refresh and a link to the JSON
            // status. The polling script replaces it on every reload.
            output.AppendLine("<div id='updated' class='small'><b style='color: darkgreen'>" + (App.Configuration.MessagingMechanism == MessagingMechanisms.Com ? "COM" : "FILE") + " mode</b> &bull; Updated: " +
                              DateTime.Now.ToString("MMM. dd, yyyy @ HH:mm:ss") + " &bull; " +
                              "<a href='showstatusjson.wc'>json</a></div>");
            output.AppendLine("</div>");
        }

        private bool HandleWebSocketRequests(HttpContext context)
        {
            // check if it's a livereload or webconnection websocket request
            string path = context.Request.Path.ToLower();

            // Upgrade requests are handled only for livereload.wc, and for
            // __initializewebsocket.wc when UseWebSockets is on. Matching uses Contains on the
            // lowercased path, so any folder prefix works.
            if (context.IsWebSocketRequest || context.IsWebSocketRequestUpgrading)
            {
                if (path.Contains("livereload.wc"))
                {
                    // Context and context refer to the same object here, since ProcessRequest
                    // assigns Context before calling this method.
                    LiveReloadWebSocketHandlerFactory.CreateSocket(Context);
                    return true;
                }

                if (App.Configuration.UseWebSockets && path.Contains("__initializewebsocket.wc"))
                {
                    WebConnectionWebSocketHandler.CreateSocket(context);
                    return true;
                }
            }

            // process a request
            if (App.Configuration.UseWebSockets && path.Contains("__broadcastwebsocket.wc"))
            {
                WebConnectionWebSocketHandler.SendMessageHandler(context);
                return true;
            }

            return false;
        }


        public static string InjectLiveReloadScript(string html, HttpRequest request)
        {
            // Every "</body>" in the page gets the script placed before it. A page without one is
            // returned unchanged.
            string jscode = GetLiveReloadScript(request);

            // Inject just before closing body tag
            html = html.Replace("</body>", jscode + "\r\n</body>");
            return html;
        }

        /// <summary>
        /// Gets the LiveReload script to inject into html output pages
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static string GetLiveReloadScript(HttpRequest request)
        {
            string proto = request.IsSecureConnection ? "wss" : "ws";

            string wsUrl = proto + "://" + request.ServerVariables["SERVER_NAME"] + ":" +
                              request.ServerVariables["Server_Port"] + request.ApplicationPath;
            if (!wsUrl.EndsWith("/"))
                wsUrl += "/";

            wsUrl += "livereload.wc";

            // Milliseconds passed to the script as its {1} argument. The script waits this long
            // before a delayed refresh and between reconnect attempts.
            int retryTimeout = 1500; 

            // Fills the template's {0} with the socket URL and {1} with the retry delay. This is
            // why the script's own braces are doubled in LiveReloadScript.
            string scode = string.Format(LiveReloadScript, wsUrl, retryTimeout);
            return scode;
        }


        /// <summary>
        /// Low level logging routine that is independent from the 
        /// West Wind Internet ToolKit files.
        /// </summary>
        /// <param name="Message"></param>
        public void LogMessage(string Message)
        {
            // The query string is added to the entry with a leading "?" when present.
            var qs = Request.QueryString.ToString();
            if (!string.IsNullOrEmpty(qs))
                qs = "?" + qs;
                
            string script = Request.ServerVariables["SCRIPT_NAME"]?.ToLower() ?? string.Empty;
            // Requests for showserverlist.wc are never logged, since the status page polls it
            // every few seconds.
            if (script.Contains("showserverlist.wc"))
                return;

            // Entry format is "RequestId - Message - script?query". With LogDetail on, the process
            // user, REMOTE_USER and the IIS APPL_MD_PATH are appended.
            string msg = RequestId + " - " + Message + " - " + script + qs;
            if (App.Configuration.LogDetail)
                msg += " - usr: " + Environment.UserName + " / " +
                       Request.ServerVariables["REMOTE_USER"] + " - iis: " +
                       Request.ServerVariables["APPL_MD_PATH"];

            try
            {
                // Write failures are swallowed, so logging can never break a request.
                wwUtils.LogString(msg, App.LogFile);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shuts down all servers
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void OnShutDown(object sender, EventArgs e)
        {
            // Only File mode servers get KillServers here. A new handler instance is passed
            // because this runs outside a request.
            if (App.Configuration.MessagingMechanism == MessagingMechanisms.File)
            {
                FileManager manager = new FileManager(new WebConnectionHandler());
                manager.KillServers();
            }
        }
    }
}
