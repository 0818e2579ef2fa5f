using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Westwind.WebConnection.Tests
{
    /// <summary>
    /// The running site (./run.sh test starts it) and its files.
    /// </summary>
    public static class Site
    {
        public const string Url = "http://127.0.0.1:8080/";

        public static readonly string Root = FindRoot();

        public static string WebConfig => Path.Combine(Root, "web", "web.config");

        private static readonly HttpClient Client =
            new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(60) };

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "web", "web.config")))
                dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>
        /// Sends a request, as an account (password: name + "-pass") or anonymously.
        /// </summary>
        public static HttpResponseMessage Send(string path, string user = null, HttpContent content = null)
        {
            var request = new HttpRequestMessage(content == null ? HttpMethod.Get : HttpMethod.Post, Url + path) { Content = content };
            if (user != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + user + "-pass")));
            return Client.SendAsync(request).Result;
        }

        public static string Get(string path, string user = null)
        {
            return Send(path, user).Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Repeats a request until its answer passes the check: the app restarts after a
        /// change of web.config, and requests during the restart may fail.
        /// </summary>
        public static string WaitFor(string path, string user, Func<string, bool> done)
        {
            string body = null;
            for (int i = 0; i < 120; i++)
            {
                try
                {
                    body = Get(path, user);
                    if (done(body))
                        return body;
                }
                catch (Exception ex)
                {
                    body = ex.Message;
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException(path + " never answered as expected. Last answer: " + body);
        }

        /// <summary>
        /// Makes a change that writes web.config and waits for the app restart it causes,
        /// told by the hold (kept in memory) being gone.
        /// </summary>
        public static void Restart(Action change)
        {
            Get("HoldRequests.wc?state=on", "admin");
            change();
            WaitFor("restart.wc", null, body => !body.Contains("Please wait..."));
        }

        /// <summary>
        /// Swaps a new web.config in whole, so the restart never reads it half written.
        /// </summary>
        public static void WriteWebConfig(string text)
        {
            File.WriteAllText(WebConfig + ".new", text);
            File.Replace(WebConfig + ".new", WebConfig, null);
        }

        /// <summary>
        /// ShowStatusJson.wc's answer, or the one given, parsed.
        /// </summary>
        public static Dictionary<string, object> StatusJson(string body = null)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body ?? Get("ShowStatusJson.wc", "admin"));
        }

        public static string ConfigurationJson(string body = null)
        {
            return new JavaScriptSerializer().Serialize(StatusJson(body)["Configuration"]);
        }
    }

    /// <summary>
    /// Puts web.config back as it was when disposed and waits until the site runs with it.
    /// </summary>
    public class WebConfigScope : IDisposable
    {
        private readonly string Text = File.ReadAllText(Site.WebConfig);
        private readonly string Configuration = Site.ConfigurationJson();

        public void Edit(string oldText, string newText)
        {
            string text = File.ReadAllText(Site.WebConfig);
            Assert.Contains(oldText, text);
            Apply(text.Replace(oldText, newText));
        }

        private static void Apply(string text) => Site.Restart(() => Site.WriteWebConfig(text));

        public void Dispose()
        {
            Apply(Text);
            Site.WaitFor("ShowStatusJson.wc", "admin", body => Site.ConfigurationJson(body) == Configuration);
        }
    }
}
