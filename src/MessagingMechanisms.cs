namespace Westwind.WebConnection
{
    /// <summary>
    /// How requests reach the server application: message files or COM.
    /// </summary>
    public enum MessagingMechanisms
    {
        File,
        Com,
        /// <summary>
        /// A COM server created for each request and released after it.
        /// </summary>
        SingleModeCom
    }
}
