/*
 * Runs requests against the site in File mode with its two servers. A GET and a form POST reach
 * the server with their data, and requests sent in a row and in parallel are answered by both
 * server processes. The transmitfile option sends a file or a 404, and releasing the servers makes
 * requests time out until they are loaded again. The process id read from each page tells which
 * instance answered.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Westwind.WebConnection.Tests
{
    public class FileModeTests
    {
        /// <summary>
        /// Returns the digits after "Process: ", or an empty string when the page lacks them.
        /// </summary>
        private static string ProcessOf(string page) => Regex.Match(page, @"Process: (\d+)").Groups[1].Value;

        [Fact]
        public void GetAndPostReachTheServer()
        {
            var response = Site.Send("page.wc?a=1&b=two");
            string page = response.Content.ReadAsStringAsync().Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
            Assert.Contains("Method: GET", page);
            Assert.Contains("Script: /page.wc", page);
            // The page HTML-encodes the query, so & shows as &amp;.
            Assert.Contains("Query: a=1&amp;b=two", page);

            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "name", "Joe Doe" } });
            page = Site.Send("form.wc", null, form).Content.ReadAsStringAsync().Result;
            Assert.Contains("Method: POST", page);
            // The form encoder writes the space as +, and the page shows the body undecoded.
            Assert.Contains("Posted: name=Joe+Doe", page);
        }

        [Fact]
        public void RequestsInARowAndAtOnceAreAnsweredByBothServers()
        {
            // Twelve pages are collected, four in a row and eight at once. Every one must come
            // from the server, and between them exactly two process ids must appear.
            var pages = Enumerable.Range(0, 4).Select(i => Site.Get("row.wc?i=" + i)).ToList();
            pages.AddRange(Task.WhenAll(Enumerable.Range(0, 8)
                .Select(i => Task.Run(() => Site.Get("once.wc?i=" + i)))).Result);

            Assert.All(pages, page => Assert.Contains("MyApp Server", page));
            Assert.Equal(2, pages.Select(ProcessOf).Distinct().Count());
        }

        [Fact]
        public void TransmitFileSendsTheFileOrNotFound()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "transmitted content");
            try
            {
                // The path goes URL-encoded into transmitfile, and the response body is the file's
                // content with nothing around it.
                Assert.Equal("transmitted content", Site.Get("file.wc?transmitfile=" + WebUtility.UrlEncode(file)));
            }
            finally
            {
                File.Delete(file);
            }

            // The same path after the delete gives a 404 with the module's not-found page.
            var response = Site.Send("file.wc?transmitfile=" + WebUtility.UrlEncode(file));
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            string notFound = response.Content.ReadAsStringAsync().Result;
            Assert.Contains("File Not Found", notFound);
            Assert.Contains("unable to send the requested file", notFound);
        }

        [Fact]
        public void ServersStartAndStopFromTheAdminPagesAndRequestsTimeOutWithoutThem()
        {
            try
            {
                // All file servers are released first. With none running, a request waits and ends
                // in a 500 "Request timed out" page.
                Assert.Contains("All instances have been unloaded", Site.Get("ReleaseExeServers.wc", "admin"));
                Assert.Contains("No servers loaded", Site.Get("ShowServerList.wc", "admin"));

                var response = Site.Send("waiting.wc");
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Contains("Request timed out", response.Content.ReadAsStringAsync().Result);

                Assert.Contains("Server(s) have been started", Site.Get("LoadOneExe.wc", "admin"));
                // The server list has one digit-only cell per server, so a single match means one
                // loaded server.
                Assert.Single(Regex.Matches(Site.Get("ShowServerList.wc", "admin"), @"<td>\d+</td>"));
            }
            finally
            {
                // LoadExes runs in finally to start the full set of servers again even if an
                // assertion failed.
                Assert.Contains("Server(s) have been started", Site.Get("LoadExes.wc", "admin"));
            }

            var pids = Regex.Matches(Site.Get("ShowServerList.wc", "admin"), @"<td>(\d+)</td>");
            Assert.Equal(2, pids.Count);
            // A request after reloading must be answered by one of the two listed processes.
            Assert.Contains(ProcessOf(Site.Get("again.wc")), pids.Cast<Match>().Select(m => m.Groups[1].Value));
        }
    }
}
