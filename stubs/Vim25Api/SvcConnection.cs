// Stand-in for the SvcConnection helper of VMware's vSphere Web Services client: instead of
// logging in to a vCenter server it loads the stand-in inventory vcenter.xml beside this assembly.
using System;
using System.IO;
using System.Net;
using System.Xml;

namespace Vim25Api
{
    public class SvcConnection
    {
        public enum ConnectionState
        {
            Connected,
            Disconnected
        }

        public SvcConnection(string svcRefVal)
        {
            State = ConnectionState.Disconnected;
        }

        public ConnectionState State { get; private set; }

        public ServiceContent ServiceContent { get; private set; }

        public VimService Service { get; private set; }

        internal XmlElement Inventory { get; private set; }

        public void Connect(string url, string username, string password, string proxyUsername, string proxyPassword, int timeout)
        {
            var document = new XmlDocument();
            // No server is contacted: url only has its host compared with the local file, and the
            // proxy credentials and timeout are ignored, unlike the SDK helper, which logs in to
            // the web service at url.
            document.Load(Path.Combine(Path.GetDirectoryName(typeof(SvcConnection).Assembly.Location), "vcenter.xml"));
            var inventory = document.DocumentElement;

            if (!string.Equals(new Uri(url).Host, inventory.GetAttribute("host"), StringComparison.OrdinalIgnoreCase))
            {
                throw new WebException("Unable to connect to the remote server " + url, WebExceptionStatus.ConnectFailure);
            }

            if (username != inventory.GetAttribute("user") || password != inventory.GetAttribute("password"))
            {
                throw new UnauthorizedAccessException("Login refused: incorrect user name or password.");
            }

            Inventory = inventory;
            Service = new VimService(inventory);
            ServiceContent = new ServiceContent
            {
                propertyCollector = new ManagedObjectReference { type = "PropertyCollector", Value = "propertyCollector" },
                perfManager = new ManagedObjectReference { type = "PerformanceManager", Value = "PerfMgr" }
            };
            State = ConnectionState.Connected;
        }

        public void Disconnect()
        {
            State = ConnectionState.Disconnected;
        }
    }
}
