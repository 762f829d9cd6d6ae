/*
 * Builds a column description from a SharePoint field XML element and fills the inherited
 * SPColumnBase fields. It reads known attributes first. It then reads managed-metadata GUIDs from
 * a Customization block, choice values from CHOICES, and the default value from Default. Child
 * lookups use the element's default namespace. A malformed GUID or integer throws from the
 * constructor.
 */
using PriraTor.PluginUtils.Common;
using SharePoint.Interfaces;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace SharePoint.Connectors.SP2010
{
    class SPColumn : SPColumnBase
    {
        internal SPColumn(XElement column, PluginLogger logger)
        {
            // In the interest of easier code, elements are stored as namespace + element name
            string ns = column.GetDefaultNamespace().NamespaceName;
            // One XName is reused for every child lookup below. Each is built in the element's
            // default namespace, so children in another namespace are not found.
            XName name = null;
            // Debug output the XElement
            string element = column.ToString(SaveOptions.DisableFormatting);
            // Logs the whole element unformatted on a single line at detail level.
            logger.LogInfoDetail($"XElement={element}");

            // Grab column attributes
            foreach (XAttribute attribute in column.Attributes())
            {
                // Matching is on local name and is case sensitive. Unlisted attributes such as
                // Sealed or ReadOnly are ignored, and fields whose attribute is absent are not
                // assigned here.
                switch (attribute.Name.LocalName)
                {
                    case "Type":
                        type = attribute.Value;
                        break;
                    case "Name":
                        this.name = attribute.Value;
                        break;
                    case "StaticName":
                        staticName = attribute.Value;
                        break;
                    case "Description":
                        description = attribute.Value;
                        break;
                    case "DisplayName":
                        displayName = attribute.Value;
                        break;
                    case "Group":
                        group = attribute.Value;
                        break;
                    case "Hidden":
                        // Any value other than "TRUE" in some casing, such as "False" or "1",
                        // gives false.
                        hidden = (attribute.Value.ToUpper() == "TRUE") ? true : false;
                        break;
                    case "Format":
                        format = attribute.Value;
                        break;
                    case "ID":
                        // Guid.Parse accepts forms like "{guid}" with or without braces. Malformed
                        // text throws FormatException.
                        id = Guid.Parse(attribute.Value);
                        break;
                    case "Required":
                        this.required = (attribute.Value.ToUpper() == "TRUE") ? true : false;
                        break;
                    case "MaxLength":
                        // Non-numeric or out-of-range text makes int.Parse throw.
                        maxLength = int.Parse(attribute.Value);
                        break;
                    case "List":
                        lookupListId = attribute.Value;
                        break;
                    case "ShowField":
                        lookupListName = attribute.Value;
                        break;
                }
            }

            // Collect customization for column - XML looks like:
            // <Customization>
            //    <ArrayOfProperty>
            //        <Property>
            //            <Name>TermSetId</Name>
            //            <Value xsi:type="xsd:string">{guid}</Value>
            //        </Property>
            //        <Property>
            //            <Name>SspId</Name>
            //            <Value xsi:type="xsd:string">{guid}</Value>
            //        </Property>
            //        <Property>
            //            <Name>AllowMultipleValues</Name>
            //            <Value xsi:type="xsd:boolean">true</Value>
            //        </Property>
            //    </ArrayOfProperty>
            //</Customization>
            name = XName.Get("Customization", ns);
            XElement customization_element = column.Element(name);
            if (customization_element != null)
            {
                name = XName.Get("ArrayOfProperty", ns);
                // Expects Customization to hold an ArrayOfProperty element whose children are
                // Property elements, each with Name and Value.
                foreach (XElement arrayOfProperty_element in customization_element.Element(name).Elements())
                {
                    name = XName.Get("Name", ns);
                    XElement nameElement = arrayOfProperty_element.Element(name);
                    name = XName.Get("Value", ns);
                    XElement valueElement = arrayOfProperty_element.Element(name);

                    if ((nameElement != null) && (valueElement != null))
                    {
                        // Names are compared upper-cased, so "SspId" and "SSPID" both match. Other
                        // properties, such as AllowMultipleValues, are skipped.
                        switch (nameElement.Value.ToUpper())
                        {
                            case "SSPID":
                                SspId = Guid.Parse(valueElement.Value);
                                break;

                            case "TERMSETID":
                                TermSetId = Guid.Parse(valueElement.Value);
                                break;

                            case "TEXTFIELD":
                                TextField = Guid.Parse(valueElement.Value);
                                break;
                        }
                    }
                }
            }

            // Get CHOICE values - these look like:
            //  <CHOICE>Alabama</CHOICE>
            //  <CHOICE>Arizona</CHOICE>
            //  <CHOICE>Arkansas</CHOICE>
            choices = new List<string>();
            // choices is always a list and stays empty without a CHOICES element. XML names are
            // case sensitive, so the element must be spelled upper case here, unlike Default.
            name = XName.Get("CHOICES", ns);
            XElement choices_element = column.Element(name);
            if (choices_element != null)
            {
                foreach (XElement choice_element in choices_element.Elements())
                {
                    // Each child's text is added in document order, whatever the child element is
                    // named.
                    choices.Add(choice_element.Value);
                }
            }

            // Get DEFAULT - this looks like:
            // <Default>Default description</Default>
            name = XName.Get("Default", ns);
            XElement default_element = column.Element(name);
            // A missing Default element gives an empty string rather than null.
            defaultValue = (default_element != null) ? (default_element.Value) : "";
        }
   }
}
