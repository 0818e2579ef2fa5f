/*
 * Runs the request tests against COM servers. A class fixture toggles the site from File to Com
 * mode once for all tests in the class and disposes its WebConfigScope afterwards. Most tests call
 * ReleaseComServers first so that hit counts start from a fresh pool. They then read each page's
 * "Hits:" line and the status JSON's server list to see which instance took each request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace Westwind.WebConnection.Tests
{
    /// <summary>
    /// Switches the site to COM mode on the status page and back after the tests.
    /// </summary>
    public class ComModeFixture : IDisposable
    {
        /// <summary>
        /// Created as a field initializer, so the scope exists before the constructor toggles the
        /// mode and changes web.config.
        /// </summary>
        private readonly WebConfigScope Config = new WebConfigScope();

        /// <summary>
        /// xUnit builds this once before the first test in ComModeTests and disposes it after the
        /// last one.
        /// </summary>
        public ComModeFixture()
        {
            Site.Restart(() => Site.Get("ToggleMessagingMode.wc", "admin"));
        }

        public void Dispose() => Config.Dispose();
    }

    public class ComModeTests : IClassFixture<ComModeFixture>
    {
        /// <summary>
        /// Reads the counter that the page writes as "Hits: n". A page without that line gives an
        /// empty group, and int.Parse then throws and fails the test.
        /// </summary>
        private static int HitsOf(string page) => int.Parse(Regex.Match(page, @"Hits: (\d+)").Groups[1].Value);

        private static List<Dictionary<string, object>> ServerList() =>
            ((ArrayList) Site.StatusJson()["ServerList"]).Cast<Dictionary<string, object>>().ToList();

        /// <summary>
        /// Sends count requests one after another and returns each page's hit count in order, so
        /// the list shows how the pool spread them.
        /// </summary>
        private static List<int> Hits(int count) =>
            Enumerable.Range(0, count).Select(i => HitsOf(Site.Get("com.wc?i=" + i))).ToList();

        [Fact]
        public void RequestsAreAnsweredByTheComServers()
        {
            Site.Get("ReleaseComServers.wc", "admin");
            // Requests in a row under load-based loading all go to the first free instance, so its
            // counter climbs 1, 2, 3. The status JSON still lists both servers, with 3 hits in
            // total.
            Assert.Equal(new List<int> { 1, 2, 3 }, Hits(3));

            var servers = ServerList();
            Assert.Equal(2, servers.Count);
            Assert.Equal(3, servers.Sum(s => (int) s["TotalHits"]));
            Assert.All(servers, s => Assert.True((int) s["ProcessId"] > 0));
            Assert.Contains("2. &nbsp;MyApp.MyAppServer", Site.Get("ShowServerList.wc", "admin"));
        }

        [Fact]
        public void RoundRobinTakesTheNextInstanceAndLoadBasedTheFirstFree()
        {
            Site.Get("ReleaseComServers.wc", "admin");
            Assert.Equal(new List<int> { 1, 2, 3, 4 }, Hits(4));

            Site.Restart(() => Site.Get("ToggleComServerLoadingMode.wc", "admin"));
            Assert.Contains("RoundRobin", Site.Get("Administration.wc", "admin"));
            Site.Get("ReleaseComServers.wc", "admin");
            Assert.Contains("value=\"RoundRobin\"", System.IO.File.ReadAllText(Site.WebConfig));
            // Round robin alternates between the two fresh instances, so each counter rises every
            // second request: 1, 1, 2, 2.
            Assert.Equal(new List<int> { 1, 1, 2, 2 }, Hits(4));

            // Toggled back so that later tests see LoadBased again.
            Site.Restart(() => Site.Get("ToggleComServerLoadingMode.wc", "admin"));
            Assert.Contains("LoadBased", Site.Get("Administration.wc", "admin"));
        }

        [Fact]
        public void PoolIsReleasedAndLoadedFromTheAdminPages()
        {
            // ReleaseComServers empties the pool, LoadOneComServer adds one instance, and
            // LoadComServers fills the pool up to the server count, which is 3 after the restart
            // below.
            Site.Get("ReleaseComServers.wc", "admin");
            Assert.Empty(ServerList());
            Site.Get("LoadOneComServer.wc", "admin");
            Assert.Single(ServerList());
            Site.Get("LoadComServers.wc", "admin");
            Assert.Equal(2, ServerList().Count);

            try
            {
                Site.Restart(() => Site.Get("SetInstanceCount.wc?instances=3", "admin"));
                Site.Get("LoadComServers.wc", "admin");
                Assert.Equal(3, ServerList().Count);
            }
            finally
            {
                // Set back to 2 in finally because the other tests expect two servers.
                Site.Restart(() => Site.Get("SetInstanceCount.wc?instances=2", "admin"));
            }
        }

        [Fact]
        public void ShutdownInstanceUnloadsItAndRequestsGoOn()
        {
            Site.Get("LoadComServers.wc", "admin");
            // The first listed server's process id picks the instance to shut down. Afterwards one
            // server remains, and requests in a row still get answers.
            int pid = (int) ServerList()[0]["ProcessId"];

            Assert.Contains("Server unloaded.", Site.Get("ShutdownInstance.wc?pid=" + pid, "admin"));
            Assert.Single(ServerList());
            Assert.Equal(new List<int> { 1, 2, 3 }, Hits(3));
        }

        [Fact]
        public void SingleInstancingUsesAFreshServerForEachRequest()
        {
            Site.Get("LoadComServers.wc", "admin");
            // Instancing=single in the query runs each request on a new server, so the count is 1
            // every time and the pooled servers gain no hits.
            Assert.Equal(1, HitsOf(Site.Get("com.wc?Instancing=single")));
            Assert.Equal(1, HitsOf(Site.Get("com.wc?Instancing=single")));
            Assert.Equal(0, ServerList().Sum(s => (int) s["TotalHits"]));

            using (var config = new WebConfigScope())
            {
                // Setting the mechanism to SingleModeCom in web.config also gives every request a
                // new server, with no query flag needed.
                config.Edit("value=\"Com\"", "value=\"SingleModeCom\"");
                Assert.Equal(new List<int> { 1, 1 }, Hits(2));
            }
        }

        [Fact]
        public void AnUnknownProgIdAnswersUnableToLoadServers()
        {
            using (var config = new WebConfigScope())
            {
                // The ProgId is changed to one that doesn't exist, so loading fails with a 500
                // page that names the missing ProgId.
                config.Edit("value=\"MyApp.MyAppServer\"", "value=\"MyApp.NoSuchServer\"");
                var response = Site.Send("com.wc");
                string page = response.Content.ReadAsStringAsync().Result;
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Contains("Unable to load servers", page);
                Assert.Contains("MyApp.NoSuchServer", page);
            }
        }
    }
}
