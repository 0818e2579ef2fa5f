/*
 * Acts as a client's WebSocket so a handler can run without a network. The test queues text with
 * Receive, the handler's ReceiveAsync takes it, and everything the handler sends lands in Sent for
 * the test to take. Close ends the incoming queue, which turns the next receive into a Close
 * message so the handler's receive loop can finish.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Westwind.WebConnection.Tests
{
    /// <summary>
    /// The client end of a socket: Receive hands over the messages that the test queues,
    /// Sent collects what the handler sends.
    /// </summary>
    public class FakeWebSocket : WebSocket
    {
        /// <summary>
        /// ReceiveAsync blocks on this until the test adds a message or calls Close.
        /// </summary>
        private readonly BlockingCollection<string> Incoming = new BlockingCollection<string>();
        /// <summary>
        /// Stays Open until CloseAsync or CloseOutputAsync sets it to Closed; Close and Abort leave
        /// it unchanged.
        /// </summary>
        private WebSocketState SocketState = WebSocketState.Open;

        public readonly BlockingCollection<string> Sent = new BlockingCollection<string>();

        public void Receive(string message) => Incoming.Add(message);

        public void Close() => Incoming.CompleteAdding();

        public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                // TryTake with an infinite timeout returns false only after CompleteAdding has
                // been called and the queue is empty. That case is reported as a zero-byte Close
                // frame.
                if (!Incoming.TryTake(out string message, Timeout.Infinite))
                    return new WebSocketReceiveResult(0, WebSocketMessageType.Close, true);
                byte[] data = Encoding.UTF8.GetBytes(message);
                // The whole message is copied as one frame that ends the message. A message longer
                // than the buffer makes Array.Copy throw inside the task.
                Array.Copy(data, 0, buffer.Array, buffer.Offset, data.Length);
                return new WebSocketReceiveResult(data.Length, WebSocketMessageType.Text, true);
            });
        }

        public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
        {
            // Each SendAsync call is stored as its own string, so a message sent in several parts
            // shows up as several entries.
            Sent.Add(Encoding.UTF8.GetString(buffer.Array, buffer.Offset, buffer.Count));
            return Task.FromResult(0);
        }

        public override Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken)
        {
            SocketState = WebSocketState.Closed;
            return Task.FromResult(0);
        }

        public override Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken) =>
            CloseAsync(closeStatus, statusDescription, cancellationToken);

        public override WebSocketCloseStatus? CloseStatus => null;
        public override string CloseStatusDescription => null;
        public override WebSocketState State => SocketState;
        public override string SubProtocol => null;
        public override void Abort() => Close();
        /// <summary>
        /// Dispose does nothing, so Incoming and Sent stay usable after the handler disposes the
        /// socket.
        /// </summary>
        public override void Dispose() { }
    }
}
