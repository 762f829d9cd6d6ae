using Microsoft.SharePoint.Client;
using PriraTor.PluginUtils.Common;
using SharePoint.Interfaces;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SharePoint.Connectors.SP2010.Tests
{
    internal static class TestSupport
    {
        internal const string PRIRATOR_ID = "430db52a-9879-47c9-af9e-84ca9fc68028";

        /// <summary>
        /// An initialised proxy, as Program joins it; each test takes a host of its own.
        /// </summary>
        internal static ISharePointProxy Proxy(string host, ConnectionOptions options = null)
        {
            ISharePointProxy proxy = new ServicesProxy_Class();
            proxy.Initialise(options ?? new ConnectionOptions { Host = host }, new PluginSettings(), new PluginLogger());
            return proxy;
        }

        /// <summary>
        /// The list item of a file or folder in the host's farm, as the server holds it.
        /// </summary>
        internal static XElement Item(string authority, string path)
        {
            return Farm.Find(Farm.For(authority), path, "File", "Folder").Element("Item");
        }
    }
}
