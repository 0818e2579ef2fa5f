using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Westwind.WebConnection
{
    /// <summary>
    /// Passes a request to the file based servers: writes the request data to
    /// TempPath\&lt;TempFilePrefix&gt;&lt;guid&gt;.tmp (written as .int and renamed, so a
    /// server never reads a half written file), then waits up to Timeout seconds for the
    /// server's .ret marker and reads its response from the .out file.
    /// </summary>
    public class FileProcessor : BaseProcessor
    {
        public FileProcessor(WebConnectionHandler handler) : base(handler)
        {
        }

        public override bool ProcessRequest(bool recursive = false)
        {
            string stem = App.Configuration.TempPathAdjusted + App.Configuration.TempFilePrefix +
                          Guid.NewGuid().ToString("N");

            File.WriteAllText(stem + ".int", Handler.RequestContext.RequestData, Encoding.Default);
            File.Move(stem + ".int", stem + ".tmp");

            DateTime timeout = DateTime.UtcNow.AddSeconds(App.Configuration.Timeout);
            while (!File.Exists(stem + ".ret"))
            {
                if (DateTime.UtcNow > timeout)
                {
                    File.Delete(stem + ".tmp");
                    Handler.LogMessage("Request timed out");
                    Handler.ErrorResponse("Request timed out",
                        "The server application didn't respond to this request within " +
                        App.Configuration.Timeout + " seconds.", "Timeout", 500);
                    return false;
                }
                Thread.Sleep(10);
            }

            Handler.RequestContext.ResponseOutput = new MemoryStream(File.ReadAllBytes(stem + ".out"));
            File.Delete(stem + ".out");
            File.Delete(stem + ".ret");
            return true;
        }
    }
}
