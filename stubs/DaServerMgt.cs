// Stand-in for the data access client of the outside OPC client library (namespace
// Fenvovo.ClientAce.OpcDaClient): it connects to, browses and reads the servers of standin.xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Fenvovo.ClientAce.OpcCmn;

namespace Fenvovo.ClientAce.OpcDaClient
{
    public enum ServerState
    {
        RUNNING,
        DISCONNECTED
    }

    public enum BrowseFilter
    {
        ALL,
        BRANCH,
        ITEM
    }

    public enum UserTokenType
    {
        Anonymous,
        UserName
    }

    /// <summary>
    /// UA message security modes; the callers compare them with a byte.
    /// </summary>
    public static class MessageSecurityMode
    {
        public const byte None = 1;
        public const byte Sign = 2;
        public const byte SignAndEncrypt = 3;
    }

    public abstract class UserIdentityToken
    {
        public abstract UserTokenType TokenType { get; }
    }

    public class UserIdentityTokenUserPassword : UserIdentityToken
    {
        public string UserName { get; set; }
        public string Password { get; set; }

        public override UserTokenType TokenType
        {
            get { return UserTokenType.UserName; }
        }
    }

    public class ConnectInfo
    {
        public ConnectInfo(string localeId, bool retryInitialConnection, bool retryAfterConnectionError, int timeout)
        {
            // This stub ignores its four arguments and only sets the security mode, to None. The
            // library's class keeps the locale, retry and timeout settings for the connection.
            MessageSecurityMode = OpcDaClient.MessageSecurityMode.None;
        }

        public string SecurityPolicyUri { get; set; }
        public byte MessageSecurityMode { get; set; }
        public byte[] ServerCertificate { get; set; }
        public byte[] ClientCertificate { get; set; }
        public byte[] ClientPrivateKey { get; set; }
        public WinStoreLocation CertificateStoreLocation { get; set; }
        public string CertificateStoreName { get; set; }
        public UserIdentityToken UserIdentity { get; set; }
    }

    public class ResultID
    {
        public static readonly ResultID S_OK = new ResultID(0, "S_OK", "");

        public ResultID(int code, string name, string description)
        {
            Code = code;
            Name = name;
            Description = description;
        }

        public int Code { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }

        public bool Succeeded
        {
            get { return Code >= 0; }
        }
    }

    public class OPCException : Exception
    {
        private readonly ResultID m_ResultID;

        public OPCException(int code, string name, string description) : base(description)
        {
            m_ResultID = new ResultID(code, name, description);
        }

        public ResultID ResultID
        {
            get { return m_ResultID; }
        }
    }

    public class ItemIdentifier
    {
        public ItemIdentifier(string itemName, string itemPath)
        {
            ItemName = itemName;
            ItemPath = itemPath;
        }

        public string ItemName { get; set; }
        public string ItemPath { get; set; }
    }

    public class ItemProperty
    {
        public int PropertyID { get; set; }
        public string Description { get; set; }
        public object Value { get; set; }
        public ResultID ResultID { get; set; }
    }

    public class ItemProperties
    {
        private readonly List<ItemProperty> m_Properties = new List<ItemProperty>();

        public List<ItemProperty> RequestedItemProperties
        {
            get { return m_Properties; }
        }
    }

    public class BrowseElement
    {
        public string Name { get; set; }
        public string ItemName { get; set; }
        public string ItemPath { get; set; }
        public bool IsItem { get; set; }
        public bool HasChildren { get; set; }
        public ItemProperties ItemProperties { get; set; }
    }

    /// <summary>
    /// One connection to one server of the stand-in data. Browse pages by the server's PageSize
    /// attribute; the continuation point is the index of the next element.
    /// </summary>
    public class DaServerMgt
    {
        public delegate void ServerStateChangedEventHandler(int clientHandle, ServerState state);
        public event ServerStateChangedEventHandler ServerStateChanged;

        private const string StatusItemName = "{C61808A5-ABCF-4fce-9A76-5E5F512F45C2}";
        private const string StatusItemPath = "ValidateServer.Status";
        private static readonly string[] PropertyDescriptions = { "", "Item Canonical DataType", "Item Value", "Item Quality", "Item Timestamp", "Item Access Rights" };

        private string m_Url;
        private int m_ClientHandle;
        private bool m_Connected;

        public bool IsConnected
        {
            get { return m_Connected; }
        }

        public void Connect(string url, int clientHandle, ref ConnectInfo connectInfo, out bool serverActive)
        {
            serverActive = false;
            XmlElement server = StandIn.FindServer(StandIn.Load(), url);
            if (server == null)
            {
                throw new OPCException(unchecked((int)0x80040154), "REGDB_E_CLASSNOTREG", "The server " + url + " is not known on this machine.");
            }
            string state = server.HasAttribute("State") ? server.GetAttribute("State") : "RUNNING";
            if (state != "RUNNING")
            {
                throw new OPCException(unchecked((int)0x800706BA), "E_SERVER_" + state, "The server " + url + " is not running (" + state + ").");
            }
            if (connectInfo.MessageSecurityMode > MessageSecurityMode.None)
            {
                CheckSecurity(server, connectInfo);
            }
            if (server.HasAttribute("UserName"))
            {
                UserIdentityTokenUserPassword user = connectInfo.UserIdentity as UserIdentityTokenUserPassword;
                if (user == null || user.UserName != server.GetAttribute("UserName") || user.Password != server.GetAttribute("Password"))
                {
                    throw new OPCException(unchecked((int)0x801F0000), "BadUserAccessDenied", "User access denied: the server refuses this user name or password.");
                }
            }
            m_Url = url;
            m_ClientHandle = clientHandle;
            m_Connected = true;
            serverActive = true;
            OnServerStateChanged(ServerState.RUNNING);
        }

