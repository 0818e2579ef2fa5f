/*
 * Implements the server manager contract without holding any server instances. Loading all servers
 * always reports success, while fetching or loading a single instance returns null and unloading
 * reports false. ServerCount and Timeout, which starts at 10000, are only stored here.
 */
using System;
using System.Web;

namespace Westwind.WebConnection
{
    public class FileServerManager : IDisposable, IServerManager
    {
        private int _ServerCount;
        private int _Timeout = 10000;
        private string _ErrorMessage = "";

        #region Public Properties

        public int ServerCount
        {
            get { return _ServerCount; }
            set { _ServerCount = value; }
        }

        public int Timeout
        {
            get { return _Timeout; }
            set { _Timeout = value; }
        }


        public string ErrorMessage
        {
            get { return _ErrorMessage; }
            set { _ErrorMessage = value; }
        }

        #endregion

        public FileServerManager()
        {

        }

        public bool LoadServers()
        {
           return true;
        }

        public ComServerInstance LoadServer(int instance)
        {   
           return null;
        }

        /// <summary>
        /// Callers must handle the null result, because no instance is ever handed out.
        /// </summary>
        public ComServerInstance GetServer(WebConnectionHandler handler)
        {
            return null;
        }
    

        public bool UnloadServers()
        {
            return false;
        }

        public bool UnloadServer(int instance)
        {
            return false;
        }

        /// <summary>
        /// Ensure the client/server interface objects are cleaned up properly
        /// </summary>
        public void Dispose()
        {
            // The false result from UnloadServers is discarded, so disposing never signals a
            // failure.
            UnloadServers();
        }
    }
}
