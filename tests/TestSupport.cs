using PriraTor.PluginUtils.Common;
using SharePoint.Interfaces;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SharePoint.Connectors.SP2010.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// An initialised proxy, as Program joins it; each test takes a host of its own.
        /// </summary>
        internal static ServicesProxy_Class Proxy(string host, ConnectionOptions options = null)
        {
            ServicesProxy_Class proxy = new ServicesProxy_Class();
            ((ISharePointProxy)proxy).Initialise(options ?? new ConnectionOptions { Host = host }, new PluginSettings(), new PluginLogger());
            return proxy;
        }
    }
}
