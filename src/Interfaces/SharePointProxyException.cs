/*
 * Exception for connector failures. The three-argument form appends the URL to the message:
 * "Upload failed" with "/Shared Documents/a.docx" gives "Upload failed: /Shared Documents/a.docx".
 */
using System;

namespace SharePoint.Interfaces
{
    public class SharePointProxyException : Exception
    {
        public SharePointProxyException(string message) : base(message)
        {
        }

        public SharePointProxyException(string message, Exception inner_exception) : base(message, inner_exception)
        {
        }

        public SharePointProxyException(string message, string url, Exception inner_exception) : base(message + ": " + url, inner_exception)
        {
        }
    }
}
