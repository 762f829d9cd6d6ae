/*
 * A SharePoint client context that attaches authentication cookies to every request it sends.
 * Before each request it fills a fresh cookie container from GetAuthenticationCookies. That method
 * reads stored cookies for the target URL through CookieReader, or shows the ClaimsWebClient login
 * form when none are found or a login is forced. A WebException from ExecuteQuery sets the
 * force-login flag, so the next request prompts again. Dispose releases the web client once.
 */
using PriraTor.PluginUtils.Data;
using PriraTor.PluginUtils.Forms;
using Microsoft.SharePoint.Client;
using System;
using System.Net;

namespace SharePoint.Connectors.SP2010
{
    internal class ClaimsClientContext : ClientContext, IDisposable
    {
        public ClaimsClientContext(string target_url, PriraTor.PluginUtils.Common.PluginSettings settings, PriraTor.PluginUtils.Common.PluginLogger logger) : base(target_url)
        {
            _targetUrl = new Uri(target_url);
            _webClient = new ClaimsWebClient(settings, logger);
        }

        protected override void OnExecutingWebRequest(WebRequestEventArgs args)
        {
            // A new container per request means only the cookies returned below are sent, with
            // nothing carried over from earlier requests.
            args.WebRequestExecutor.WebRequest.CookieContainer = new CookieContainer();

            var cookies = GetAuthenticationCookies();
            foreach (System.Net.Cookie cookie in cookies)
            {
                args.WebRequestExecutor.WebRequest.CookieContainer.Add(cookie);
            }

            base.OnExecutingWebRequest(args);
        }

        public override void ExecuteQuery()
        {
            try
            {
                base.ExecuteQuery();
            }
            catch (WebException e)
            {
                // Makes the next request skip CookieReader and show the login form, then rethrows.
                _forceWebLogin = true;
                throw e;
            }
        }

        public Uri TargetUrl
        {
            get { return _targetUrl; }
        }
		
		private CookieCollection GetAuthenticationCookies()
		{
			CookieCollection cookies = null;
			
			if (!_forceWebLogin)
			{
				cookies = CookieReader.GetCookies(TargetUrl);
				if (cookies == null || cookies.Count == 0)
				{
					_forceWebLogin = true;
				}
			}

			if (_forceWebLogin)
			{
				// Cleared before the form is shown, so after a successful login later requests
				// read cookies through CookieReader again. On cancel the flag is set back and
				// "Login cancelled" is thrown, which stops OnExecutingWebRequest.
				_forceWebLogin = false;
				if (!_webClient.ShowForm(_targetUrl.ToString(), out cookies))
				{
					_forceWebLogin = true;
					throw new Exception("Login cancelled");
				}
			}
			return cookies;
		}

        void IDisposable.Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_isDisposed)
            {
				if (_webClient != null)
				{
					_webClient.Dispose();
					_webClient = null;
				}
                _isDisposed = true;
            }
            base.Dispose(disposing);
        }

        private Uri _targetUrl;
        private ClaimsWebClient _webClient;
        /// <summary>
        /// Static, so one failure or cancelled login forces a login for every instance. It starts
        /// true, so the first request in the process always shows the form.
        /// </summary>
        private static bool _forceWebLogin = true;
        private bool _isDisposed = false;
    }
}
