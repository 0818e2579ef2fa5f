using System.Web;

namespace Westwind.WebConnection
{
    /// <summary>
    /// Base Request Processor instance - implements core HTTP Client functionality
    /// </summary>
    public abstract class BaseProcessor
    {

        /// <summary>
        /// The low level HTTP Handler used to provide access to the HTTP Request and
        /// Response streams.
        ///
        /// </summary>
        public WebConnectionHandler Handler { get;  }



        /// <summary>
        /// The constructor for this class...
        /// </summary>
        /// <param name="handler">Handler instance used for the request</param>
        public BaseProcessor(WebConnectionHandler handler)
        {
            // The handler is fixed at construction; derived processors reach the request and
            // response only through it.
            Handler = handler;
        }
        /// <summary>
        /// Main routine that handles HTTP requests
        /// </summary>
        /// <param name="recursive">used to indicate recurrring server request. Do not use in call it's used internally</param>
        /// <returns>true or false - actual success or failure is set in the handler itself</returns>
        public abstract bool ProcessRequest(bool recursive = false);

        
    }
}
