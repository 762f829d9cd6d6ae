/*
 * Checks, from inline XML, how field and content type definitions become SPColumn and
 * SPContentType objects, how WebUrl splits a page address against its web, and how SPHelper
 * encodes column names. Each fact builds its input in place, so every expected value can be traced
 * from the markup to the asserted property.
 */
using PriraTor.PluginUtils.Common;
using SharePoint.Interfaces;
using System;
using System.Xml.Linq;
using Xunit;

namespace SharePoint.Connectors.SP2010.Tests
{
    /// <summary>
    /// The parsing and URL rules that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Used twice: in braces as the TEXTFIELD customization value, which must still yield this
        /// Guid, and as a field ID that GetColumnById must find.
        /// </summary>
        private const string TEXT_FIELD = "742eaaad-7f20-4b3d-951e-8b5c1c10b976";

        [Fact]
        public void ColumnReadsAttributesCustomizationChoicesAndDefault()
        {
            // Hidden='True' and Required='FALSE' both parse as booleans whatever their case,
            // MaxLength becomes the int 20, List maps to LookupListId and ShowField to
            // LookupListName.
            SPColumn column = new SPColumn(XElement.Parse("<Field ID='{b566b6f9-a464-4992-b357-f124f64244c0}' Name='Region' StaticName='RegionS' DisplayName='Sales Region' Description='Where' Type='Choice' Group='G' Hidden='True' Required='FALSE' MaxLength='20' List='{L}' ShowField='Title' Format='Dropdown'>"
                + "<Customization><ArrayOfProperty><Property><Name>sspid</Name><Value>f268eb81-be32-491d-a209-2f90b0a60c59</Value></Property><Property><Name>TEXTFIELD</Name><Value>{" + TEXT_FIELD + "}</Value></Property><Property><Name>TermSetId</Name></Property></ArrayOfProperty></Customization>"
                + "<CHOICES><CHOICE>North</CHOICE><CHOICE>North</CHOICE></CHOICES><Default>North</Default></Field>"), new PluginLogger());
            Assert.Equal(new object[] { "Region", "RegionS", "Sales Region", "Where", "Choice", "G", true, false, 20, "{L}", "Title", "Dropdown", "North" },
                new object[] { column.RawName, column.StaticName, column.DisplayName, column.Description, column.Type, column.Group, column.Hidden, column.Required, column.MaxLength, column.LookupListId, column.LookupListName, column.Format, column.DefaultValue });
            Assert.Equal(new Guid("b566b6f9-a464-4992-b357-f124f64244c0"), column.ID);
            Assert.Equal(new Guid("f268eb81-be32-491d-a209-2f90b0a60c59"), column.SspId);
            Assert.Equal(new Guid(TEXT_FIELD), column.TextField);
            // The TermSetId property has no Value element, so the column falls back to Guid.Empty
            // instead of failing.
            Assert.Equal(Guid.Empty, column.TermSetId);
            // Duplicate choices are kept, in document order.
            Assert.Equal(new[] { "North", "North" }, column.Choices);

            // The lower-case choices element is not read, since XML names are case-sensitive; with
            // no Default and no Hidden the column gives an empty string and false, not null.
            SPColumn plain = new SPColumn(XElement.Parse("<Field Name='Notes' Type='Note'><choices><CHOICE>x</CHOICE></choices></Field>"), new PluginLogger());
            Assert.Equal("", plain.DefaultValue);
            Assert.Empty(plain.Choices);
            Assert.False(plain.Hidden);
            // A malformed ID surfaces as a FormatException from the constructor instead of being
            // skipped.
            Assert.Throws<FormatException>(() => new SPColumn(XElement.Parse("<Field ID='not-a-guid' />"), new PluginLogger()));
        }

        [Fact]
        public void ContentTypeReadsItsColumnsAndFindsThemByNameOrId()
        {
            // The fields inherit the content type's XML namespace and are still read.
            SPContentType content_type = new SPContentType(XElement.Parse("<ContentType xmlns='http://schemas.microsoft.com/sharepoint/' ID='0x0101' Name='Report' Group='G'><Fields>"
                + "<Field ID='{b72082a5-ddd9-4be4-88ef-5359fa5f9a8c}' Name='Key_x0020_Words' DisplayName='Key Words' /><Field ID='{" + TEXT_FIELD + "}' Name='Key_0' DisplayName='Hidden' /></Fields></ContentType>"), new PluginLogger());
            Assert.Equal(new[] { "0x0101", "Report", "G" }, new[] { content_type.ID, content_type.Name, content_type.Group });
            Assert.Equal(2, content_type.Columns.Count);
            // GetColumnByName ignores case and matches either the display name or the encoded raw
            // name, as the next assertion shows.
            Assert.Equal("Key_x0020_Words", content_type.GetColumnByName("key words").RawName);
            Assert.Equal("Key Words", content_type.GetColumnByName("KEY_X0020_WORDS").DisplayName);
            Assert.Equal("Key_0", content_type.GetColumnById(new Guid(TEXT_FIELD)).RawName);
            Assert.Null(content_type.GetColumnByName("Missing"));
            // A content type without a Fields element yields an empty, non-null Columns
            // collection.
            Assert.Empty(new SPContentType(XElement.Parse("<ContentType ID='0x01' Name='Item' />"), new PluginLogger()).Columns);
        }

        [Fact]
        public void WebUrlSplitsThePageAtItsWeb()
        {
            WebUrl root = new WebUrl(new Uri("http://h.example/"), new Uri("http://h.example/"), new PluginLogger());
            Assert.Equal(new[] { "http://h.example", "", "" }, new[] { root.SiteUrl, root.FileUrl, root.ListRootFolder });
            // The web's trailing slash is dropped from SiteUrl; the rest of the page path becomes
            // FileUrl with %20 decoded to a space, + kept as it is and the trailing slash removed,
            // and its first segment is the list root folder.
            WebUrl page = new WebUrl(new Uri("http://h.example/sub/"), new Uri("http://h.example/sub/Lib/My%20Doc+1.txt/"), new PluginLogger());
            Assert.Equal(new[] { "http://h.example/sub", "Lib/My Doc+1.txt", "Lib" }, new[] { page.SiteUrl, page.FileUrl, page.ListRootFolder });
        }

        [Fact]
        public void ColumnNamesAreEncodedAsSharePointDoes()
        {
            Assert.Equal("Project_x0020_Code", SPHelper.EncodeColumnName("Project Code"));
            // Each character that is not kept becomes _x, its four-digit lower-case hex code and
            // an underscore: ( gives 0028, € gives 20ac, ) gives 0029, while the trailing _1 is
            // left unchanged.
            Assert.Equal("Cost_x0028__x20ac__x0029__1", SPHelper.EncodeColumnName("Cost(€)_1"));
        }
    }
}
