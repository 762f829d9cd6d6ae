/*
 * A console entry point that runs each SharePoint proxy operation once against sample URLs. It
 * creates a ServicesProxy_Class and initialises it with the host, default plugin settings and a
 * logger before any other call. Results are discarded, except the document library, whose ID is
 * passed on to GetDocumentInfo.
 */
using SharePoint.Interfaces;
using System.Collections.Generic;

namespace SharePoint.Connectors.SP2010
{
    class Program
    {
        static void Main(string[] args)
        {
            ISharePointProxy proxy = new ServicesProxy_Class();
            proxy.Initialise(new ConnectionOptions { Host = "https://sharepoint.example/" }, new PriraTor.PluginUtils.Common.PluginSettings(), new PriraTor.PluginUtils.Common.PluginLogger());

            // Sample call to the Site Content Type method
            proxy.GetContentTypes("https://sharepoint.example/");

            // Sample calls to the Sub Nodes method
            proxy.GetSubNodes("https://sharepoint.example/PriraTor/A/B/C", false, false);
            // The three GetSubNodes calls go from a deep path up to the site root, covering
            // nested, one-level and root URLs.
            proxy.GetSubNodes("https://sharepoint.example/PriraTor/", false, false);
            proxy.GetSubNodes("https://sharepoint.example/", false, false);
            // Sample call to the Get Field Values from List method
            List<string> field_names = new List<string>();
            List<string> field_values = new List<string>();
            // Both lists start empty and are passed by ref, so the proxy can fill or replace them.
            // The third argument is an empty string.
            proxy.GetFieldValuesFromList("http://sharepoint.example/", "{ABCB10EE-4400-4A19-880D-42CF6FC23300}", "", ref field_names, ref field_values);

            proxy.DocumentFolderExists("http://sharepoint.example/PriraTor/Scanned%20Documents");
            // The returned library's ID feeds the next call, so a null return would throw on
            // default_library.ID.
            SPListBase default_library = proxy.DocumentLibraryFromURL("http://sharepoint.example/document_site/DocumentSetLibrary/");
            proxy.GetDocumentInfo(default_library.ID, "http://sharepoint.example/document_site/DocumentSetLibrary/Test");
            proxy.CreateDocumentSet("http://sharepoint.example/document_site/DocumentSetLibrary/ABC", "Document Set");
           
            proxy.GetDocumentMetaInfo("http://sharepoint.example/document_site/DocumentSetLibrary/ABC");
            // Called before a document set is created at a URL under the same Level 1/Level 2
            // path.
            proxy.CreateFolders("http://sharepoint.example/PriraTor/Level 1/Level 2/");
            proxy.CreateDocumentSet("http://sharepoint.example/PriraTor/Level 1/Level 2/ProjectA", "Document Set");
        }
    }
}
