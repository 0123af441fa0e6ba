using System;
using Fenvovo.ClientAce.OpcCmn;
using Fenvovo.ClientAce.OpcDaClient;

namespace Fenvovo.ClientAce.BrowseControls
{
    /// <summary>
    /// The address of one OPC server: scheme://host/ProgID[/{CLSID}] for COM servers (opcda,
    /// opcdx, opcae, opchda), an http or https URL for XML-DA and an opc.tcp URL for UA, with the
    /// UA security settings used to connect. Two OpcUrls are equal when their Url, security policy
    /// and message security mode are equal.
    /// </summary>
    public class OpcUrl
    {
        #region Fields

        private string m_Url = String.Empty;
        private OpcType m_Type = OpcType.NOTDEFINED;
        private string m_HostName;
        private string m_ProgID = String.Empty;
        private string m_SecurityPolicyUri = "http://opcfoundation.org/UA/SecurityPolicy#None";
        private byte m_MessageSecurityMode = Fenvovo.ClientAce.OpcDaClient.MessageSecurityMode.None;

        #endregion

        public OpcUrl(string url)
        {
            Url = url;
        }

        public OpcUrl(ServerIdentifier serverIdentifier)
            : this(serverIdentifier.Url)
        {
        }

        #region Properties

        /// <summary>
        /// Setting the URL parses it again into type, host name and ProgID.
        /// </summary>
        public string Url
        {
            get
            {
                return m_Url;
            }
            set
            {
                m_Url = value == null ? String.Empty : value.Trim();
                Parse();
            }
        }

        public OpcType Type
        {
            get { return m_Type; }
        }

        /// <summary>
        /// Changes the scheme of the URL, e.g. DX to DA turns opcdx:// into opcda://.
        /// </summary>
        public OpcType TypeSetter
        {
            set
            {
                string scheme = value == OpcType.DA ? "opcda" : value == OpcType.DX ? "opcdx" : value == OpcType.AE ? "opcae"
                    : value == OpcType.HDA ? "opchda" : value == OpcType.UA ? "opc.tcp" : "http";
                Url = scheme + m_Url.Substring(m_Url.IndexOf("://", StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Null when the URL has no host.
        /// </summary>
        public string HostName
        {
            get { return m_HostName; }
        }

        /// <summary>
        /// Changes the host part of the URL; a port stays.
        /// </summary>
        public string HostNameSetter
        {
            set
            {
                int hostStart = m_Url.IndexOf("://", StringComparison.Ordinal) + 3;
                Url = m_Url.Substring(0, hostStart) + value + m_Url.Substring(hostStart + m_HostName.Length);
            }
        }

        /// <summary>
        /// The ProgID of a COM server; for XML-DA and UA the path of the URL.
        /// </summary>
        public string ProgID
        {
            get { return m_ProgID; }
            set { m_ProgID = value; }
        }

        public bool IsValid
        {
            get { return m_Type != OpcType.NOTDEFINED && !String.IsNullOrEmpty(m_HostName); }
        }

        public string SecurityPolicyUri
        {
            get { return m_SecurityPolicyUri; }
            set { m_SecurityPolicyUri = value; }
        }

        public byte MessageSecurityMode
        {
            get { return m_MessageSecurityMode; }
            set { m_MessageSecurityMode = value; }
        }

        public byte[] ServerCertificate { get; set; }
        public byte[] ClientCertificate { get; set; }
        public byte[] ClientPrivateKey { get; set; }
        public byte[] ClientCertificateThumbprint { get; set; }
        public WinStoreLocation CertificateStoreLocation { get; set; }
        public string CertificateStoreName { get; set; }
        public UserIdentityToken UserIdentity { get; set; }

        #endregion

        #region Equality

        public override bool Equals(object obj)
        {
            OpcUrl other = obj as OpcUrl;
            return !ReferenceEquals(other, null) && m_Url == other.m_Url
                && m_SecurityPolicyUri == other.m_SecurityPolicyUri && m_MessageSecurityMode == other.m_MessageSecurityMode;
        }

        public override int GetHashCode()
        {
            return m_Url.GetHashCode() ^ (m_SecurityPolicyUri == null ? 0 : m_SecurityPolicyUri.GetHashCode()) ^ m_MessageSecurityMode;
        }

        public static bool operator ==(OpcUrl left, OpcUrl right)
        {
            return ReferenceEquals(left, right) || (!ReferenceEquals(left, null) && left.Equals(right));
        }

        public static bool operator !=(OpcUrl left, OpcUrl right)
        {
            return !(left == right);
        }

        #endregion

        public override string ToString()
        {
            return m_Url;
        }

        /// <summary>
        /// Example: "opcda://pc1/A.B/{CLSID}" gives DA, host "pc1" and ProgID "A.B";
        /// "opc.tcp://pc1:4840/Server" gives UA, host "pc1" and ProgID "Server".
        /// </summary>
        private void Parse()
        {
            m_Type = OpcType.NOTDEFINED;
            m_HostName = null;
            m_ProgID = String.Empty;

            int schemeEnd = m_Url.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd < 0)
            {
                return;
            }
            switch (m_Url.Substring(0, schemeEnd).ToLowerInvariant())
            {
                case "opcda": m_Type = OpcType.DA; break;
                case "opcdx": m_Type = OpcType.DX; break;
                case "opcae": m_Type = OpcType.AE; break;
                case "opchda": m_Type = OpcType.HDA; break;
                case "http":
                case "https": m_Type = OpcType.XMLDA; break;
                case "opc.tcp": m_Type = OpcType.UA; break;
            }

            string rest = m_Url.Substring(schemeEnd + 3);
            int pathStart = rest.IndexOf('/');
            string host = pathStart < 0 ? rest : rest.Substring(0, pathStart);
            string path = pathStart < 0 ? String.Empty : rest.Substring(pathStart + 1);
            m_HostName = host.Split(':')[0];
            if (m_Type == OpcType.DA || m_Type == OpcType.DX || m_Type == OpcType.AE || m_Type == OpcType.HDA)
            {
                path = path.Split('/')[0];
            }
            m_ProgID = path;
        }
    }
}
