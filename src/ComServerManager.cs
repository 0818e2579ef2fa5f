using System;
using System.Collections.Generic;
using System.Linq;

namespace Westwind.WebConnection
{
	/// <summary>
	/// This class drives the Com Object. The main purpose is to start
	/// a server and keep track of the server and fire the methods of
	/// this server.
	/// </summary>
	public class ComServerManager: IDisposable, IServerManager
	{
		/// <summary>
		/// Number of Com servers to create
		/// </summary>
		public int ServerCount {
			get => _ServerCount;
			set => _ServerCount = value;
		}

			
		private int _ServerCount =2;

		/// <summary>
		/// The name of the COM component
		/// </summary>
		public string ServerProgId
		{
			get { return _ServerProgId; }
			set { _ServerProgId = value;  }
		}

		private string _ServerProgId = "";

		/// <summary>
		/// Timeout value for the server application polling
		/// in seconds
		/// </summary>   
		public int Timeout
		{
			get => _Timeout;
			set => _Timeout = value;
		}

		private int _Timeout = 10000;

		/// <summary>
		/// Returns the different loaded servers
		/// </summary>
		public Dictionary<int, ComServerInstance> Servers
		{
			get => _Servers;
			set =>  _Servers = value; 
		}

		private Dictionary<int,ComServerInstance> _Servers = new Dictionary<int,ComServerInstance>();


		public string ErrorMessage
		{
			get => _ErrorMessage;
			set => _ErrorMessage = value;
		}

		private string _ErrorMessage = "";



		/// <summary>
		/// Last server used to allow round robin style usage of servers.
		/// </summary>
		protected static int LastServerId = 0;

		/// <summary>
		/// Sync lock - used to force single file access in GetServer()
		/// when obtaining individual servers.
		/// </summary>
		public static object SyncLock = new object();


	   /// <summary>
		/// Constructor.
		/// </summary>
		public ComServerManager()
		{
			ServerCount = App.Configuration.ServerCount;
			ServerProgId = App.Configuration.ComServerProgId;
			Timeout = App.Configuration.Timeout;
		}

		/// <summary>
		/// Loads any number of different ComServer objects and
		/// sets them to an Active status.
		/// </summary>
		/// <returns></returns>
		public bool LoadServers()
		{            
			// Clearing first keeps Add from throwing on keys that already exist.
			UnloadServers();
        
			for(int i=0;i<ServerCount;i++)
			{                                
				ComServerInstance instance = LoadServer(i);
           
				// Servers started before the failure stay in Servers; ErrorMessage holds the
				// cause.
				if (instance == null)
					return false;
        
				lock (SyncLock)
					this.Servers.Add(i,instance);     
			}

			// *** give com server a chance to wind up
			System.Threading.Thread.Sleep(1000);
                  
			return true;
		}


		/// <summary>
		/// Loads a new instance of a server into the class's instance collection.
		/// </summary>
		/// <param name="instance">Index of the instance to be loaded starting with 0</param>
		/// <returns></returns>
		public ComServerInstance LoadServer(int instance)
		{
			ComServerInstance comInstance = new ComServerInstance();

			comInstance.ServerProgId = this.ServerProgId;

			// *** Server Numbers affect session names
			comInstance.ServerId = instance+1;
			comInstance.Started = DateTime.Now;
			if (!comInstance.Run() )
			{
				this.ErrorMessage = comInstance.ErrorMessage;
				return null;
			}  

			return comInstance;
		}



		/// <summary>
		/// Retrieves an available server from those that are managed.
		/// Server lookup try a round-robin lookup so individual servers are
		/// cycled through to reduce hits on a single server.
		/// </summary>
		/// <returns></returns>
		public ComServerInstance GetServer(WebConnectionHandler handler) {

			// *** Give the Servers a chance to start up
			if (Servers.Count < ServerCount) {
				var count = 0;
				// Waits up to 50 x 100 ms = 5 seconds for LoadServers on another thread to fill
				// the pool.
				while (Servers.Count < ServerCount && count < 50) {
					count++;
					System.Threading.Thread.Sleep(100);
				}
				if (Servers.Count < ServerCount)
					return null;
			}


			var startPos = 0;

			if (App.Configuration.ComServerLoadingMode == ComServerLoadingModes.RoundRobin) {
				// LastServerId is static and shared, so round robin starts after the last server
				// handed out by any manager, wrapping to 0 past the end.
				startPos = LastServerId + 1;
				if (startPos >= ServerCount)
					startPos = 0;
			}

			var tickCount = Environment.TickCount;
			var retryCount = 0;
			int x;
			for (x = startPos; x < ServerCount; x++) {
				// Keys are assumed to be 0 to ServerCount-1, as LoadServers adds them.
				// SyncLock is static, so the lookup, the Active/Busy check and BeginRequest run under
				// one lock shared by every manager, request thread and Load/UnloadServers.
				lock (SyncLock) {
					Servers.TryGetValue(x, out var server);
					if (server != null && server.Active && !server.Busy) {
						server.BeginRequest(handler);
						LastServerId = x;
						return server;
					}
				}

				int ticks = Environment.TickCount;
				if (ticks - tickCount > (Timeout*1000))
					break;

				// Setting x to -1 lets the loop's x++ restart at 0, so the scan keeps circling
				// over all servers and ends only on a free server or the timeout.
				if (x >= ServerCount - 1)
					x = -1;

				retryCount++;
				// After one full pass with no free server, pause 100 ms before the next pass; with
				// two servers that is a pause after every two checks.
				if (retryCount >= ServerCount) {
					System.Threading.Thread.Sleep(100);
					retryCount = 0;
				}
			}

			handler.LogMessage("All Servers are busy (GetServer)");
   
			/// *** No dice :-(
			return null;
		}

  

		/// <summary>
		/// A copy of the loaded instances (unloaded slots are null) for listing.
		/// </summary>
		public List<ComServerInstance> GetServerListSafe()
		{
			lock (SyncLock)
				return Servers.Values.ToList();
		}

		/// <summary>
		/// Unloads all servers that are currently running.
		/// </summary>
		public bool UnloadServers()
		{
			lock (SyncLock)
			{
				foreach (var instance in this.Servers)
				{
					// One failing unload must not stop the rest from being unloaded.
					try
					{
						UnloadServer(instance.Key);
					}
					catch
					{
					}
				}

				Servers.Clear();
			}
			return true;
		}

		/// <summary>
		/// Unloads a specific instance of the server.
		/// </summary>
		/// <param name="instance">The server instance number to unload starting with 0</param>
		/// <returns></returns>
		public bool UnloadServer(int instance) {
			if (Servers.Count < instance + 1)
				return true;

			ComServerInstance server = Servers[instance];
			if (server == null)
				return true;

			return server.UnloadServer();
		}


		public override string ToString() {
			return ServerProgId + "|" + ServerCount;
		}

		#region IDisposable Members

		public void Dispose()
		{
			UnloadServers();
		}

		#endregion
	}
}
