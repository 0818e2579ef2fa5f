/*
 * Checks the module itself: the anonymous test page, Basic authentication on the admin page, the
 * error page and its log entry, reading an edited configuration value, and replacing built-in
 * messages through the webConnectionErrorPages section. Each web.config change is made with
 * WebConfigScope.Edit, which swaps one piece of text for another.
 */
using System;
using System.Linq;
using System.Net;
using Xunit;

namespace Westwind.WebConnection.Tests
{
    public class ModuleTests
    {
        [Fact]
        public void ModuleTestAnswersAnonymously()
        {
            var response = Site.Send("ModuleTest.wc");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("Handler is working", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void AdministrationNeedsTheAdminAccount()
        {
            // Both no user and the guest account get a 401 with a Basic challenge; only admin sees
            // the page.
            foreach (var user in new[] { null, "guest" })
            {
                var response = Site.Send("Administration.wc", user);
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
                Assert.Contains("Unauthorized Operation", response.Content.ReadAsStringAsync().Result);
                Assert.Equal("Basic", response.Headers.WwwAuthenticate.Single().Scheme);
            }

            string status = Site.Get("Administration.wc", "admin");
            Assert.Contains("Handler Status Page", status);
            Assert.Contains("File Mode", status);
            // The status page reflects the test site's settings: File mode, 2 servers, a 10 second
            // timeout and the server exe under deploy/MyApp.
            Assert.Contains("value='2'", status);
            Assert.Contains("10 seconds", status);
            Assert.Contains("deploy/MyApp", status);
        }

        [Fact]
        public void ModuleErrorIsShownAndLogged()
        {
            string id = Guid.NewGuid().ToString("N");
            var response = Site.Send("ModuleError.wc?id=" + id);
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("An Error occurred", response.Content.ReadAsStringAsync().Result);

            string log = Site.Get("ShowErrorLog.wc", "admin");
            Assert.Contains("Unhandled Exception (Mainline)", log);
            // The log holds the lower-cased path together with the GUID, which marks this run's
            // entry.
            Assert.Contains("/moduleerror.wc?id=" + id, log);
        }

        [Fact]
        public void ReadConfigurationShowsAnEditedValue()
        {
            using (var config = new WebConfigScope())
            {
                // The timeout is 10 in web.config, and ReadConfiguration picks up the edited 17
                // without a Restart call.
                config.Edit("key=\"Timeout\" value=\"10\"", "key=\"Timeout\" value=\"17\"");
                Assert.Contains("17 seconds", Site.Get("ReadConfiguration.wc", "admin"));
            }
        }

        [Fact]
        public void ErrorPagesSectionReplacesThePageMessage()
        {
            using (var config = new WebConfigScope())
            {
                // Two entries are added at the start of the section. Maintenance replaces the hold
                // page's message, and the key spelled TranmitFileFailure is the one that changes
                // the 404 message checked below.
                config.Edit("<webConnectionErrorPages>", "<webConnectionErrorPages><add key=\"Maintenance\" value=\"Back at noon.\" />" +
                    "<add key=\"TranmitFileFailure\" value=\"That download is gone.\" />");
                try
                {
                    Assert.Contains("Servers on Hold", Site.Get("HoldRequests.wc?state=on", "admin"));
                    string page = Site.Get("page.wc");
                    Assert.Contains("Please wait...", page);
                    Assert.Contains("Back at noon.", page);
                    // The built-in maintenance text must be gone, not merely joined by the new
                    // one.
                    Assert.DoesNotContain("running maintenance requests", page);
                }
                finally
                {
                    // The hold is turned off in finally so other tests aren't left with the wait
                    // page.
                    Site.Get("HoldRequests.wc?state=off", "admin");
                }

                var response = Site.Send("page.wc?transmitfile=/no/such/file");
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                string notFound = response.Content.ReadAsStringAsync().Result;
                Assert.Contains("File Not Found", notFound);
                Assert.Contains("That download is gone.", notFound);
            }
        }
    }
}
