using System;
using System.Diagnostics;
using System.Web;
using System.IO;

namespace Westwind.WebConnection
{
    /// <summary>
    /// This class is used to start, kill and check servers
    /// </summary>
    public class FileManager
    {
        protected WebConnectionHandler Handler;


        private string _ErrorMessage = "";

        public string ErrorMessage
        {
            get {return _ErrorMessage; }
            set { _ErrorMessage = value; }
        }

        public FileManager(WebConnectionHandler handler)
        {
            Handler = handler;
        }

       

        /// <summary>
        /// Starts up a series of servers
        /// </summary>
        /// <param name="serverCount">An integer value of servers to start</param>
        /// <returns></returns>
        public bool StartServers(int serverCount)
        {
            // KIll off any servers that might be running.
            this.KillServers();

            // No servers to launch - this is legit for raw SMTP requests
            if (serverCount == 0) return true;
   
            Process prc = null;

            try
            {
                for (int lnI = 0; lnI < serverCount; lnI++)
                {
                    prc = StartServer(App.Configuration.ExeFileAdjusted);
                }
            }
            catch (Exception e)
            {
                this.ErrorMessage = "Unable load EXE file " + App.Configuration.ExeFileAdjusted + " to load.<br/><br/>" +
                                   e.Message;
                return false;
            }
            // Only the last started process is checked; an exception from any start is caught
            // above.
            if (prc == null)
            {
                this.ErrorMessage = "Unable to load process: " + App.Configuration.ExeFileAdjusted;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Kills all running servers
        /// </summary>
        /// <returns></returns>
        public bool KillServers()
        {
            // Processes are looked up by name without extension, then matched on full path so
            // same-named executables elsewhere are left alone.
            string ExeName = Path.GetFileNameWithoutExtension(App.Configuration.ExeFileAdjusted);
            string ExeLower= App.Configuration.ExeFileAdjusted.ToLower();

            try
            {
                Process[] processes = Process.GetProcessesByName(ExeName);

                foreach (Process process in processes)
                {
                    // Reading MainModule can throw for processes this account can't inspect; that
                    // lands in the catch and stops the loop.
                    if (process.MainModule.FileName.ToLower() == ExeLower)
                        process.Kill();
                }
            }
            catch
            {
                ErrorMessage = "Failed to delete Processes";
                return false;
            }

            return true;
        }

        public Process StartServer(string exeFile)
        {
            // The exeFile argument is not used; the configured path is always launched, with its
            // folder as working directory so relative paths resolve there.
            ProcessStartInfo psi = new ProcessStartInfo(App.Configuration.ExeFileAdjusted);
            psi.WorkingDirectory = Path.GetDirectoryName(App.Configuration.ExeFileAdjusted);
            return Process.Start(psi);
        }

        /// <summary>
        /// This method is called to periodically check that at
        /// least one server is running.
        /// </summary>
        /// <param name="serverCount"></param>
        /// <returns>number of servers that were started or 0 if no new server was needed.</returns>
        public int CheckServers(int serverCount)
        {
            // Async servers don't need restarting b/c we are
            // potentially sharing instances        
            if (serverCount == 0 || !App.Configuration.AutoStartServers)
                return 0;

            int serversStarted = 0;
            try
            {
                string ExeName = Path.GetFileNameWithoutExtension(App.Configuration.ExeFileAdjusted);
                string ExeLower = App.Configuration.ExeFileAdjusted.ToLower();

                Process[] processes = Process.GetProcessesByName(ExeName);
                int ActualServerCount = 0;
                foreach (Process process in processes)
                {
                    if (process.MainModule.FileName.ToLower() == ExeLower)
                        ActualServerCount++;
                    process.Dispose();
                }

                // Only tops up missing instances, never kills extras; for example 4 expected and 1
                // running starts 3.
                if (ActualServerCount < serverCount)
                {
                    int cnt = serverCount - ActualServerCount;  
                    for (int i = 0; i < cnt; i++)
                    {
                        StartServer(App.Configuration.ExeFileAdjusted)?.Dispose();
                        serversStarted++;
                    }
                }

            }
            catch (Exception ex)
            {
                ErrorMessage = "Failed to start Processes: " + ex.Message;
                // -1 marks a failure, distinct from 0 meaning nothing needed starting.
                return -1;
            }

            return serversStarted;
        }

    }
}
