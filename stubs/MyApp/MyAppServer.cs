// Stand-in for the back-end server application that the module drives (in production a
// compiled COM/EXE server). Answers each request with a page computed from its request data.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;

namespace MyApp
{
    [ComVisible(true)]
    [ProgId("MyApp.MyAppServer")]
    public class MyAppServer
    {
        private int hits;

        public int GetProcessID(int instance)
        {
            return Process.GetCurrentProcess().Id;
        }

        /// <summary>
        /// Takes the request data (URL encoded server variables, a blank line, the body)
        /// and returns the whole HTTP response.
        /// </summary>
        public string ProcessHit(string requestData)
        {
            hits++;
            int split = requestData.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string body = split < 0 ? "" : requestData.Substring(split + 4);
            var vars = ParsePairs(split < 0 ? requestData : requestData.Substring(0, split));
            var query = ParsePairs(Get(vars, "QUERY_STRING"));

            string output;
            string file = Get(query, "transmitfile");
            if (file != "")
                output = "WC_TRANSMITFILE: " + file;
            else
                output = "<html><body><h1>MyApp Server</h1>" +
                         "<p>Method: " + WebUtility.HtmlEncode(Get(vars, "REQUEST_METHOD")) + "</p>" +
                         "<p>Script: " + WebUtility.HtmlEncode(Get(vars, "SCRIPT_NAME")) + "</p>" +
                         "<p>Query: " + WebUtility.HtmlEncode(Get(vars, "QUERY_STRING")) + "</p>" +
                         "<p>Posted: " + WebUtility.HtmlEncode(body) + "</p>" +
                         "<p>Process: " + Process.GetCurrentProcess().Id + "</p>" +
                         "<p>Hits: " + hits + "</p></body></html>";

            return "HTTP/1.1 200 OK\r\n" +
                   "Content-Type: text/html\r\n" +
                   "RequestId: " + Get(vars, "REQUESTID") + "\r\n" +
                   "\r\n" + output;
        }

        private static Dictionary<string, string> ParsePairs(string text)
        {
            var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in text.Split('&'))
            {
                int at = pair.IndexOf('=');
                if (at > 0)
                    pairs[WebUtility.UrlDecode(pair.Substring(0, at))] = WebUtility.UrlDecode(pair.Substring(at + 1));
            }
            return pairs;
        }

        private static string Get(Dictionary<string, string> pairs, string key)
        {
            return pairs.TryGetValue(key, out string value) ? value : "";
        }
    }
}
