// Stand-in for the OPC servers of this machine and the network: reads standin.xml afresh on each
// use. The setting (environment variable) OPC_STANDIN names the file; without it, standin.xml
// beside this assembly is used.
using System;
using System.IO;
using System.Xml;

namespace Fenvovo.ClientAce.OpcCmn
{
    internal static class StandIn
    {
        internal static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("OPC_STANDIN");
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Path.GetDirectoryName(typeof(StandIn).Assembly.Location), "standin.xml");
                }
                return path;
            }
        }

        internal static XmlDocument Load()
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(FilePath);
            return document;
        }

        /// <summary>
        /// The Host element of a machine name; localhost, 127.0.0.1 and this machine's name all
        /// mean the host named localhost.
        /// </summary>
        internal static XmlElement FindHost(XmlDocument document, string hostName)
        {
            string name = IsLocal(hostName) ? "localhost" : hostName;
            foreach (XmlElement host in document.SelectNodes("//Host"))
            {
                if (string.Equals(host.GetAttribute("Name"), name, StringComparison.OrdinalIgnoreCase))
                {
                    return host;
                }
            }
            return null;
        }

        /// <summary>
        /// The Server element of a URL. COM servers (scheme://host/ProgID[/{CLSID}]) are matched by
        /// host and ProgID, opcda and opcdx alike; other URLs (http, opc.tcp) by the whole URL.
        /// </summary>
        internal static XmlElement FindServer(XmlDocument document, string url)
        {
            string[] wanted = Split(url);
            foreach (XmlElement server in document.SelectNodes("//Server"))
            {
                string[] candidate = Split(server.GetAttribute("Url"));
                if (wanted[0] != candidate[0])
                {
                    continue;
                }
                if (wanted[0] == "com")
                {
                    if ((wanted[1] == candidate[1] || (IsLocal(wanted[1]) && IsLocal(candidate[1])))
                        && wanted[2] == candidate[2])
                    {
                        return server;
                    }
                }
                else if (wanted[1] == candidate[1])
                {
                    return server;
                }
            }
            return null;
        }

        /// <summary>
        /// { "com", host, ProgID } for COM server URLs, else { scheme, URL without trailing slash }.
        /// </summary>
        private static string[] Split(string url)
        {
            url = (url ?? "").Trim();
            int schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
            string scheme = schemeEnd < 0 ? "" : url.Substring(0, schemeEnd).ToLowerInvariant();
            if (scheme == "opcda" || scheme == "opcdx" || scheme == "opcae" || scheme == "opchda")
            {
                string[] parts = url.Substring(schemeEnd + 3).Split('/');
                return new string[] { "com", parts[0].ToLowerInvariant(), parts.Length > 1 ? parts[1].ToLowerInvariant() : "" };
            }
            return new string[] { scheme, url.TrimEnd('/').ToLowerInvariant() };
        }

        private static bool IsLocal(string hostName)
        {
            return string.Equals(hostName, "localhost", StringComparison.OrdinalIgnoreCase)
                || hostName == "127.0.0.1"
                || string.Equals(hostName, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
