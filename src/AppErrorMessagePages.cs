using System;
using System.Web;
using Westwind.Tools;

namespace Westwind.WebConnection
{
    /// <summary>
    /// Settings class whose public string properties hold the visitor-facing error texts; values
    /// come from the "webConnectionErrorPages" configuration section, loaded by the base class.
    /// </summary>
    public class AppErrorMessagePages : wwAppConfiguration
    {
        /// <summary>
        /// Empty-string defaults keep every property non-null even when a key is absent from the
        /// configuration section.
        /// </summary>
        private string _Exception = "";
        private string _OleError = "";
        private string _Timeout = "";
        private string _NoOutput = "";
        private string _Busy = "";
        private string _Maintenance = "";
        private string _InvalidRequestId = "";
        /// <summary>
        /// The misspelled name is used as it stands; if config keys match property names, renaming
        /// the property would stop the stored text from loading.
        /// </summary>
        private string _TranmitFileFailure = "";
        private string _PostBufferSize = "";
        
        public AppErrorMessagePages()
        {          
            // The section name has to be set before ReadKeysFromConfig runs, or the keys would be
            // read from a different section.
            SetConfigurationSection("webConnectionErrorPages");
            // Reading in the constructor means every new instance reflects the current
            // configuration; keys missing from the section leave the empty-string defaults below
            // in place.
            ReadKeysFromConfig();
        }

        /// <summary>
        /// Exception message - shows up when processing exceptions occur.
        /// </summary>
        public string Exception
        {
            get { return _Exception; }
            set { _Exception = value; }
        }

        /// <summary>
        /// OleError message - used specifically if an OLE error occurs
        /// during COM interop.
        /// </summary>
        public string OleError
        {
            get { return _OleError; }
            set { _OleError = value; }
        }

        /// <summary>
        /// Timeout error this is sent if a request doesn't respond
        /// within the TimeOut.
        /// </summary>
        public string Timeout
        {
            get { return _Timeout;}
            set { _Timeout = value;}
        }

        /// <summary>
        /// NoOutput - this is sent when a request comes back without
        /// any data. Usually this indicates your FoxPro server app
        /// failed so the responsibility of displaying an error message
        /// now lies with the HtmlErrorHandler.
        /// </summary>
        public string NoOutput
        {
            get { return _NoOutput;}
            set { _NoOutput = value;}
        }

        /// <summary>
        /// Busy - this is sent for failed connections. Generally this
        /// indicates that no connection was established with FoxPro
        /// for whatever reason.
        /// </summary>
        public string Busy
        {
            get { return _Busy;}
            set { _Busy = value; }
        }

        /// <summary>
        /// Maintenance mode - this error message occurs if the maintenance file
        /// is present in the application root directory.
        /// </summary>
        public string Maintenance
        {
            get { return _Maintenance; }
            set { _Maintenance = value; }
        }

        /// <summary>
        /// Invalid Request Id - error message
        /// that comes up when a request is sent that isn't routable to a
        /// back-end process.
        /// </summary>
        public string InvalidRequestId
        {
            get { return _InvalidRequestId; }
            set { _InvalidRequestId = value; }
        }

        /// <summary>
        /// TranmitFileFailure - this error message is shown when a TransmitFile
        /// request fails.
        /// </summary>
        public string TranmitFileFailure
        {
            // Setters only store the value and do no validation, so null or empty text is kept
            // exactly as assigned.
            get { return _TranmitFileFailure;}
            set { _TranmitFileFailure = value;}
        }


        /// <summary>
        /// PostBufferSize - message shown when a POST buffer size exceeded.
        /// </summary>
        public string PostBufferSize
        {
            get { return _PostBufferSize; }
            set { _PostBufferSize = value; }
        }

    }
}
