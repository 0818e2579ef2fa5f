namespace Westwind.WebConnection
{
    #region Usings
    using System;
	using System.Runtime.InteropServices;
	using System.Security;
	using Microsoft.Win32.SafeHandles;
	using Westwind.WebConnection;
    #endregion Usings
	/// <summary>
    /// Creates a Side-by-side activation context from a manifest so .NET COM interop uses a specific .NET version
    /// 
    /// For connection purposes, this class is typically initialized from an HTTP
    /// Module running under IIS so that the behavior of .NET is predictably controlled
    /// in that COM interop is setup with the right .NET version.
    ///
    ///         <httpModules>
    ///          <add name="ActivationContextModule" type="Westwind.WebConnection.ActivationContextModule, WebConnectionModule" />
    ///        </httpModules>
    /// </summary>
	public class ActivationContextHelper : IDisposable
	{
		#region Win32 Structures &  Constants

		private const int ACTCTX_FLAG_ASSEMBLY_DIRECTORY_VALID = 0x004;
		private const int ACTCTX_FLAG_SET_PROCESS_DEFAULT      = 0x010;
		private const int INVALID_HANDLE_VALUE                 = -1;
		public const uint ERROR_INVALID_PARAMETER              = 87;
		public const uint ERROR_ALREADY_INITIALIZED            = 1247;
		public const uint ERROR_INVALID_HANDLE                 = 6;
		public const uint ERROR_SXS_PROCESS_DEFAULT_ALREADY_SET = 14011;

		/// <summary>
		/// Field order and types follow the Win32 ACTCTX layout. cbSize is computed from this
		/// struct, so reordering or adding fields changes what CreateActCtx reads.
		/// </summary>
		private struct ACTCTX
		{
			public int cbSize;
			public uint dwFlags;
			public string  lpSource;
			public ushort wProcessorArchitecture;
			public ushort wLangId;
			public string  lpAssemblyDirectory;
			public string  lpResourceName;
			public string  lpApplicationName;
		}

		[DllImport("Kernel32.dll",SetLastError=true)]
		private static extern IntPtr CreateActCtx(ref ACTCTX actctx);

		[DllImport("Kernel32.dll", SetLastError = true)]
		private static extern bool ActivateActCtx(IntPtr hActCtx, out IntPtr cookie);

		[DllImport("Kernel32.dll", SetLastError = true)]
		private static extern bool DeactivateActCtx(uint dwFlags, IntPtr cookie);

		[DllImport("Kernel32.dll", SetLastError = true)]
		private static extern void ReleaseActCtx(IntPtr hActCtx);

		[DllImport("Kernel32.dll", SetLastError = true)]
		public static extern uint GetCurrentThreadId();
		
		#endregion

		#region Variables and Constructros
		/// <summary>
		/// Zero means no context is held. Every method checks this before using the handle.
		/// </summary>
		private IntPtr m_hActCtx = IntPtr.Zero;

		public ActivationContextHelper()
		{
			m_hActCtx = IntPtr.Zero;
		}
		#endregion

		#region IDisposable implementation
		void IDisposable.Dispose()
		{
			this.Clear();
		}
		public void Clear()
		{
			lock(this)
			{
				if(m_hActCtx.ToInt64()!=0)
					ReleaseActCtx(this.m_hActCtx);
				m_hActCtx = IntPtr.Zero;
			}
		}
		#endregion

        /// <summary>
        /// Creates a process-default activation context from the specified manifest
        /// so that the runtime specified in the manifest is used for the process.
        /// 
        /// Use this method with care, because the process default context can only
        /// be set ONCE per process. 
        /// </summary>
        public static bool CreateProcessContext(string manifestPath, string rootFolder, out uint dwError)
		{
			// A null or empty manifest reports ERROR_INVALID_PARAMETER without calling Win32.
			if(manifestPath==null || ""==manifestPath)
			{
				dwError = ERROR_INVALID_PARAMETER;
				return false;
			}
			ACTCTX actctx = new ACTCTX();
			actctx.cbSize = Marshal.SizeOf(typeof(ACTCTX));
            // A process default can be set only once. Later calls in the same process fail with
            // ERROR_SXS_PROCESS_DEFAULT_ALREADY_SET.
            actctx.dwFlags = ACTCTX_FLAG_SET_PROCESS_DEFAULT;
			actctx.lpSource = manifestPath;

			if(rootFolder!=null && ""!=rootFolder)
			{
				actctx.lpAssemblyDirectory = rootFolder;
				// Win32 reads lpAssemblyDirectory only when this flag is set, so an empty root
				// folder leaves both unset.
				actctx.dwFlags |= ACTCTX_FLAG_ASSEMBLY_DIRECTORY_VALID;
			}

			dwError = 0;
			
			IntPtr hActCtx = CreateActCtx(ref actctx);
			// CreateActCtx signals failure with INVALID_HANDLE_VALUE (-1), not zero. The last
			// error must be read straight after the call.
			if(INVALID_HANDLE_VALUE == hActCtx.ToInt64())
				dwError = (uint) Marshal.GetLastWin32Error();

			return INVALID_HANDLE_VALUE != hActCtx.ToInt64();
		}
		public bool CreateContext(string manifestPath, string rootFolder, out uint dwError)
		{
			if(manifestPath==null || ""==manifestPath)
			{
				dwError = ERROR_INVALID_PARAMETER;
				return false;
			}

			ACTCTX actctx = new ACTCTX();
			actctx.cbSize = Marshal.SizeOf(typeof(ACTCTX));
            actctx.dwFlags = 0;
			actctx.lpSource = manifestPath;
			if(rootFolder!=null && ""!=rootFolder)
			{
				actctx.lpAssemblyDirectory = rootFolder;
				actctx.dwFlags |= ACTCTX_FLAG_ASSEMBLY_DIRECTORY_VALID;
			}

			bool bSuccess = true;
			dwError = 0;
			
			lock(this)
			{
				// A second create while a handle is held is refused, so the held handle is not
				// overwritten.
				if(m_hActCtx.ToInt64()!=0)
				{
					// reactivating an existing Context is not a good idea.
					dwError = ERROR_ALREADY_INITIALIZED;
					bSuccess = false;
				}
				else
				{
					m_hActCtx = CreateActCtx(ref actctx);
					if(INVALID_HANDLE_VALUE == m_hActCtx.ToInt64())
					{
						dwError = (uint) Marshal.GetLastWin32Error();
						// The -1 failure value is reset to zero so Clear and ActivateContext never
						// treat it as a live handle.
						m_hActCtx = IntPtr.Zero;
						bSuccess = false;
					}
				}
			}
			
			return bSuccess;
		}

		/// <summary>
		/// Activates the context created with CreateContext and returns the activation cookie.
		/// </summary>
		public IntPtr ActivateContext(out uint dwError)
		{
			IntPtr cookie = IntPtr.Zero;
			dwError = 0;
			
			lock(this)
			{
				// in case we haven't been initialized
				if(m_hActCtx.ToInt64()==0)
				{
					dwError = ERROR_INVALID_HANDLE;
				}
				else if(!ActivateActCtx(m_hActCtx,out cookie))
				{
					// The cookie is zeroed on failure so callers can test the return value against
					// IntPtr.Zero.
					cookie = IntPtr.Zero;
					dwError = (uint) Marshal.GetLastWin32Error();
				}
			}

			return cookie;
		}

		public IntPtr CreateAndActivate(string manifestPath, string rootFolder, out uint dwError)
		{
			IntPtr cookie = IntPtr.Zero;
			
			lock(this)
			{
				// An existing context is reused, and the manifest is loaded only when none is
				// held. Monitor locks are re-entrant, so the nested locks in CreateContext and
				// ActivateContext do not block.
				if(m_hActCtx.ToInt64()!=0 || CreateContext(manifestPath, rootFolder, out dwError))
				{
					cookie = ActivateContext(out dwError);
				}
			}
			return cookie;
		}

		public bool DeactivateContext(IntPtr cookie, out uint dwError)
		{
			bool bSuccess = true;
			dwError = 0;
			
			lock(this)
			{
				// A zero cookie means nothing was activated, so there is nothing to deactivate.
				if(m_hActCtx.ToInt64()==0 || IntPtr.Zero==cookie)
				{
					dwError = ERROR_INVALID_HANDLE;
					bSuccess = false;
				}
				else if(!DeactivateActCtx(0,cookie))
				{
					dwError = (uint) Marshal.GetLastWin32Error();
					bSuccess = false;
				}
			}
			return bSuccess;
		}

		public bool ReleaseContext(out uint dwError)
		{
			bool bSuccess = true;
			dwError = 0;
			
			lock(this)
			{
				if(m_hActCtx.ToInt64()==0)
				{
					dwError = ERROR_INVALID_HANDLE;
					bSuccess = false;
				}
				else
				{
					ReleaseActCtx(m_hActCtx);
					// The handle is zeroed after release so Clear and later calls do not release
					// it again.
					m_hActCtx = IntPtr.Zero;
					bSuccess = true;
				}
			}
			return bSuccess;
		}
	}
}
