using SharePoint.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace SharePoint.Connectors.SP2010.Tests
{
    /// <summary>
    /// One test a job of ServicesProxy_Class, each on a host of its own.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void ProgramRunsItsSampleCallsToTheEnd()
        {
            // Main is static and not public, so it is reached by reflection with an empty argument
            // array. The assertions below then check what its sample calls left in the farm: the
            // ProjectA folder and the ABC document set.
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
            ISharePointProxy proxy = TestSupport.Proxy("https://sharepoint.example/");
            Assert.True(proxy.DocumentFolderExists("http://sharepoint.example/PriraTor/Level 1/Level 2/ProjectA"));
            Assert.Equal("0x0120D520", (string)TestSupport.Item("sharepoint.example", "/document_site/DocumentSetLibrary/ABC").Attribute("ContentTypeId"));
        }

        [Fact]
        public void ContentTypesOfSiteAndLibrary()
        {
            ISharePointProxy proxy = TestSupport.Proxy("http://types.example/");
            // The content types of the site web come back in this order: Document, Document Set,
            // Project Document.
            Assert.Equal(new[] { "Document", "Document Set", "Project Document" }, proxy.GetContentTypes("http://types.example/").Select(c => c.Name));
            // A URL anywhere inside a library resolves to that library, and the out parameter gets
            // only the library's two types.
            Assert.True(proxy.GetContentTypes("http://types.example/document_site/DocumentSetLibrary/Test", out SPContentTypes library_types));
            Assert.Equal(new[] { "Document", "Document Set" }, library_types.Select(c => c.Name));
            Assert.Equal(4, proxy.GetContentType("http://types.example/", "0x010100A1B2C3D4E5F60718293A4B5C6D7E8F90").Columns.Count);
            // The lower-case id still matches "Document Set", and a library URL still reaches the
            // site's types.
            Assert.Equal("Document Set", proxy.GetContentType("http://types.example/PriraTor/", "0x0120d520").Name);
            // A URL that names no library gives false rather than throwing, while an unknown
            // content type id throws.
            Assert.False(proxy.GetContentTypes("http://types.example/Missing/", out library_types));
            Assert.Throws<SharePointProxyException>(() => proxy.GetContentType("http://types.example/", "0x0999"));
        }

        [Fact]
        public void ColumnsOfSiteAndLibrary()
        {
            ISharePointProxy proxy = TestSupport.Proxy("http://columns.example/");
            // The columns of the document_site web include Title.
            Assert.Equal(new[] { "Title", "Project Code", "Region", "Keywords" }, proxy.GetColumns("http://columns.example/document_site/").Select(c => c.DisplayName));
            // The PriraTor list, reached from its folder A, lists its three columns without Title.
            Assert.Equal(new[] { "Project Code", "Region", "Keywords" }, proxy.GetColumns("http://columns.example/PriraTor/A").Select(c => c.DisplayName));
            // RawName is the internal name, so the column shown as Keywords has RawName
            // Keywords_0.
            Assert.Equal("Keywords_0", proxy.GetColumnById("http://columns.example/", new Guid("742eaaad-7f20-4b3d-951e-8b5c1c10b976")).RawName);
            Assert.Equal("Region", proxy.GetColumnById("http://columns.example/PriraTor/", new Guid("b566b6f9-a464-4992-b357-f124f64244c0")).RawName);
            // The same Region id that was found from PriraTor gives null from DocumentSetLibrary.
            Assert.Null(proxy.GetColumnById("http://columns.example/document_site/DocumentSetLibrary/", new Guid("b566b6f9-a464-4992-b357-f124f64244c0")));
            Assert.Null(proxy.GetColumns("http://columns.example/Missing/"));
        }

        [Fact]
        public void SubNodesOfWebAndFolder()
        {
            ISharePointProxy proxy = TestSupport.Proxy("http://nodes.example/");
            // With the flags (true, false) the root web gives its library first and then its
            // subsite.
            SPNode[] web_nodes = proxy.GetSubNodes("http://nodes.example/", true, false);
            Assert.Equal(new[] { "PriraTor:Library", "Document Site:Site" }, web_nodes.Select(n => n.Name + ":" + n.Type));
            // The subsite URL comes back without a trailing slash.
            Assert.Equal("http://nodes.example/document_site", web_nodes[1].URL);
            // With the flags (false, true) the same web gives a single node.
            Assert.Single(proxy.GetSubNodes("http://nodes.example/", false, true));
            SPNode[] folder_nodes = proxy.GetSubNodes("http://nodes.example/PriraTor/", false, true);
            // In a library, folders come before files, and each node's URL is the folder URL plus
            // the node name.
            Assert.Equal(new[] { "A:Folder", "Scanned Documents:Folder", "Report.txt:File" }, folder_nodes.Select(n => n.Name + ":" + n.Type));
            Assert.Equal("http://nodes.example/PriraTor/Report.txt", folder_nodes[2].URL);
            // With both flags false, folder A gives only its subfolder B, named by its
            // server-relative path.
            Assert.Equal("/PriraTor/A/B", proxy.GetSubNodes("http://nodes.example/PriraTor/A", false, false).Single().ServerRelativeURL);
            Assert.Null(proxy.GetSubNodes("http://nodes.example/PriraTor/Missing", false, false));
        }

        [Fact]
        public void FieldValuesFromListAndUserInfoList()
        {
            ISharePointProxy proxy = TestSupport.Proxy("http://values.example/");
            List<string> names = new List<string>();
            List<string> ids = new List<string>();
            // The list id is given in braces and upper case. Names are the items' Title values,
            // and ids are the item ids as strings.
            Assert.True(proxy.GetFieldValuesFromList("http://values.example/", "{ABCB10EE-4400-4A19-880D-42CF6FC23300}", "Title", ref names, ref ids));
            Assert.Equal(new[] { "North", "South" }, names);
            Assert.Equal(new[] { "1", "2" }, ids);
            // Asking for a field the list does not have gives false.
            Assert.False(proxy.GetFieldValuesFromList("http://values.example/", "{ABCB10EE-4400-4A19-880D-42CF6FC23300}", "Budget", ref names, ref ids));

            // Each call gets fresh lists, so the results of one call never mix with another's.
            List<string> UserInfo(bool get_users, bool get_groups, string user_group)
            {
                List<string> user_names = new List<string>();
                List<string> user_ids = new List<string>();
                Assert.True(proxy.GetFieldValuesFromUserInfoList("http://values.example/", get_users, get_groups, user_group, ref user_names, ref user_ids));
                return user_names;
            }
            // With both flags on, each group is followed by its users. Bob Builder, who is also in
            // Members (see the call with that group below), is listed only once, under Owners.
            Assert.Equal(new[] { "Owners", "Alice Admin", "Bob Builder", "Members", "Carol Clerk" }, UserInfo(true, true, null));
            Assert.Equal(new[] { "Owners", "Members" }, UserInfo(false, true, null));
            // Naming a group limits the users to that group's members.
            Assert.Equal(new[] { "Bob Builder", "Carol Clerk" }, UserInfo(true, false, "Members"));
            // An empty group name gives every site user once: Alice, Bob and Carol.
            Assert.Equal(new[] { "Alice Admin", "Bob Builder", "Carol Clerk" }, UserInfo(true, false, ""));
            // The group name is matched with case, so "members" finds nothing and the call gives
            // false.
            Assert.False(proxy.GetFieldValuesFromUserInfoList("http://values.example/", true, false, "members", ref names, ref ids));
        }

        [Fact]
        public void LibrariesAndFoldersAreFound()
        {
            ISharePointProxy proxy = TestSupport.Proxy("http://libraries.example/");
            // The %20 in the URL is decoded before the folder is looked up.
            Assert.True(proxy.DocumentFolderExists("http://libraries.example/PriraTor/Scanned%20Documents"));
            // A file URL is not a folder.
            Assert.False(proxy.DocumentFolderExists("http://libraries.example/PriraTor/Report.txt"));
            // The library name matches regardless of case: priratOR finds PriraTor.
            Assert.True(proxy.DocumentLibraryExists("http://libraries.example/priratOR/A"));
            // The root web URL is not a library.
            Assert.False(proxy.DocumentLibraryExists("http://libraries.example/"));
            // The library at HiddenDocuments does not count.
            Assert.False(proxy.DocumentLibraryExists("http://libraries.example/HiddenDocuments/"));
            SPListBase library = proxy.DocumentLibraryFromURL("http://libraries.example/document_site/DocumentSetLibrary/Test");
            // ID is the list's Guid as a lower-case string, and RootFolder is the library's folder
            // name without slashes.
            Assert.Equal(new[] { "cc4018e9-5f26-4ab7-83e3-09c391ba861b", "Document Set Library", "DocumentSetLibrary" }, new[] { library.ID, library.Title, library.RootFolder });
            Assert.Null(proxy.DocumentLibraryFromURL("http://libraries.example/document_site/"));
            // The library is found by its server-relative folder even when the folder is given
            // with leading and trailing slashes.
            Assert.Equal(TestSupport.PRIRATOR_ID, proxy.GetDocumentLibraryID("http://libraries.example/", "/PriraTor/"));
            // A folder that matches no library gives an empty string, not null.
            Assert.Equal("", proxy.GetDocumentLibraryID("http://libraries.example/", "MasterPages"));
        }

        [Fact]
        public void DocumentInfoAndMetaInfo()
        {
            ISharePointProxy proxy = TestSupport.Proxy("http://info.example/");
            // The returned URL is the full URL that was asked for, and a fresh file is not checked
            // out.
            SPFileBase info = proxy.GetDocumentInfo(TestSupport.PRIRATOR_ID, "http://info.example/PriraTor/Report.txt");
            Assert.Equal("http://info.example/PriraTor/Report.txt", info.URL);
            Assert.False(info.IsCheckedOut);
            Assert.Null(proxy.GetDocumentInfo(TestSupport.PRIRATOR_ID, "http://info.example/PriraTor/Missing.txt"));
            Assert.NotNull(proxy.GetDocumentMetaInfo("http://info.example/PriraTor/Report.txt"));
            // A web URL names no file, so the meta information call throws instead of returning
            // null.
            Assert.Throws<SharePointProxyException>(() => proxy.GetDocumentMetaInfo("http://info.example/"));
        }

        [Fact]
        public void FoldersAndDocumentSetsAreCreated()
        {
            ISharePointProxy proxy = TestSupport.Proxy("http://create.example/");
            // Every missing level is made: New under A and then Deeper under New.
            Assert.True(proxy.CreateFolders("http://create.example/PriraTor/A/New/Deeper/"));
            // The new folder's item takes the folder name as its Title.
            Assert.Equal("New", (string)TestSupport.Item("create.example", "/PriraTor/A/New").Attribute("Title"));
            Assert.True(proxy.DocumentFolderExists("http://create.example/PriraTor/A/New/Deeper"));
            // The root URL has no library to hold a folder, and a missing library fails too; both
            // give false.
            Assert.False(proxy.CreateFolders("http://create.example/"));
            Assert.False(proxy.CreateFolders("http://create.example/Missing/X"));
            Assert.True(proxy.CreateDocumentSet("http://create.example/PriraTor/A/New/Set", "Document Set"));
            // The content type is chosen by name: "Document Set" gives id 0x0120D520 on the new
            // item.
            Assert.Equal("0x0120D520", (string)TestSupport.Item("create.example", "/PriraTor/A/New/Set").Attribute("ContentTypeId"));
            Assert.Throws<SharePointProxyException>(() => proxy.CreateDocumentSet("http://create.example/PriraTor/A/New/Set", "Document Set"));
            // A content type name the library does not have also throws.
            Assert.Throws<SharePointProxyException>(() => proxy.CreateDocumentSet("http://create.example/PriraTor/Other", "Project Set"));
        }

        [Fact]
        public void DocumentIsDownloaded()
        {
            ISharePointProxy proxy = TestSupport.Proxy("http://download.example/");
            string downloaded_path = null;
            // downloaded_path is set to the file written under the given folder. Its text is read
            // back to compare the contents.
            Assert.True(proxy.DownloadDocument("http://download.example/PriraTor/Report.txt", Path.GetTempPath(), ref downloaded_path));
            Assert.Equal("Quarterly report\n", File.ReadAllText(downloaded_path));
            // A missing file gives false rather than throwing.
            Assert.False(proxy.DownloadDocument("http://download.example/PriraTor/Missing.txt", Path.GetTempPath(), ref downloaded_path));
        }

        [Fact]
        public void CheckOutCheckInAndDelete()
        {
            ISharePointProxy proxy = TestSupport.Proxy("http://checkout.example/");
            string url = "http://checkout.example/PriraTor/Report.txt";
            Assert.True(proxy.CheckOutDocument(url));
            Assert.True(proxy.GetDocumentInfo(TestSupport.PRIRATOR_ID, url).IsCheckedOut);
            // A second check-out of a file already checked out gives false, and so does undoing a
            // check-out that is no longer held.
            Assert.False(proxy.CheckOutDocument(url));
            Assert.True(proxy.UnCheckOutDocument(url));
            Assert.False(proxy.UnCheckOutDocument(url));
            // Checking in a file that is not checked out gives false and fills error_message.
            Assert.False(proxy.CheckInDocument(url, "none held", out string error_message));
            Assert.NotEmpty(error_message);
            Assert.True(proxy.CheckOutDocument(url));
            // After a fresh check-out the check-in succeeds, and the file shows as not checked out
            // again.
            Assert.True(proxy.CheckInDocument(url, "checked", out error_message));
            Assert.False(proxy.GetDocumentInfo(TestSupport.PRIRATOR_ID, url).IsCheckedOut);
            Assert.True(proxy.DeleteDocument(TestSupport.PRIRATOR_ID, url));
            Assert.Null(proxy.GetDocumentInfo(TestSupport.PRIRATOR_ID, url));
            // Once the file is gone, GetDocumentInfo gives null and a second delete gives false.
            Assert.False(proxy.DeleteDocument(TestSupport.PRIRATOR_ID, url));
        }

        [Fact]
        public void UtilitiesOfThePlugIn()
        {
            ISharePointProxy plug_in = TestSupport.Proxy("http://misc.example/");
            // The cast is needed because ExtractFileName is reached on the class, not through the
            // interface.
            ServicesProxy_Class proxy = (ServicesProxy_Class)plug_in;
            Assert.Equal(14, plug_in.SharePointVersion("http://misc.example/PriraTor/"));
            WebUrl weburl = plug_in.WebUrlFromPageUrl("http://misc.example/Document_Site/DocumentSetLibrary/My%20File.txt");
            // "Document_Site" in the page URL still gives the web's own path, document_site.
            // FileUrl is decoded and relative to that web, and ListRootFolder is its first
            // segment.
            Assert.Equal(new[] { "http://misc.example/document_site", "DocumentSetLibrary/My File.txt", "DocumentSetLibrary" }, new[] { weburl.SiteUrl, weburl.FileUrl, weburl.ListRootFolder });
            // The file ref is the decoded server-relative path.
            Assert.Equal("/PriraTor/My File.txt", plug_in.GetFileRefFromURL("http://misc.example/PriraTor/My%20File.txt"));
            // A valid date string comes back unchanged: 2011-08-03T23:30:29 gives
            // 2011-08-03T23:30:29.
            Assert.True(plug_in.FormatDateTimeString("2011-08-03T23:30:29", out string formatted_value));
            Assert.Equal("2011-08-03T23:30:29", formatted_value);
            // Text that is not a date gives false.
            Assert.False(plug_in.FormatDateTimeString("not a date", out formatted_value));
            // The name is the part after the last slash, or the whole string when there is no
            // slash.
            Assert.Equal("c.txt", proxy.ExtractFileName("a/b/c.txt"));
            Assert.Equal("c.txt", proxy.ExtractFileName("c.txt"));
            // The split is at the last slash, so "a/b/c" gives "a/b" and "c", and a string without
            // a slash gives an empty array.
            Assert.Equal(new[] { "a/b", "c" }, ServicesProxy_Class.SplitLastFolderFromURL("a/b/c"));
            Assert.Empty(ServicesProxy_Class.SplitLastFolderFromURL("abc"));
        }
    }
}
