/*
 * When configuration enables custom manifest loading, Init makes webconnection.manifest in the
 * application base directory the process-default Win32 side-by-side activation context, with that
 * directory as the assembly directory, via ActivationContextHelper.CreateProcessContext. A failure
 * stops Init with an exception, except when a process default already exists.
 */
namespace Westwind.WebConnection
{
    #region Usings
    using System;
	using System.Web;
	using System.Diagnostics;
	using System.IO;
	using Westwind.WebConnection;

    #endregion Usings

	public class ActivationContextModule: System.Web.IHttpModule
	{
		public string ModuleName
		{
			get
			{
				return "ActivationContextModule";
			}
		}
		public void Dispose()
		{
		}
		public void Init(HttpApplication application)
		{
			if (!App.Configuration.UseCustomManifestLoading)
				return;

			string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "webconnection.manifest");
			uint dwError = 0;

			// First force the webconnection.manifest
			bool Success = ActivationContextHelper.CreateProcessContext(file, AppDomain.CurrentDomain.BaseDirectory, out dwError);

			// A process default can be set only once per process, so a later Init finds it already
			// set; only that error is tolerated.
			if (!Success && dwError != ActivationContextHelper.ERROR_SXS_PROCESS_DEFAULT_ALREADY_SET)
			{
				string Message = String.Format("HttpModule_ProcessManifest.Init: Cannot create process-default win32 sxs context, error={0} manifest={1} url={2}", dwError, file, application.Context.Request.Url);
				System.Diagnostics.Trace.WriteLine(Message, "HttpModule_ProcessManifest");
				throw new ApplicationException(Message);
			}

			if (application.Context.IsDebuggingEnabled)
			{
                // Success is false here only when the process default already existed.
                string Message = Success ? "Activation context created." : "Activation context already existed.";
                System.Diagnostics.Trace.WriteLine(DateTime.Now.ToString() + "; Init; manifest=" + file + "; " + Message, "HttpModule_ProcessManifest");
			}
		}
	}
}
