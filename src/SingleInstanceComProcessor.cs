/*
 * Handles a request by creating a new COM server from the configured ProgId, running the request
 * on it, and then ending the request and unloading the server, so no server state outlives one
 * hit. A load failure becomes a 500 page coded NoLoad, and an Execute failure returns false
 * without copying any output.
 */
using System;

namespace Westwind.WebConnection
{
    /// <summary>
    /// Runs a request on a COM server that is created for it alone and released after it.
    /// </summary>
    public class SingleInstanceComProcessor : BaseProcessor
    {
        public SingleInstanceComProcessor(WebConnectionHandler handler) : base(handler)
        {
        }

        public override bool ProcessRequest(bool recursive = false)
        {
            var server = new ComServerInstance
            {
                ServerProgId = App.Configuration.ComServerProgId,
                ServerId = 1,
                Started = DateTime.Now
            };

            // Run is called before the try, so a server that never loaded is neither ended nor
            // unloaded. Its own error message is appended to the page.
            if (!server.Run())
            {
                Handler.ErrorResponse("Unable to load servers.",
                    "The application COM server could not be loaded:<p>" + server.ErrorMessage, "NoLoad", 500);
                return false;
            }

            try
            {
                server.BeginRequest(Handler);
                if (!server.Execute())
                    return false;

                Handler.RequestContext.ResponseOutput = server.ResponseOutput;
                Handler.RequestContext.ErrorMessage = server.ErrorMessage;
            }
            finally
            {
                // EndRequest always runs before UnloadServer, and both run on success, on an
                // Execute failure that returns false, and on an exception.
                server.EndRequest();
                server.UnloadServer();
            }

            return true;
        }
    }
}
