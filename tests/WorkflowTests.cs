/*
 * Runs the workflow service program in-process on a free loopback port, once per test class
 * through a static field, and checks that the proxy lists the library's workflow templates and
 * starts one by name.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SharePoint.Connectors.SP2010.Tests
{
    public class WorkflowTests
    {
        private static readonly string _host = StartService();

        /// <summary>
        /// Starts the stand-in workflow service on a free loopback port; the proxy's Host points at it.
        /// </summary>
        private static string StartService()
        {
            // Binding to port 0 lets the system choose a free port, which is read and then
            // released for the service to take.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string host = "http://127.0.0.1:" + port + "/";
            new Thread(() => WorkflowService.Program.Main(new[] { host })) { IsBackground = true }.Start();
            // Polls up to 100 times at 50 ms, about five seconds, until a connection succeeds; the
            // host is returned either way.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }
            return host;
        }

        [Fact]
        public void LibraryTemplatesAreListedAndStartedByName()
        {
            ServicesProxy_Class proxy = (ServicesProxy_Class)TestSupport.Proxy(_host);
            Assert.Equal(new[] { "Approval", "Collect Feedback" }, proxy.GetLibraryWorkflowTemplates(_host + "PriraTor/").Select(t => t.Name));
            // Template names match regardless of case; a name not among the templates gives false.
            Assert.True(proxy.StartWorkflow(_host + "PriraTor/Report.txt", "collect feedback"));
            Assert.False(proxy.StartWorkflow(_host + "PriraTor/Report.txt", "Three-state"));
        }
    }
}
