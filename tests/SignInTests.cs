/*
 * Covers the proxy's sign-in paths: network credentials, either the process's own or a named
 * user's, an interactive claims sign-in whose cookies are kept for later calls, and cookies handed
 * in through the options. A SharePointVersion of 14 marks a working sign-in and 0 a failed one.
 */
using SharePoint.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Xunit;

namespace SharePoint.Connectors.SP2010.Tests
{
    public class SignInTests
    {
        [Fact]
        public void NetworkCredentialsOfTheProcessOrOfANamedUser()
        {
            // With only a host and no user name, the proxy signs in with the process's own
            // credentials.
            Assert.Equal(14, TestSupport.Proxy("http://credentials.example/").SharePointVersion("http://credentials.example/"));
            ConnectionOptions options = new ConnectionOptions { Host = "http://credentials.example/", UserName = "carol", Password = "secret", Domain = "example" };
            Assert.True(TestSupport.Proxy(null, options).CheckOutDocument("http://credentials.example/PriraTor/Report.txt"));
            // The server records who checked the file out, which shows the named user's
            // credentials were sent instead of the process's.
            Assert.Equal("carol", (string)TestSupport.Item("credentials.example", "/PriraTor/Report.txt").Parent.Attribute("CheckedOutBy"));
        }

        [Fact]
        public void ClaimsSignInReusesStoredCookiesForUploadsAndFailsWhenCancelled()
        {
            ISharePointProxy proxy = TestSupport.Proxy(null, new ConnectionOptions { Host = "https://claims.example/", UseClaimsAuthentication = true });
            // The claims sign-in reads a user name from the console, so one input line is queued
            // for it.
            Console.SetIn(new StringReader("alice\n"));
            Assert.Equal(14, proxy.SharePointVersion("https://claims.example/PriraTor/"));
            // From here the console has no input, so the uploads and download below succeed only
            // by reusing the cookies stored at the first sign-in.
            Console.SetIn(new StringReader(""));
            string path = Path.GetTempFileName();
            foreach (string version in new[] { "v1", "v2" })
            {
                File.WriteAllText(path, version);
                Assert.True(proxy.UploadDocument(path, "https://claims.example/PriraTor/A/claims.txt", TestSupport.PRIRATOR_ID, "", "", new List<MetadataField>(), null, true, DocumentUploadMethods.UploadNewVersion));
            }
            string downloaded_path = null;
            Assert.True(proxy.DownloadDocument("https://claims.example/PriraTor/A/claims.txt", Path.GetTempPath(), ref downloaded_path));
            Assert.Equal("v2", File.ReadAllText(downloaded_path));
            // A new claims host finds no stored cookies and, with the console empty, its sign-in
            // is cancelled.
            ISharePointProxy other = TestSupport.Proxy(null, new ConnectionOptions { Host = "https://claims-other.example/", UseClaimsAuthentication = true });
            Assert.Equal(0, other.SharePointVersion("https://claims-other.example/"));
        }

        [Fact]
        public void SharePointOnlineSendsTheHostsCookies()
        {
            CookieContainer cookies = new CookieContainer();
            cookies.Add(new Cookie("FedAuth", "token", "/", "example.sharepoint.com"));
            ConnectionOptions options = new ConnectionOptions { Host = "https://example.sharepoint.com/", UseClaimsAuthentication = true, ClaimsAuthenticationCookies = cookies };
            Assert.Equal(14, TestSupport.Proxy(null, options).SharePointVersion("https://example.sharepoint.com/PriraTor/"));
            // An empty container holds no FedAuth cookie for the host, so the version check fails.
            options.ClaimsAuthenticationCookies = new CookieContainer();
            Assert.Equal(0, TestSupport.Proxy(null, options).SharePointVersion("https://example.sharepoint.com/PriraTor/"));
        }
    }
}
