/*
 * Uploads temporary local files through the proxy into folder A of the library on one host, then
 * checks each result from two sides: the list item the farm holds, read with TestSupport.Item, and
 * the bytes DownloadDocument returns. The facts cover a new document with content type, metadata
 * and permissions, a repeat upload kept as a new version or replacing the item, and uploads whose
 * later steps fail.
 */
using SharePoint.Interfaces;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace SharePoint.Connectors.SP2010.Tests
{
    public class UploadTests
    {
        private const string HOST = "http://upload.example/";
        /// <summary>
        /// A taxonomy value with the -1;# prefix; the hidden companion field is expected to hold it
        /// without the leading -1;.
        /// </summary>
        private const string TERM = "-1;#Budget|f136509c-32b2-4291-ab09-873b6ce8eab0";
        /// <summary>
        /// xUnit builds a new class instance for each fact, so each fact gets its own initialised
        /// proxy for the same host.
        /// </summary>
        private readonly ISharePointProxy _proxy = TestSupport.Proxy(HOST);

        private static string LocalFile(params byte[] content)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, content);
            return path;
        }

        private bool Upload(string name, byte[] content, string content_type, List<MetadataField> fields, DocumentPermission[] permissions, DocumentUploadMethods upload_method = DocumentUploadMethods.UploadNewVersion)
        {
            return _proxy.UploadDocument(LocalFile(content), HOST + "PriraTor/A/" + name, TestSupport.PRIRATOR_ID, content_type, "", fields, permissions, true, upload_method);
        }

        private byte[] Download(string name)
        {
            string downloaded_path = null;
            // DownloadDocument writes into the temp directory and hands back the local file name
            // through the ref argument.
            Assert.True(_proxy.DownloadDocument(HOST + "PriraTor/A/" + name, Path.GetTempPath(), ref downloaded_path));
            return File.ReadAllBytes(downloaded_path);
        }

        [Fact]
        public void NewDocumentGetsContentTypeMetadataAndPermissions()
        {
            // All 256 byte values, so the round trip shows the content passes unaltered.
            byte[] content = Enumerable.Range(0, 256).Select(b => (byte)b).ToArray();
            List<MetadataField> fields = new List<MetadataField>
            {
                new MetadataField { Name = "Project Code", Value = "P-7", Type = "Text" },
                new MetadataField { Name = "Keywords", Value = TERM, Type = "TaxonomyFieldType" }
            };
            DocumentPermission[] permissions =
            {
                new DocumentPermission { GroupName = "owners", RoleNames = new[] { "Full Control" } },
                new DocumentPermission { MemberName = "EXAMPLE\\carol", RoleNames = new[] { "read", "Contribute" } }
            };
            Assert.True(Upload("plan.bin", content, "Project Document", fields, permissions));
            XElement item = TestSupport.Item("upload.example", "/PriraTor/A/plan.bin");
            Assert.Equal("0x010100A1B2C3D4E5F60718293A4B5C6D7E8F90", (string)item.Attribute("ContentTypeId"));
            Assert.Equal("P-7", (string)item.Attribute("Project_x0020_Code"));
            Assert.Equal(TERM, (string)item.Attribute("Keywords"));
            Assert.Equal(TERM.Replace("-1;", ""), (string)item.Attribute("Keywords_0"));
            // Names come back in the server's spelling: the group and the role read gain capitals
            // and the member login becomes a display name, with roles kept in the order given.
            Assert.Equal(new[] { "Owners:Full Control", "Carol Clerk:Read;Contribute" }, item.Elements("RoleAssignment").Select(r => r.Attribute("Principal").Value + ":" + r.Attribute("Roles").Value));
            // The upload must not leave the file checked out.
            Assert.False(_proxy.GetDocumentInfo(TestSupport.PRIRATOR_ID, HOST + "PriraTor/A/plan.bin").IsCheckedOut);
            Assert.Equal(content, Download("plan.bin"));
        }

        [Fact]
        public void ExistingDocumentGetsNewVersionOrIsReplaced()
        {
            List<MetadataField> fields = new List<MetadataField> { new MetadataField { Name = "Region", Value = "South", Type = "Choice" } };
            Assert.True(Upload("notes.txt", new byte[] { 1 }, "", fields, null));
            Assert.True(Upload("notes.txt", new byte[] { 2 }, "", new List<MetadataField>(), null));
            Assert.Equal(new byte[] { 2 }, Download("notes.txt"));
            // The version upload sent no fields, yet Region from the first upload survives.
            Assert.Equal("South", (string)TestSupport.Item("upload.example", "/PriraTor/A/notes.txt").Attribute("Region"));
            Assert.False(_proxy.GetDocumentInfo(TestSupport.PRIRATOR_ID, HOST + "PriraTor/A/notes.txt").IsCheckedOut);

            Assert.True(Upload("notes.txt", new byte[] { 3 }, "", new List<MetadataField>(), null, DocumentUploadMethods.ReplaceDocument));
            Assert.Equal(new byte[] { 3 }, Download("notes.txt"));
            // After ReplaceDocument the earlier metadata is gone, so Region is absent.
            Assert.Null(TestSupport.Item("upload.example", "/PriraTor/A/notes.txt").Attribute("Region"));
        }

        [Fact]
        public void FailingPermissionOrMetadataStepDeletesTheNewUpload()
        {
            List<MetadataField> no_fields = new List<MetadataField>();
            DocumentPermission[] Group(string group_name, string role_name) => new[] { new DocumentPermission { GroupName = group_name, RoleNames = new[] { role_name } } };
            // Each of these uploads fails at a different later step: an unknown role, an unknown
            // group, an unknown content type, and a field the list lacks.
            Assert.False(Upload("a.txt", new byte[] { 1 }, "", no_fields, Group("Owners", "Design")));
            Assert.False(Upload("b.txt", new byte[] { 1 }, "", no_fields, Group("Nobody", "Read")));
            Assert.False(Upload("c.txt", new byte[] { 1 }, "Invoice", no_fields, null));
            Assert.False(Upload("d.txt", new byte[] { 1 }, "", new List<MetadataField> { new MetadataField { Name = "Budget", Value = "1", Type = "Number" } }, null));
            // No file is left in the folder, so every failed upload was deleted after its failing
            // step.
            Assert.Empty(_proxy.GetSubNodes(HOST + "PriraTor/A", false, true).Where(n => n.Type == SPNodeType.File));
        }
    }
}
