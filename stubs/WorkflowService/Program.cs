// Stand-in for SharePoint's workflow web service (/_vti_bin/workflow.asmx, SOAP 1.1): serves
// the workflow templates of the stand-in farm (stubs/farm.xml) and "starts" a workflow by
// printing it. Usage: WorkflowService http://127.0.0.1:PORT/
using Microsoft.SharePoint.Client;
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace WorkflowService
{
    public static class Program
    {
        private static readonly XNamespace SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace WORKFLOW = "http://schemas.microsoft.com/sharepoint/soap/workflow/";

        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Workflow service listening on {0}", args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                XElement answer;
                try
                {
                    answer = Answer(context.Request);
                    context.Response.StatusCode = 200;
                }
                catch (Exception ex)
                {
                    answer = new XElement(SOAP + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", ex.Message));
                    context.Response.StatusCode = 500;
                }
                byte[] body = Encoding.UTF8.GetBytes(new XElement(SOAP + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SOAP), new XElement(SOAP + "Body", answer)).ToString(SaveOptions.DisableFormatting));
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// The body of the answer to one call; throws for anything it does not serve.
        /// </summary>
        private static XElement Answer(HttpListenerRequest request)
        {
            if (!request.Url.AbsolutePath.EndsWith("/_vti_bin/workflow.asmx", StringComparison.OrdinalIgnoreCase))
                throw new Exception("No service at " + request.Url.AbsolutePath);
            XElement call = XElement.Load(request.InputStream).Element(SOAP + "Body").Elements().First();
            string item = (string)call.Element(WORKFLOW + "item");
            lock (Farm.Sync)
            {
                XElement list = Farm.Walk(Farm.For(request.Url.Authority), Uri.UnescapeDataString(new Uri(item).AbsolutePath)).LastOrDefault(e => e.Name == "List") ?? throw new Exception("No list holds " + item);
                if (call.Name == WORKFLOW + "GetTemplatesForItem")
                {
                    return new XElement(WORKFLOW + "GetTemplatesForItemResponse", new XElement(WORKFLOW + "GetTemplatesForItemResult", new XElement(WORKFLOW + "TemplateData", new XElement(WORKFLOW + "WorkflowTemplates",
                        list.Elements("WorkflowTemplate").Select(t => new XElement(WORKFLOW + "WorkflowTemplate", t.Attribute("Name"), t.Attribute("Description"),
                            new XElement(WORKFLOW + "WorkflowTemplateIdSet", t.Attribute("TemplateId"), t.Attribute("BaseId")),
                            new XElement(WORKFLOW + "AssociationData", new XElement(WORKFLOW + "string", (string)t.Element("AssociationData")))))))));
                }
                if (call.Name == WORKFLOW + "StartWorkflow")
                {
                    Guid template_id = new Guid((string)call.Element(WORKFLOW + "templateId"));
                    XElement template = list.Elements("WorkflowTemplate").FirstOrDefault(t => new Guid((string)t.Attribute("TemplateId")) == template_id) ?? throw new Exception("The list holds no workflow template " + template_id);
                    // Unlike the real service, no workflow instance is made. The template is
                    // looked up only for its name, and the parameters are printed as sent.
                    Console.WriteLine("Started workflow '{0}' on {1} with parameters {2}", (string)template.Attribute("Name"), item, string.Concat(call.Element(WORKFLOW + "workflowParameters").Nodes()));
                    return new XElement(WORKFLOW + "StartWorkflowResponse", new XElement(WORKFLOW + "StartWorkflowResult"));
                }
            }
            throw new Exception("Unknown call " + call.Name);
        }
    }
}
