/*
 * SOAP client for two operations of SharePoint's workflow web service: listing the templates that
 * can run on an item, and starting one. Each method passes its name and arguments to the base
 * class's Invoke and casts the first result to the XML node that the service returns. The
 * attributes give each call its SOAP action and namespace, with literal, wrapped messages. Url and
 * credentials must be set on the instance before either method is called.
 */
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;

namespace SharePoint.Connectors.SP2010.Workflow
{
    /// <summary>
    /// Client proxy of SharePoint's workflow web service (/_vti_bin/workflow.asmx).
    /// </summary>
    [WebServiceBinding(Name = "WorkflowSoap", Namespace = Workflow.NAMESPACE)]
    public class Workflow : SoapHttpClientProtocol
    {
        internal const string NAMESPACE = "http://schemas.microsoft.com/sharepoint/soap/workflow/";

        /// <summary>
        /// The TemplateData element: the workflow templates that can run on the item.
        /// </summary>
        [SoapDocumentMethod(NAMESPACE + "GetTemplatesForItem", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetTemplatesForItem(string item)
        {
            // Invoke returns the response's values in order, and element 0 is the method's return
            // value.
            return (XmlNode)Invoke("GetTemplatesForItem", new object[] { item })[0];
        }

        [SoapDocumentMethod(NAMESPACE + "StartWorkflow", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode StartWorkflow(string item, Guid templateId, XmlNode workflowParameters)
        {
            // Invoke maps the array to the method's parameters by position, so this order must
            // match the signature.
            return (XmlNode)Invoke("StartWorkflow", new object[] { item, templateId, workflowParameters })[0];
        }
    }
}
