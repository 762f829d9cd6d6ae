using System.Net;

namespace SharePoint.Interfaces
{
    /// <summary>
    /// Where and how the connector signs in: network credentials, or claims cookies.
    /// </summary>
    public class ConnectionOptions
    {
        public string Host { get; set; }
        public bool UseClaimsAuthentication { get; set; }
        public CookieContainer ClaimsAuthenticationCookies { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
    }
}
