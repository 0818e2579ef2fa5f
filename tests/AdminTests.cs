/*
 * Exercises the admin pages of the shared test site: the status JSON and server list, holding
 * requests, switching messaging mode, instance count and log detail, the error log, uploading and
 * swapping the server exe, uploading a zip, and toggling live reload. Settings are changed inside
 * a WebConfigScope, with Site.Restart wrapped around the admin call that changes them. Anything
 * the site and its server processes keep between tests is put back in finally blocks: the hold is
 * lifted, the servers are reloaded and files are restored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using Xunit;

namespace Westwind.WebConnection.Tests
{
    public class AdminTests
    {
        /// <summary>
        /// Takes its arguments in threes: the form field name, the path of the file to read, and
        /// the file name to send, so Upload("file", exe, "MyApp.exe") makes one part. A count that
        /// is not a multiple of three throws IndexOutOfRangeException on the last, incomplete
        /// group.
        /// </summary>
        private static MultipartFormDataContent Upload(params string[] fieldFileAndName)
        {
            var form = new MultipartFormDataContent();
            for (int i = 0; i < fieldFileAndName.Length; i += 3)
                form.Add(new ByteArrayContent(File.ReadAllBytes(fieldFileAndName[i + 1])), fieldFileAndName[i], fieldFileAndName[i + 2]);
            return form;
        }

        [Fact]
        public void StatusJsonAndServerListShowTheFileServers()
        {
            // The two servers expected here match a site that starts in File mode with a server
            // count of 2, which the status page checked in ModuleTests also shows as value='2'.
            var status = Site.StatusJson();
            Assert.True(status.ContainsKey("Timestamp"));
            Assert.Contains("\"MessagingMechanism\":\"File\"", Site.ConfigurationJson());
            // ServerList comes back as an ArrayList, hence the cast before counting.
            Assert.Equal(2, ((System.Collections.ArrayList) status["ServerList"]).Count);

            string list = Site.Get("ShowServerList.wc", "admin");
            Assert.Contains("File Server", list);
            Assert.Contains("FILE mode", list);
        }

        [Fact]
        public void HoldRequestsHoldsAllButTheAdmin()
        {
            // Hold is turned on first. Anonymous and guest requests then get the wait page, while
            // the admin's request still reaches the server.
            try
            {
                Assert.Contains("Servers on Hold", Site.Get("HoldRequests.wc?state=on", "admin"));
                Assert.Contains("Please wait...", Site.Get("held.wc"));
                Assert.Contains("Please wait...", Site.Get("held.wc", "guest"));
                Assert.Contains("MyApp Server", Site.Get("held.wc", "admin"));
            }
            finally
            {
                // HoldRequests.wc with no state answers "Servers running", lifting the hold. It
                // runs in finally so that a failed assertion doesn't leave every later test facing
                // the wait page.
                Assert.Contains("Servers running", Site.Get("HoldRequests.wc", "admin"));
            }
            // Checked after the finally to prove that an anonymous request gets through again once
            // the hold is lifted.
            Assert.Contains("MyApp Server", Site.Get("held.wc"));
        }

        [Fact]
        public void MessagingModeSwitchesAndPersists()
        {
            using (new WebConfigScope())
            {
                // The site starts in File mode, so one toggle switches it to Com. The new mode is
                // then read back both from the status page and from the web.config text that was
                // written.
                Site.Restart(() => Site.Get("ToggleMessagingMode.wc", "admin"));
                Assert.Contains("COM Mode</b>", Site.Get("Administration.wc", "admin"));
                Assert.Contains("value=\"Com\"", File.ReadAllText(Site.WebConfig));

                // SetFileMode and SetComMode set a mode outright rather than toggling it, and no
                // Restart is wrapped around them; ConfigurationJson confirms each change.
                Assert.Contains("File Mode</b>", Site.Get("SetFileMode.wc", "admin"));
                Assert.Contains("\"MessagingMechanism\":\"File\"", Site.ConfigurationJson());

                Assert.Contains("COM Mode</b>", Site.Get("SetComMode.wc", "admin"));
                Assert.Contains("\"MessagingMechanism\":\"Com\"", Site.ConfigurationJson());
            }
        }

        [Fact]
        public void SetInstanceCountStoresANumberOnly()
        {
            using (new WebConfigScope())
            {
                Site.Restart(() => Site.Get("SetInstanceCount.wc?instances=3", "admin"));
                Assert.Contains("value='3'", Site.Get("Administration.wc", "admin"));
                Assert.Contains("key=\"ServerCount\" value=\"3\"", File.ReadAllText(Site.WebConfig));

                // "many" is not a number, so the page still shows 3 and web.config still holds 3
                // from the previous call.
                Assert.Contains("value='3'", Site.Get("SetInstanceCount.wc?instances=many", "admin"));
                Assert.Contains("key=\"ServerCount\" value=\"3\"", File.ReadAllText(Site.WebConfig));
            }
            // the restart started a third server, which the automatic start never stops
            Site.Get("LoadExes.wc", "admin");
        }

        [Fact]
        public void LogDetailSwitchesAndLogsRequests()
        {
            using (new WebConfigScope())
            {
                // LogDetail starts off, so one toggle turns detailed logging on.
                Site.Restart(() => Site.Get("ToggleLogDetail.wc", "admin"));
                Assert.Contains("Detailed", Site.Get("Administration.wc", "admin"));
                Assert.Contains("key=\"LogDetail\" value=\"True\"", File.ReadAllText(Site.WebConfig));

                // A fresh GUID in the query makes the "Starting Request" line that is searched for
                // unique to this run.
                string id = Guid.NewGuid().ToString("N");
                Site.Get("logged.wc?id=" + id);
                Assert.Contains("Starting Request - /logged.wc?id=" + id, Site.Get("ShowErrorLog.wc", "admin"));
            }
        }

        [Fact]
        public void ErrorLogIsShownAndCleared()
        {
            // ModuleError.wc produces a logged error. The log is served as text/plain and holds
            // the request path in lower case.
            Site.Get("ModuleError.wc");
            var response = Site.Send("ShowErrorLog.wc", "admin");
            Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
            Assert.Contains("moduleerror.wc", response.Content.ReadAsStringAsync().Result);

            // After ClearErrorLog the log page is an empty string rather than a message.
            Assert.Contains("Log File cleared.", Site.Get("ClearErrorLog.wc", "admin"));
            Assert.Equal("", Site.Get("ShowErrorLog.wc", "admin"));
        }

        [Fact]
        public void UploadedExeReplacesTheServerExe()
        {
            // deploy holds the server exe as MyApp, with no extension, next to MyApp.dll. The test
            // uploads them under the names MyApp.exe and MyApp.dll.
            string deploy = Path.Combine(Site.Root, "deploy");
            string exe = Path.Combine(deploy, "MyApp"), dll = Path.Combine(deploy, "MyApp.dll");

            string page = Site.Send("UploadExe.wc", "admin", Upload("file", exe, "MyApp.exe", "file", dll, "MyApp.dll"))
                .Content.ReadAsStringAsync().Result;
            Assert.Contains("File has been uploaded", page);
            // The upload is kept as MyApp_Update, and its size is printed with the n0 format
            // (group separators, no decimals). The expected text is therefore built from the real
            // file length.
            Assert.Contains("MyApp_Update (" + new FileInfo(exe).Length.ToString("n0") + " bytes)", page);
            Assert.True(File.Exists(Path.Combine(deploy, "MyApp_Update.dll")));

            // A dll sent on its own, with no exe, is refused with "Can't find Exe file".
            page = Site.Send("UploadExe.wc", "admin", Upload("file", dll, "MyApp.dll")).Content.ReadAsStringAsync().Result;
            Assert.Contains("Can't find Exe file", page);

            try
            {
                // The chmod sits in finally so the exe is made runnable again even when this
                // assertion fails.
                Assert.Contains("Exe File Updated", Site.Get("UpdateExe.wc", "admin"));
            }
            finally
            {
                // the copy has no execute bit on Linux, so the restart after the update fails
                // and the next request starts the servers once it is back
                Process.Start("chmod", "+x " + exe).WaitForExit();
            }
            // A request after the update proves that a server answers again.
            Assert.Contains("MyApp Server", Site.Get("updated.wc"));
        }

        [Fact]
        public void UploadZipSavesTheZipInTheTempFolder()
        {
            // The upload lands in deploy/temp under the name it was sent with. MyApp.dll supplies
            // the bytes, and the exact byte comparison proves nothing was altered on the way.
            string zip = Path.Combine(Site.Root, "deploy", "temp", "upload-test.zip");
            string source = Path.Combine(Site.Root, "deploy", "MyApp.dll");
            try
            {
                string page = Site.Send("UploadZip.wc", "admin", Upload("FileZip", source, "upload-test.zip"))
                    .Content.ReadAsStringAsync().Result;
                Assert.Contains("File has been uploaded", page);
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(zip));
            }
            finally
            {
                // Deleted in finally so a later run isn't fooled by a leftover file.
                File.Delete(zip);
            }

            // The same file sent under the field Other instead of FileZip gives "Missing File".
            string missing = Site.Send("UploadZip.wc", "admin", Upload("Other", source, "other.zip")).Content.ReadAsStringAsync().Result;
            Assert.Contains("Missing File", missing);
        }

        [Fact]
        public void ToggleLiveReloadSwitchesConfigAndServerIni()
        {
            // The ini text is read before the toggle and written back in finally, so the file ends
            // as it began even when an assertion fails.
            string ini = Path.Combine(Site.Root, "deploy", "MyApp.ini");
            string iniText = File.ReadAllText(ini);
            using (new WebConfigScope())
            {
                try
                {
                    // Live reload starts off, so a single toggle turns it on in both web.config
                    // and the server's ini file.
                    Assert.Contains("Live Reload turned on", Site.Get("ToggleLiveReload.wc", "admin"));
                    Assert.Contains("LiveReloadEnabled=On", File.ReadAllText(ini));
                    Assert.Contains("key=\"LiveReloadEnabled\" value=\"True\"", File.ReadAllText(Site.WebConfig));
                }
                finally
                {
                    File.WriteAllText(ini, iniText);
                }
            }
        }

        [Fact]
        public void DevPagesAnswerNoContentAndEditConfigAMessage()
        {
            // All three dev pages answer 204 No Content to an anonymous request.
            foreach (string page in new[] { "Dev.wc", "LiveReload.wc", "LiveReloadScript.wc" })
                Assert.Equal(HttpStatusCode.NoContent, Site.Send(page).StatusCode);

            string edit = Site.Get("EditConfig.wc", "admin");
            // Either message passes. When neither appears, the page text is used as the
            // assertion's failure message.
            Assert.True(edit.Contains("Editor has been opened.") || edit.Contains("Configuration Editing only works"), edit);
        }
    }
}
