/*
 * Declares the two authentication modes, Default and Basic; Default, listed first, is the enum's
 * zero value.
 */
namespace Westwind.WebConnection
{
	#region Usings
	using System.Data.OleDb;
	using System.Security;
	using System.Security.Principal;
	using System.Web;
	using System.Web.Security;
	using System.Web.UI;
	using System.Web.Configuration;
	using Westwind.WebConnection;
	#endregion Usings

	/// <summary>
	/// Authentication modes: Default or Basic.
	/// </summary>
	public enum AuthenticationModes
	{
		Default,
		Basic,
	}
}