        public void Disconnect()
        {
            // Here disconnecting only clears the flag and raises the event. The library's client
            // also closes its connection to the server.
            m_Connected = false;
            OnServerStateChanged(ServerState.DISCONNECTED);
        }

        public void Browse(string itemName, string itemPath, ref string continuationPoint, int maxElementsReturned, BrowseFilter browseFilter,
            int[] propertyIDs, bool returnAllProperties, bool returnPropertyValues, out BrowseElement[] browseElements, out bool moreElements)
        {
            XmlElement server = ConnectedServer();
            List<BrowseElement> elements = new List<BrowseElement>();
            if (itemName == StatusItemName && itemPath == StatusItemPath)
            {
                foreach (string attribute in new string[] { "State", "Vendor", "Version" })
                {
                    elements.Add(new BrowseElement { Name = attribute + ": " + (server.HasAttribute(attribute) ? server.GetAttribute(attribute) : "RUNNING"), ItemName = "", ItemPath = "" });
                }
                continuationPoint = "";
                moreElements = false;
                browseElements = elements.ToArray();
                return;
            }

            XmlElement branch = (itemName.Length == 0 && itemPath.Length == 0) ? server : FindElement(server, itemName, itemPath);
            if (branch == null)
            {
                throw new OPCException(unchecked((int)0xC0040007), "OPC_E_UNKNOWNITEMID", "The item ID " + itemName + " is not known to the server.");
            }
            List<XmlElement> children = new List<XmlElement>();
            foreach (XmlElement child in branch.SelectNodes("Branch|Item"))
            {
                bool isItem = child.Name == "Item";
                if (browseFilter == BrowseFilter.ALL || (browseFilter == BrowseFilter.ITEM) == isItem)
                {
                    children.Add(child);
                }
            }

            int start = string.IsNullOrEmpty(continuationPoint) ? 0 : int.Parse(continuationPoint, CultureInfo.InvariantCulture);
            int pageSize = server.HasAttribute("PageSize") ? int.Parse(server.GetAttribute("PageSize"), CultureInfo.InvariantCulture) : children.Count;
            if (maxElementsReturned > 0 && maxElementsReturned < pageSize)
            {
                pageSize = maxElementsReturned;
            }
            int end = Math.Min(children.Count, start + pageSize);
            for (int index = start; index < end; index++)
            {
                XmlElement child = children[index];
                BrowseElement element = new BrowseElement();
                element.Name = child.GetAttribute("Name");
                element.ItemName = child.GetAttribute("ItemName");
                element.ItemPath = child.GetAttribute("ItemPath");
                element.IsItem = child.Name == "Item";
                element.HasChildren = child.SelectSingleNode("Branch|Item") != null;
                element.ItemProperties = new ItemProperties();
                if (element.IsItem && element.ItemName.Length > 0)
                {
                    element.ItemProperties.RequestedItemProperties.AddRange(ReadProperties(child, propertyIDs ?? new int[0], returnAllProperties, returnPropertyValues));
                }
                elements.Add(element);
            }
            continuationPoint = end < children.Count ? end.ToString(CultureInfo.InvariantCulture) : "";
            moreElements = continuationPoint.Length > 0;
            browseElements = elements.ToArray();
        }

        /// <summary>
        /// An empty ID list asks for all properties. A branch has none, nor has an unknown item.
        /// </summary>
        public void GetProperties(ref ItemIdentifier[] itemIdentifiers, ref int[] propertyIDs, bool returnAllProperties, bool returnPropertyValues, out ItemProperties[] itemProperties)
        {
            XmlElement server = ConnectedServer();
            itemProperties = new ItemProperties[itemIdentifiers.Length];
            for (int index = 0; index < itemIdentifiers.Length; index++)
            {
                itemProperties[index] = new ItemProperties();
                XmlElement item = FindElement(server, itemIdentifiers[index].ItemName, itemIdentifiers[index].ItemPath ?? "");
                if (item != null && item.Name == "Item")
                {
                    itemProperties[index].RequestedItemProperties.AddRange(ReadProperties(item, propertyIDs, returnAllProperties || propertyIDs.Length == 0, returnPropertyValues));
                }
            }
        }

        private XmlElement ConnectedServer()
        {
            XmlElement server = m_Connected ? StandIn.FindServer(StandIn.Load(), m_Url) : null;
            if (server == null)
            {
                throw new OPCException(unchecked((int)0x80004005), "E_NOTCONNECTED", "Not connected to " + m_Url + ".");
            }
            return server;
        }

