using PriraTor.PluginUtils.Common;
using SharePoint.Interfaces;
using System.Net;
using System.Text;

namespace SharePoint.Connectors.SP2010
{
    internal static class SPHelper
    {
        /// <summary>
        /// Joins two URL parts with exactly one '/' between them.
        /// </summary>
        internal static string UrlJoin(string first, string second)
        {
            return first.TrimEnd('/') + "/" + second.TrimStart('/');
        }

        /// <summary>
        /// The named user's credential, or the process's default network credentials when no user
        /// is named.
        /// </summary>
        internal static NetworkCredential CreateNetworkCredential(ConnectionOptions connection_options, PluginLogger logger)
        {
            if (string.IsNullOrEmpty(connection_options.UserName))
            {
                logger.LogInfoDetail("Using default network credentials");
                return CredentialCache.DefaultNetworkCredentials;
            }
            logger.LogInfoDetail("Using network credentials for {0}", connection_options.UserName);
            return new NetworkCredential(connection_options.UserName, connection_options.Password, connection_options.Domain);
        }

        /// <summary>
        /// SharePoint's internal-name encoding: each character that is not a letter, digit or '_'
        /// becomes _xHHHH_, so "Project Code" gives "Project_x0020_Code".
        /// </summary>
        internal static string EncodeColumnName(string column_name)
        {
            StringBuilder encoded = new StringBuilder();
            foreach (char c in column_name)
            {
                if (char.IsLetterOrDigit(c) || c == '_')
                    encoded.Append(c);
                else
                    encoded.AppendFormat("_x{0:x4}_", (int)c);
            }
            return encoded.ToString();
        }

        internal static string NonNull(this string value)
        {
            return value ?? "";
        }
    }
}
