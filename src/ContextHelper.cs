using System.IO;
using System.Text;
using System.Web;

namespace Westwind.WebConnection
{
    /// <summary>
    /// Holds the data of one request as the server application gets it, and the
    /// HTTP response that the request processors get back for it.
    /// </summary>
    public class ContextHelper
    {
        private readonly WebConnectionHandler Handler;

        /// <summary>
        /// Server variables as URL encoded NAME=value pairs joined by &amp; (REQUESTID last),
        /// a blank line, then the request body. Set by PreProcess().
        /// </summary>
        public string RequestData { get; set; }

        /// <summary>
        /// The raw HTTP response (status line, headers, body) returned by the server.
        /// </summary>
        public MemoryStream ResponseOutput { get; set; }

        public string ErrorMessage { get; set; } = string.Empty;

        public ContextHelper(WebConnectionHandler handler)
        {
            Handler = handler;
        }

        /// <summary>
        /// Builds RequestData from the current request.
        /// </summary>
        public void PreProcess()
        {
            HttpRequest request = Handler.Request;
            var sb = new StringBuilder();
            foreach (string key in request.ServerVariables.AllKeys)
                sb.Append(key + "=" + HttpUtility.UrlEncode(request.ServerVariables[key]) + "&");
            sb.Append("REQUESTID=" + HttpUtility.UrlEncode(Handler.RequestId) + "\r\n\r\n");

            Stream input = request.InputStream;
            if (input.CanSeek)
                input.Position = 0;
            using (var reader = new StreamReader(input, Encoding.Default))
                sb.Append(reader.ReadToEnd());

            RequestData = sb.ToString();
        }
    }
}