        private static XmlElement FindElement(XmlElement server, string itemName, string itemPath)
        {
            foreach (XmlElement element in server.SelectNodes(".//Branch|.//Item"))
            {
                if (element.GetAttribute("ItemName") == itemName && element.GetAttribute("ItemPath") == itemPath)
                {
                    return element;
                }
            }
            return null;
        }

        /// <summary>
        /// 1 data type, 2 value, 3 quality, 4 timestamp, 5 access rights (1 read, 2 write, 3 both),
        /// then the item's own Property elements. The value of a write-only item fails.
        /// </summary>
        private static List<ItemProperty> ReadProperties(XmlElement item, int[] propertyIDs, bool all, bool withValues)
        {
            List<int> ids = new List<int>(propertyIDs);
            if (all)
            {
                ids = new List<int> { 1, 2, 3, 4, 5 };
                foreach (XmlElement custom in item.SelectNodes("Property"))
                {
                    ids.Add(int.Parse(custom.GetAttribute("ID"), CultureInfo.InvariantCulture));
                }
            }

            Type dataType = Type.GetType(item.GetAttribute("DataType"), true);
            int accessRights = int.Parse(item.GetAttribute("AccessRights"), CultureInfo.InvariantCulture);
            List<ItemProperty> properties = new List<ItemProperty>();
            foreach (int id in ids)
            {
                ItemProperty property = new ItemProperty { PropertyID = id, ResultID = ResultID.S_OK };
                XmlElement custom = (XmlElement)item.SelectSingleNode("Property[@ID='" + id.ToString(CultureInfo.InvariantCulture) + "']");
                if (id >= 1 && id <= 5)
                {
                    property.Description = PropertyDescriptions[id];
                }
                else if (custom != null)
                {
                    property.Description = custom.GetAttribute("Description");
                }

                if (property.Description == null || (id == 2 && accessRights == 2))
                {
                    property.Description = "";
                    property.ResultID = id == 2
                        ? new ResultID(unchecked((int)0xC0040006), "OPC_E_BADRIGHTS", "")
                        : new ResultID(unchecked((int)0xC0040203), "OPC_E_INVALID_PID", "");
                }
                else if (withValues)
                {
                    switch (id)
                    {
                        case 1: property.Value = dataType; break;
                        case 2: property.Value = ParseValue(dataType, item.GetAttribute("Value")); break;
                        case 3: property.Value = item.HasAttribute("Quality") ? item.GetAttribute("Quality") : "Good"; break;
                        case 4: property.Value = DateTime.Now; break;
                        case 5: property.Value = accessRights; break;
                        default: property.Value = custom.GetAttribute("Value"); break;
                    }
                }
                properties.Add(property);
            }
            return properties;
        }

        /// <summary>
        /// Arrays are given as comma lists, e.g. "1,2,3" for System.Int32[].
        /// </summary>
        private static object ParseValue(Type dataType, string text)
        {
            if (!dataType.IsArray)
            {
                return Convert.ChangeType(text, dataType, CultureInfo.InvariantCulture);
            }
            string[] parts = text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            Array array = Array.CreateInstance(dataType.GetElementType(), parts.Length);
            for (int index = 0; index < parts.Length; index++)
            {
                array.SetValue(Convert.ChangeType(parts[index].Trim(), dataType.GetElementType(), CultureInfo.InvariantCulture), index);
            }
            return array;
        }

        /// <summary>
        /// The server certificate must be the server's own; the client certificate must come with
        /// its private key.
        /// </summary>
        private static void CheckSecurity(XmlElement server, ConnectInfo connectInfo)
        {
            byte[] own = server.HasAttribute("Certificate") ? Convert.FromBase64String(server.GetAttribute("Certificate")) : null;
            if (own == null || connectInfo.ServerCertificate == null || Convert.ToBase64String(own) != Convert.ToBase64String(connectInfo.ServerCertificate))
            {
                throw new OPCException(unchecked((int)0x80130000), "BadCertificateInvalid", "The server certificate is missing or is not the server's own.");
            }
            if (connectInfo.ClientCertificate == null || connectInfo.ClientCertificate.Length == 0 || connectInfo.ClientPrivateKey == null)
            {
                throw new OPCException(unchecked((int)0x80130000), "BadCertificateInvalid", "A client certificate with its private key is needed for message security.");
            }
            RSACryptoServiceProvider key = new RSACryptoServiceProvider();
            key.ImportCspBlob(connectInfo.ClientPrivateKey);
            RSA certificateKey = (RSA)new X509Certificate2(connectInfo.ClientCertificate).PublicKey.Key;
            if (Convert.ToBase64String(key.ExportParameters(false).Modulus) != Convert.ToBase64String(certificateKey.ExportParameters(false).Modulus))
            {
                throw new OPCException(unchecked((int)0x80130000), "BadCertificateInvalid", "The client private key does not belong to the client certificate.");
            }
        }

        private void OnServerStateChanged(ServerState state)
        {
            if (ServerStateChanged != null)
            {
                ServerStateChanged(m_ClientHandle, state);
            }
        }
    }
}
