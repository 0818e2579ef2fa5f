using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.VisualBasic;

namespace Westwind.WebConnection
{
    /// <summary>
    /// One instance of the COM server application, created from its ProgId, and the
    /// request it is running.
    /// </summary>
    public class ComServerInstance
    {
        /// <summary>
        /// The late bound COM server object.
        /// </summary>
        private object ComServer;

        private WebConnectionHandler Handler;

        public int ServerId { get; set; }

        public string ServerProgId { get; set; } = string.Empty;

        public DateTime Started { get; set; }

        /// <summary>
        /// True while the server is loaded.
        /// </summary>
        public bool Active { get; set; }

        /// <summary>
        /// True while a request runs on the server.
        /// </summary>
        public bool Busy { get; set; }

        public int ProcessId { get; set; }

        /// <summary>
        /// Environment.TickCount when the current request started; 0 when idle.
        /// </summary>
        public int StartTickCount { get; set; }

        public int Hits { get; set; }

        /// <summary>
        /// Total time spent on requests.
        /// </summary>
        public long MilliSeconds { get; set; }

        public MemoryStream ResponseOutput { get; set; }

        public string ErrorMessage { get; set; } = string.Empty;

        public PerformanceCounter PerfCounter { get; set; }

        /// <summary>
        /// Creates the COM server and asks it for its process id.
        /// </summary>
        public bool Run()
        {
            try
            {
                ComServer = Interaction.CreateObject(ServerProgId);
                ProcessId = (int) Interaction.CallByName(ComServer, "GetProcessID", CallType.Method, ServerId);
            }
            catch (Exception ex)
            {
                ErrorMessage = "Unable to create " + ServerProgId + ": " + ex.GetBaseException().Message;
                ComServer = null;
                return false;
            }

            Active = true;
            return true;
        }

        public void BeginRequest(WebConnectionHandler handler)
        {
            Handler = handler;
            Busy = true;
            StartTickCount = Environment.TickCount;
            ResponseOutput = null;
            ErrorMessage = string.Empty;
        }

        /// <summary>
        /// Runs the current request on the server and puts its HTTP response into
        /// ResponseOutput. On failure writes the error page and returns false.
        /// </summary>
        public bool Execute()
        {
            try
            {
                var result = (string) Interaction.CallByName(ComServer, "ProcessHit", CallType.Method,
                    Handler.RequestContext.RequestData);
                ResponseOutput = new MemoryStream(Encoding.Default.GetBytes(result ?? string.Empty));
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.GetBaseException().Message;
                Handler.LogMessage("COM Server Execution Error: " + ErrorMessage);
                Handler.ErrorResponse("Server Execution Error",
                    "The server application failed to process this request.<p>" + ErrorMessage, "OleError", 500);
                return false;
            }

            return true;
        }

        public void EndRequest()
        {
            Hits++;
            MilliSeconds += Environment.TickCount - StartTickCount;
            StartTickCount = 0;
            Handler = null;
            Busy = false;
        }

        /// <summary>
        /// Releases the COM server.
        /// </summary>
        public bool UnloadServer()
        {
            Active = false;
            try
            {
                if (ComServer != null && Marshal.IsComObject(ComServer))
                    Marshal.FinalReleaseComObject(ComServer);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return false;
            }
            finally
            {
                ComServer = null;
            }

            return true;
        }

        public void InitializePerfCounter()
        {
            using (var process = Process.GetProcessById(ProcessId))
                PerfCounter = new PerformanceCounter("Process", "% Processor Time", process.ProcessName);
        }
    }
}
