using PriraTor.PluginUtils.Common;
using SharePoint.Interfaces;
using System.Collections.Generic;
using System.Xml.Linq;

namespace SharePoint.Connectors.SP2010
{
    /// <summary>
    /// Content type built from its schema XML: ID, Name and Group attributes plus one column per
    /// child of Fields.
    /// </summary>
    class SPContentType : SPContentTypeBase
    {
        internal SPContentType(XElement content_type, PluginLogger logger)
        {
            // In the interest of easier code, elements are stored as namespace + element name
            string ns = content_type.GetDefaultNamespace().NamespaceName;

            columns = new List<SPColumnBase>();

            // Grab content type attributes
            foreach (XAttribute attribute in content_type.Attributes())
            {
                // Unknown attributes are ignored; a missing attribute leaves that member at its
                // default.
                switch(attribute.Name.LocalName)
                {
                    case "ID":
                        id = attribute.Value;
                        break;
                    case "Name":
                        name = attribute.Value;
                        break;
                    case "Group":
                        group = attribute.Value;
                        break;
                }
            }

            // Collect columns for content type - XML looks like:
            // <ContentType ID="0x" Name="abc" Group="-">
            //    <Fields>
            //       <Field ID="{guid}" Name="blah" StaticName="blah" DisplayName="blah" Type="Text" Required="FALSE" Sealed="TRUE" ReadOnly="FALSE">
            XName fields_element_name = XName.Get("Fields", ns);
            // A content type with no Fields element ends up with an empty column list, never null.
            XElement fields_elements = content_type.Element(fields_element_name);
            if (fields_elements != null)
            {
                foreach (XElement fields_element in fields_elements.Elements())
                {
                    SPColumnBase column = new SPColumn(fields_element, logger);
                    columns.Add(column);
                }
            }
        }
    }
}
