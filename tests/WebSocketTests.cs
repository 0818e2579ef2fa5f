/*
 * Drives the WebSocket handlers in-process through FakeWebSocket. It covers group, user and
 * broadcast delivery, the rejection of a plain request, posting other actions to the site, live
 * reload refreshes from a file watcher, and insertion of the live reload script into a page. Next
 * waits a bounded time for a sent message, so a null result is how a test proves that nothing was
 * sent.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using Xunit;

namespace Westwind.WebConnection.Tests
{
    /// <summary>
    /// WebSockets can't be opened under Mono's System.Web, so the sockets are handed a
    /// FakeWebSocket and run in-process.
    /// </summary>
    public class WebSocketTests
    {
        private static FakeWebSocket Open(Microsoft.Web.WebSockets.WebSocketHandler handler)
        {
            var socket = new FakeWebSocket();
            // The task is not awaited; the handler's receive loop keeps running on the fake socket
            // until Close ends it.
            handler.ProcessWebSocketRequestAsync(socket);
            return socket;
        }

        private static string Next(FakeWebSocket socket, int milliseconds = 2000)
        {
            // Waits up to the given time and returns null when nothing was sent.
            socket.Sent.TryTake(out string message, milliseconds);
            return message;
        }

        [Fact]
        public void MessagesReachTheNamedGroupOrUserOrEveryone()
        {
            var group1 = Open(new WebConnectionWebSocketHandler { GroupId = "g1", UserId = "u1" });
            var group2 = Open(new WebConnectionWebSocketHandler { GroupId = "g2", UserId = "u2" });
            try
            {
                // Recipients of type group or user pick sockets by GroupId or UserId, and a
                // message with no recipients goes to every open socket.
                WebConnectionWebSocketHandler.SendMessage("{\"action\":\"a\",\"message\":\"to g2\",\"recipients\":[{\"type\":\"group\",\"value\":\"g2\"}]}");
                Assert.Contains("to g2", Next(group2));
                WebConnectionWebSocketHandler.SendMessage("{\"action\":\"a\",\"message\":\"to u1\",\"recipients\":[{\"type\":\"user\",\"value\":\"u1\"}]}");
                Assert.Contains("to u1", Next(group1));
                // After the two targeted sends both Sent queues are empty, proving neither message
                // also went to the other socket.
                Assert.Empty(group1.Sent.Concat(group2.Sent));

                WebConnectionWebSocketHandler.SendMessage("{\"action\":\"a\",\"message\":\"to all\"}");
                Assert.Contains("to all", Next(group1));
                Assert.Contains("to all", Next(group2));

                // A broadcast received from a socket is relayed to the recipient g2, which is
                // named by value alone. It is not echoed back to the sender, as the 300 ms wait on
                // group1 shows.
                group1.Receive("{\"action\":\"broadcast\",\"message\":\"from g1\",\"recipients\":[{\"value\":\"g2\"}]}");
                Assert.Contains("from g1", Next(group2));
                Assert.Null(Next(group1, 300));
            }
            finally
            {
                // Close completes each fake's queue so that both receive loops end.
                group1.Close();
                group2.Close();
            }

            // a plain request can't be accepted, and leaves no socket behind
            var plain = new HttpContext(new System.Web.Hosting.SimpleWorkerRequest("ws.wc", "groupid=plain", new StringWriter()));
            // CreateSocket throws for a request that isn't a WebSocket upgrade. ActiveSockets is
            // private and static, so it is read by reflection to show no socket with the plain
            // group id was left in it.
            Assert.ThrowsAny<Exception>(() => WebConnectionWebSocketHandler.CreateSocket(plain));
            var active = (System.Collections.IDictionary) typeof(WebConnectionWebSocketHandler)
                .GetField("ActiveSockets", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Assert.DoesNotContain(active.Values.Cast<WebConnectionWebSocketHandler>(), s => s.GroupId == "plain");
        }

        [Fact]
        public void OtherMessagesArePostedToTheSitesWebSocketPage()
        {
            var handler = new WebConnectionWebSocketHandler { SiteBaseUrl = Site.Url };
            // A chat action is posted to the site at SiteBaseUrl. With the servers running the
            // call returns; with them released it throws WebException.
            handler.OnMessage("{\"action\":\"chat\",\"message\":\"hello\"}");

            Site.Get("ReleaseExeServers.wc", "admin");
            try
            {
                Assert.Throws<WebException>(() => handler.OnMessage("{\"action\":\"chat\",\"message\":\"hello\"}"));
            }
            finally
            {
                // The servers are loaded again in finally.
                Site.Get("LoadExes.wc", "admin");
            }
        }

        [Fact]
        public void AChangedPageRefreshesTheLiveReloadSockets()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            LiveReloadWebSocketHandler.StartFileWatcher(folder);
            var handler = new LiveReloadWebSocketHandler();
            LiveReloadWebSocketHandler.ActiveSockets.Add(handler.Id, handler);
            var socket = Open(handler);
            try
            {
                // Only the .html write must bring "Refresh"; the .txt change must bring nothing
                // within a second.
                File.WriteAllText(Path.Combine(folder, "notes.txt"), "text");
                Assert.Null(Next(socket, 1000));
                File.WriteAllText(Path.Combine(folder, "page.html"), "<html></html>");
                // Ten seconds leave time for the file watcher to report the change.
                Assert.Equal("Refresh", Next(socket, 10000));
            }
            finally
            {
                socket.Close();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void LiveReloadScriptGoesBeforeTheBodyEnd()
        {
            var request = new HttpContext(new System.Web.Hosting.SimpleWorkerRequest("page.wc", "", new StringWriter())).Request;
            // The script is inserted before </body> after a line break, and its host is a ws URL
            // with a port that ends in /livereload.wc.
            string html = WebConnectionHandler.InjectLiveReloadScript("<html><body>x</body></html>", request);
            Assert.StartsWith("<html><body>x\r\n<!-- West Wind Live Reload -->", html);
            Assert.Matches("End Live Reload -->\\s*</body></html>$", html);
            Assert.Matches("var host = 'ws://[^']+:\\d+/livereload.wc'", html);
        }
    }
}
