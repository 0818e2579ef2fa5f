namespace Westwind.WebConnection
{
    /// <summary>
    /// A pool of server instances that requests are handed to.
    /// </summary>
    public interface IServerManager
    {
        int ServerCount { get; set; }

        int Timeout { get; set; }

        string ErrorMessage { get; set; }

        bool LoadServers();

        ComServerInstance LoadServer(int instance);

        ComServerInstance GetServer(WebConnectionHandler handler);

        bool UnloadServers();

        bool UnloadServer(int instance);
    }
}
