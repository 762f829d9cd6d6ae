using Microsoft.SharePoint.Client;
using System.Net;

namespace SharePoint.Connectors.SP2010
{
    /// <summary>
    /// Client context for SharePoint Online that sends the host's stored sign-in cookies with every
    /// request.
    /// </summary>
    internal class SPOnlineClientContext : ClientContext
    {
        public SPOnlineClientContext(string url, CookieContainer cookies) : base(url)
        {
            _cookies = cookies;
        }

        protected override void OnExecutingWebRequest(WebRequestEventArgs args)
        {
            args.WebRequestExecutor.WebRequest.CookieContainer = _cookies;
            base.OnExecutingWebRequest(args);
        }

        private CookieContainer _cookies;
    }
}
