namespace Westwind.WebConnection
{
	using System;



	/// <summary>
	/// This helper class lets you specify a manifest file of your own into the
	/// context of an application. 
	/// 
	/// To use create an instance, then call ActivateWebManifest. 
	/// When you're done you must call DeactivateWebManifest()
	/// 
	/// The manifest file is looked up in the application's base directory.
	/// </summary>
	public class WebManifestHelper
	{
		private ActivationContextHelper m_ach;
		private IntPtr m_cookie;
		public uint dwError;

		public WebManifestHelper()
		{
			m_ach = new ActivationContextHelper();
			m_cookie = IntPtr.Zero;
		}
		/// <summary>
		/// A nonzero cookie here means ActivateWebManifest was not paired with
		/// DeactivateWebManifest.
		/// </summary>
		~WebManifestHelper()
		{
			if (IntPtr.Zero != m_cookie)
			{
				System.Diagnostics.Trace.WriteLine("~WebManifestHelper: Manifest must be explicitly deactivated!");
			}
		}
		public bool DeactivateWebManifest()
		{
			dwError = 0;
			if (IntPtr.Zero == m_cookie)
				return false;

			bool bSuccess = m_ach.DeactivateContext(m_cookie, out dwError);
			// The cookie is cleared even when deactivation fails, so a new activation is not
			// blocked.
			m_cookie = IntPtr.Zero;
			return bSuccess;
		}

		/// <summary>
		/// Activate specified manifest file in the application's base directory
		/// </summary>
		public bool ActivateWebManifest(string fileName)
		{
			if (fileName == null)
				fileName = "webapp.manifest";

			// Only one activation per instance is allowed at a time.
			if (IntPtr.Zero != m_cookie)
			{
				throw new ApplicationException("ActivateWebManifest: Manifest is already activated - must deactivate first!");
			}

			string dir = AppDomain.CurrentDomain.BaseDirectory;

			// This is plain concatenation and relies on BaseDirectory ending with a separator,
			// e.g. "C:\site\" + "webapp.manifest".
			string path = dir + fileName;

			m_cookie = m_ach.CreateAndActivate(path, dir, out dwError);

			return (IntPtr.Zero != m_cookie);
		}
	}
}
