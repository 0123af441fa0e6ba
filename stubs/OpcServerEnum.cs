// Stand-in for the server enumeration of the outside OPC client library (namespace
// Fenvovo.ClientAce.OpcCmn): the servers come from standin.xml.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;

namespace Fenvovo.ClientAce.OpcCmn
{
    /// <summary>
    /// The component categories a server registers under. CATID_DA10Server is the same category
    /// as OpcDataAccessVariantCategory.
    /// </summary>
    public enum ServerCategory
    {
        OpcDataAccessVariantCategory = 1,
        CATID_DA10Server = OpcDataAccessVariantCategory,
        OpcDataAccessAutomationCategory = 2,
        OpcAlarmAndEventsCategory = 3,
        OpcBatchCategory = 4,
        OpcUaCategory = 5,
        CATID_XMLDARegistered = 6
    }

    public enum WinStoreLocation
    {
        CurrentUser,
        LocalMachine
    }

    public class ServerIdentifier
    {
        private readonly string m_Url;
        private readonly ServerCategory m_Category;

        public ServerIdentifier(string url, ServerCategory category)
        {
            m_Url = url;
            m_Category = category;
        }

        public string Url
        {
            get { return m_Url; }
        }

        public ServerCategory Category
        {
            get { return m_Category; }
        }
    }

    public class OpcServerEnum
    {
        /// <summary>
        /// One identifier per matching category of each server of the host. An unknown host
        /// throws, as an unreachable machine does.
        /// </summary>
        public void EnumComServer(string nodeName, bool returnAllServers, ServerCategory[] serverCategories, out ServerIdentifier[] servers)
        {
            XmlElement host = StandIn.FindHost(StandIn.Load(), nodeName);
            if (host == null)
            {
                throw new COMException("The RPC server is unavailable. (" + nodeName + ")", unchecked((int)0x800706BA));
            }

            List<ServerIdentifier> found = new List<ServerIdentifier>();
            foreach (XmlElement server in host.SelectNodes("Server"))
            {
                foreach (string name in server.GetAttribute("Categories").Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    ServerCategory category = (ServerCategory)Enum.Parse(typeof(ServerCategory), name);
                    if (returnAllServers || Array.IndexOf(serverCategories, category) >= 0)
                    {
                        found.Add(new ServerIdentifier(server.GetAttribute("Url"), category));
                    }
                }
            }
            servers = found.ToArray();
        }

        /// <summary>
        /// The certificate (DER) of the server's endpoint.
        /// </summary>
        public void getCertificateForEndpoint(string url, string securityPolicyUri, byte messageSecurityMode, out byte[] certificate)
        {
            XmlElement server = StandIn.FindServer(StandIn.Load(), url);
            if (server == null || !server.HasAttribute("Certificate"))
            {
                throw new InvalidOperationException("No endpoint with " + securityPolicyUri + " at " + url);
            }
            certificate = Convert.FromBase64String(server.GetAttribute("Certificate"));
        }
    }
}
