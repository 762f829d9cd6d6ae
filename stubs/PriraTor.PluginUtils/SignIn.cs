// Stand-in for the host program's browser sign-in: no browser runs here, so the login form asks
// on the console for the user name to sign in as, and the browser's cookie store is a
// process-wide CookieContainer.
using System;
using System.Net;
using PriraTor.PluginUtils.Common;

namespace PriraTor.PluginUtils.Data
{
    /// <summary>
    /// Reads the cookies that the browser holds for a URL.
    /// </summary>
    public static class CookieReader
    {
        internal static readonly CookieContainer Store = new CookieContainer();

        public static CookieCollection GetCookies(Uri url)
        {
            return Store.GetCookies(url);
        }
    }
}

namespace PriraTor.PluginUtils.Forms
{
    /// <summary>
    /// The browser login form. A user name signs in: a FedAuth cookie for the URL's host, kept in
    /// the browser's cookie store. An empty answer or the end of input cancels the form.
    /// </summary>
    public class ClaimsWebClient : IDisposable
    {
        public ClaimsWebClient(PluginSettings settings, PluginLogger logger)
        {
            _logger = logger;
        }

        public bool ShowForm(string url, out CookieCollection cookies)
        {
            cookies = new CookieCollection();
            Console.Write("Sign in to {0} as: ", url);
            string user_name = Console.ReadLine();
            if (string.IsNullOrEmpty(user_name))
            {
                _logger.LogWarnNormal("Login form cancelled");
                return false;
            }
            Cookie cookie = new Cookie("FedAuth", Uri.EscapeDataString(user_name), "/", new Uri(url).Host);
            Data.CookieReader.Store.Add(cookie);
            cookies.Add(cookie);
            return true;
        }

        public void Dispose()
        {
        }

        private PluginLogger _logger;
    }
}
