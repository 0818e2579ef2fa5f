// Stand-in for the Microsoft.WebSockets package (not served by NuGet here): only the members
// that the module calls, running over System.Web's own WebSocket support.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Microsoft.Web.WebSockets
{
    /// <summary>
    /// One WebSocket connection: a receive loop that raises OnOpen, OnMessage for each
    /// text message, OnError on a failure and OnClose at the end.
    /// </summary>
    public abstract class WebSocketHandler
    {
        public WebSocket WebSocket { get; private set; }

        public virtual void OnOpen() { }

        public virtual void OnMessage(string message) { }

        public virtual void OnClose() { }

        public virtual void OnError() { }

        /// <summary>
        /// Sends a text message to the client; ignored until the connection is open.
        /// </summary>
        public void Send(string message)
        {
            var socket = WebSocket;
            if (socket == null || socket.State != WebSocketState.Open)
                return;

            var data = new ArraySegment<byte>(Encoding.UTF8.GetBytes(message));
            lock (this)
                socket.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        public async Task ProcessWebSocketRequestAsync(WebSocket socket)
        {
            WebSocket = socket;
            var buffer = new byte[4096];
            var message = new MemoryStream();
            try
            {
                OnOpen();
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                        break;
                    }

                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;

                    if (result.MessageType == WebSocketMessageType.Text)
                        OnMessage(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                }
            }
            catch
            {
                OnError();
            }

            OnClose();
        }
    }

    public static class HttpContextExtension
    {
        public static void AcceptWebSocketRequest(this HttpContext context, WebSocketHandler handler)
        {
            context.AcceptWebSocketRequest(socketContext => handler.ProcessWebSocketRequestAsync(socketContext.WebSocket));
        }
    }
}
