using System;
using System.Diagnostics;
using System.Web;
using System.Threading;

namespace Westwind.WebConnection
{
    /// <summary>
    /// Main workhorse class for processing HTTP requests. This class receives the HTTP
    /// context object from ASP.Net and then call into the FoxPro COM Server appropriately.
    ///
    /// this class is an adapter that translates from .NET ASP to .NET function calls and HTTP
    /// data and converts it into a FoxPro object that methods can be called on and the output
    /// can be returned from.
    /// </summary>
    public class ComProcessor : BaseProcessor
    {
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// The constructor for this class...
        /// </summary>
        /// <param name="handler">The HTTP Handler instance</param>
        public ComProcessor(WebConnectionHandler handler) : base(handler)
        { 
        }


        /// <summary>
        /// Shared across all requests, so the server pool is created once per application and
        /// reused.
        /// </summary>
        public static ComServerManager ServerManager { get; set; }

        /// <summary>
        /// Serializes pool creation so concurrent first requests don't each build a manager.
        /// </summary>
        private static readonly object ServerLoadLock = new object();

        /// <summary>
        /// Main routine that processes a particular request.
        ///
        /// Retrieves a COM server instance from the pool, executes the request on it
        /// and copies the response output back to the request context.
        /// </summary>
        /// <returns>true on success, false if the request failed</returns>
        public override bool ProcessRequest(bool recursive = false)
        {
            // If this is the first time we need to run this request so load the servers
            // right away.
            if ((ServerManager == null || ServerManager.Servers.Count < 1))
            {
                // The unlocked check only avoids taking the lock; LoadServers repeats it inside
                // the lock.
                if (App.Configuration.LogDetail)
                    Handler.LogMessage("ProcessRequest Begin Loading COM Servers");

                if (!LoadServers())
                {
                    Handler.ErrorResponse("Unable to load servers.",
                        "The application COM servers could not be loaded:<p>" +
                        ServerManager.ErrorMessage,"NoLoad",500);
                    // Marks the response as finished so nothing else is written after the error
                    // page.
                    Handler.ResponseEnded = true;
                    return false;
                }

                if (App.Configuration.LogDetail)
                    Handler.LogMessage("ProcessRequest - Loading COM Servers completed");
            }

            // Get a COM server instance - applying load balancing
            ComServerInstance Server = null;

            try
            {
                if (App.Configuration.LogDetail)
                    Handler.LogMessage("Retrieving Server Instance");


                // Call into server to retrieve a COM server
                Server = ServerManager.GetServer(Handler);
                // Wait for 150ms if pool ran out of servers
                if (!recursive && Server == null)
                {
                    if (App.Configuration.LogDetail)
                        Handler.LogMessage("No server instance - retrying after delay.");

                    // A single short wait gives busy instances a chance to free up; the recursive
                    // call passes true so at most one retry happens.
                    Thread.Sleep(150);
                    return this.ProcessRequest(true);
                }

                if (Server == null)
                {
                    Handler.LogMessage("Unable to retrieve COM Instance: " + ServerManager.ErrorMessage);
                    Handler.ErrorResponse("Unable to retrieve a server instance",
                        "We were unable to retrieve a server instance from the server pool." + "<p>"+ ServerManager.ErrorMessage, "NoLoad",500);
                    return false;
                }

                if (App.Configuration.LogDetail)
                    Handler.LogMessage("Server COM Instance retrieved: #" + Server.ServerId);
               
                // On failure the handler is left to report the error; EndRequest still runs in
                // finally.
                if (!Server.Execute())
                    return false;


                // get the response output and headers that have been written by the server
                // we need to copy back to the Request for proper binary/text processing
                this.Handler.RequestContext.ResponseOutput = Server.ResponseOutput;
                // Output is copied before finally calls EndRequest, which releases the instance to
                // other requests.
                this.Handler.RequestContext.ErrorMessage = Server.ErrorMessage;                
            }
            catch (Exception ex)
            {
                Handler.ErrorResponse(
                    "Server Execution Error",
                    "The current request failed with an unhandled failure in the server application." + "<p>" +
                    ex.Message, "OleError", 500);
                Handler.LogMessage("Server Execution Error\r\n" +
                                   ex.GetBaseException().Message + "\r\n---\r\n" +
                                   ex.StackTrace);

                return false;
            }
            finally
            {
                // always release the COM server
                if (Server != null) Server.EndRequest();
            }
     
            return true;
        }


        /// <summary>
        /// With initializeOnly true an empty manager is created without starting any servers, and
        /// true is returned.
        /// </summary>
        public bool LoadServers(bool initializeOnly = false)
        {
            // explicit critical section
            lock (ServerLoadLock)
            {

                // Rechecked inside the lock so a thread that waited does not replace a pool
                // another thread just loaded.
                if ((ServerManager == null || ServerManager.Servers.Count < 1))
                {
                    ServerManager = new ComServerManager();

                    if (!initializeOnly && !ServerManager.LoadServers())
                    {
                        // Emptying the list makes the next request see no servers and try loading
                        // again.
                        ServerManager.Servers.Clear();
                        ErrorMessage = "Unable to load servers: " + ServerManager.ErrorMessage;
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
