using System.Web;

namespace Westwind.Tools
{
    public static class WebUtils
    {
        /// <summary>
        /// Turns an application relative URL (~/page.wc) into a site relative one (/vroot/page.wc).
        /// </summary>
        public static string ResolveUrl(string url)
        {
            if (string.IsNullOrEmpty(url) || !url.StartsWith("~"))
                return url;

            return VirtualPathUtility.ToAbsolute(url);
        }

        /// <summary>
        /// Turns an application relative URL into an absolute one with the current request's
        /// scheme, host and port.
        /// </summary>
        public static string ResolveServerUrl(string url)
        {
            var requestUrl = HttpContext.Current.Request.Url;
            return requestUrl.Scheme + "://" + requestUrl.Authority + ResolveUrl(url);
        }
    }
}
