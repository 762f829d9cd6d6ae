using PriraTor.PluginUtils.Common;
using System;

namespace SharePoint.Interfaces
{
    /// <summary>
    /// A page URL split at its web: the web's URL, and the page's path below it.
    /// </summary>
    public class WebUrl
    {
        public WebUrl(Uri web_url, Uri page_url, PluginLogger logger)
        {
            _siteUri = web_url;
            string web_path = Uri.UnescapeDataString(web_url.AbsolutePath).TrimEnd('/');
            string page_path = Uri.UnescapeDataString(page_url.AbsolutePath);
            _fileUrl = page_path.Substring(web_path.Length).Trim('/');
            _listRootFolder = _fileUrl.Split('/')[0];
            logger.LogInfoDetail("WebUrl: site '{0}', file '{1}'", SiteUrl, _fileUrl);
        }

        public Uri SiteUri { get { return _siteUri; } }

        /// <summary>
        /// The web's URL without a trailing '/'.
        /// </summary>
        public string SiteUrl { get { return _siteUri.AbsoluteUri.TrimEnd('/'); } }

        /// <summary>
        /// The page's decoded path below the web, without leading or trailing '/'; "" for the web
        /// itself.
        /// </summary>
        public string FileUrl { get { return _fileUrl; } }

        /// <summary>
        /// The first segment of FileUrl: the library's root folder, or "".
        /// </summary>
        public string ListRootFolder { get { return _listRootFolder; } }

        private Uri _siteUri;
        private string _fileUrl;
        private string _listRootFolder;
    }
}
