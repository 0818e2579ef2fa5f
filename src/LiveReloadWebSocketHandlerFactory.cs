using System.Web;
using Microsoft.Web.WebSockets;

namespace Westwind.WebConnection
{
    /// <summary>
    /// The main factory that handles serving up the requests for the
    /// live reload listener.
    /// </summary>
    public static class LiveReloadWebSocketHandlerFactory
    {
        public static void CreateSocket(HttpContext context)
        {
            var handler = new LiveReloadWebSocketHandler();
            // The handler is added to the shared list before the request is accepted, so it is
            // already listed once the connection opens.
            LiveReloadWebSocketHandler.ActiveSockets.Add(handler.Id, handler);
            context.AcceptWebSocketRequest(handler);
        }
    }
}
