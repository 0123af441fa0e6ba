/*
 * Keeps a most-recently-used list of OPC servers as Server elements in an XmlDocument, and shows
 * the first MaxCount of them as server nodes under one tree parent. GetChildren rebuilds the
 * parent's children from the XML. AddServer puts an entry at the front of the XML list, adds a
 * tree node for it and trims the oldest entry. RemoveServer deletes the matching XML element. The
 * XML list and the tree stay in step through m_CurrentServerCount and through the ServerRemoved
 * event of each created node, whose handler deletes the XML entry. Entries are matched by URL,
 * security policy and message security mode, and each change is written to the file when saving is
 * on.
 */
using System;
using System.Xml;
using System.Diagnostics;

namespace Fenvovo.ClientAce.BrowseControls
{

#pragma warning disable 1591
	internal class RecentlyUsedServersAPI : IBrowseAPI
	{
		#region Constants
		/// <summary>
		/// These paths are evaluated from the document itself, so they match only when the root
		/// element is ServerBrowser; the Relativ names are used when creating elements.
		/// </summary>
		public const string RecentlyUsedServersNodeAbsolut = "ServerBrowser/RecentlyUsedServers";
		public const string RecentlyUsedServersNodeRelativ = "RecentlyUsedServers";
		public const string ServerNodeAbsolut = "ServerBrowser/RecentlyUsedServers/Server";
		public const string ServerNodeRelativ = "Server";
		public const string UrlAttribute = "Url";
		public const string MessageSecurityModeAttribute = "MessageSecurityMode";
		public const string SecurityPolicyUriAttribute = "SecurityPolicyUri";
        /// <summary>
        /// Attribute that stores the server's ProgID; for UA entries it is read back into
        /// OpcUrl.ProgID.
        /// </summary>
        public const string ApplicationName = "ApplicationName";
		#endregion

		#region Fields
		/// <summary>
		/// Upper limit for both the tree and the XML list; it is 5 until the constructor sets it
		/// from maxCount.
		/// </summary>
		private int m_RecentlyUsedServersCount = 5;
		private XmlDocument m_Document;
		/// <summary>
		/// Tree node the servers are shown under; it is null until GetChildren or SetParent runs,
		/// and while it is null AddServer changes only the XML.
		/// </summary>
		private TreeNodeBase m_Parent;
		/// <summary>
		/// Number of server nodes currently under m_Parent; AddServer uses it to tell whether a
		/// found entry is already visible and which node to drop when the limit is passed.
		/// </summary>
		private int m_CurrentServerCount;
		/// <summary>
		/// When true, AddServer and RemoveServer write the whole document to m_FileName after each
		/// change.
		/// </summary>
		private bool m_SaveChanges = true;
		private string m_FileName;
		/// <summary>
		/// The three browse flags are passed unchanged to every server node this class creates.
		/// </summary>
		private bool m_BrowseChildren;
		private bool m_BrowseStatus;
		private bool m_BrowseCapabilities;
		#endregion

		#region Properties
		/// <summary>
		/// Setting the limit rebuilds the tree at once through GetChildren when a parent is known;
		/// the XML list is not trimmed here, so entries beyond a lowered limit stay saved but are
		/// not shown.
		/// </summary>
		public int MaxCount
		{
			get
			{
				return m_RecentlyUsedServersCount;
			}
			set
			{
				m_RecentlyUsedServersCount = value;
				if(m_Parent != null)
				{
					m_Parent.ChildrenBrowsed = false;
					GetChildren(m_Parent);
				}
			}
		}

		public string[] RecentServers
		{
			get
			{
				// Returns the Url of each Server element in document order, newest first,
				// including entries beyond MaxCount that the tree does not show.
				XmlNodeList serverList = m_Document.SelectNodes(ServerNodeAbsolut);
				if(serverList != null)
				{
					string[] urls = new string[serverList.Count];
					for(int index = 0;index < serverList.Count;index++)
					{
						urls[index] = ((XmlElement)serverList[index]).GetAttribute(UrlAttribute);
					}
					return urls;
				}
				return null;
			}
			set
			{
				// Clears the XML entries, the tree children and their count, then adds the new URLs
				// one by one, so the last URL in the array ends up first.
				XmlNode recentlyUsedNode = m_Document.SelectSingleNode(RecentlyUsedServersNodeAbsolut);
				if(recentlyUsedNode != null)
				{
					recentlyUsedNode.RemoveAll();
					// The count is reset along with the tree so that AddServer's visibility test
					// and trimming start from an empty list.
					m_CurrentServerCount = 0;
					if(m_Parent != null)
					{
						m_Parent.Children.RemoveRange(0,m_Parent.Children.Count);
						m_Parent.TreeNode.Nodes.Clear();
					}
					
				}
				// If the list element did not exist, nothing was cleared and AddServer creates it.
				AddServer(value);
			}
		}

		#endregion

		#region Construction
		/// <summary>
		/// Only stores settings; nothing is read from the document or shown until GetChildren runs.
		/// </summary>
		public RecentlyUsedServersAPI(XmlDocument document,
								string fileName,
								bool saveChanges,
								int maxCount,
								bool browseChildren,
								bool browseStatus,
								bool browseCapabilities)
		{
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose,
                                                     CustomTrace.NoEventId, "RecentlyUsedServersAPI::RecentlyUsedServersAPI",
                                                     "xmlDocument: {0}, fileName: {1}, saveChanges: {2}, maxCount: {3}, browseChildren: {4}, browseStatus: {5}, browseCapabilities: {6}",
                                                     document.Name, fileName, saveChanges.ToString(), maxCount.ToString(),
                                                     browseChildren.ToString(), browseStatus.ToString(), browseCapabilities.ToString());
			this.m_BrowseStatus = browseStatus;
			this.m_BrowseChildren = browseChildren;
			this.m_BrowseCapabilities = browseCapabilities;
			this.m_Document = document;
			this.m_FileName = fileName;
			this.m_SaveChanges = saveChanges;
			this.m_RecentlyUsedServersCount = maxCount;
            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose,
                                                    CustomTrace.NoEventId, "RecentlyUsedServersAPI::RecentlyUsedServersAPI");
		}
		#endregion

		#region Other public methods
		/// <summary>
		/// Implements IBrowseAPI: it remembers the parent, clears its children and creates one node
		/// per Server element in document order. Each node subscribes to ServerRemoved, so removing
		/// it from the tree also deletes its XML entry.
		/// </summary>
		public void GetChildren(TreeNodeBase parent)
		{
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose,
                                                     CustomTrace.NoEventId, "RecentlyUsedServersAPI::GetChildren",
                                                     "Parent: {0}", parent.Name);
			this.m_Parent = parent;
			parent.ClearChildren(false);
			XmlNodeList serverList = this.m_Document.SelectNodes(ServerNodeAbsolut);
			// Counting restarts because the parent's children were just cleared.
			this.m_CurrentServerCount = 0;
			if(serverList != null)
			{
				foreach(XmlElement server in serverList)
				{
					OpcUrl opcUrl = new OpcUrl(server.GetAttribute(UrlAttribute));
                    if (opcUrl.Type == OpcType.UA)
                    {
                        // Get security attributes; an entry saved without them keeps the defaults
                        // (None), as AddServer and RemoveServer compare it.
                        string securityPolicyUri = server.GetAttribute(RecentlyUsedServersAPI.SecurityPolicyUriAttribute);
                        if (securityPolicyUri.Length > 0)
                            opcUrl.SecurityPolicyUri = securityPolicyUri;
                        string messageSecurityMode = server.GetAttribute(RecentlyUsedServersAPI.MessageSecurityModeAttribute);
                        if (messageSecurityMode.Length > 0)
                            opcUrl.MessageSecurityMode = Convert.ToByte(messageSecurityMode);
                        opcUrl.ProgID = server.GetAttribute(RecentlyUsedServersAPI.ApplicationName);
                    }
					Server serverNode = null;
					// Only DA, DX and UA entries get a node; entries of other types are skipped.
					switch(opcUrl.Type)
					{
						case OpcType.DA:
							serverNode = new COMServerEx(parent,opcUrl, Resources.ICON_DASERVER,m_BrowseChildren,m_BrowseStatus,m_BrowseCapabilities,false,new DAServerAPI(opcUrl.Url));
							break;

						case OpcType.DX:
                            serverNode = new COMServerEx(parent, opcUrl, Resources.ICON_DXSERVER, m_BrowseChildren, m_BrowseStatus, m_BrowseCapabilities, false, new DAServerAPI(opcUrl.Url));
							break;

						case OpcType.UA:
							serverNode = new UAServerEx(parent, opcUrl, Resources.ICON_UASERVER, m_BrowseChildren, m_BrowseStatus, m_BrowseCapabilities, false, false, new DAServerAPI(opcUrl.Url));
							break;

					}
					
					if(serverNode != null)
					{
						serverNode.TreeNode.Tag = serverNode;
						parent.AddChild(serverNode,true);
						// ChildrenBrowsed is set only once at least one node has been added.
						parent.ChildrenBrowsed = true;
						serverNode.ServerRemoved += new Server.RemovedServer(server_NodeRemoved);
					}
						
					// Skipped entries still count toward the limit. The test checks for equality,
					// so with MaxCount 5 the loop stops after the fifth entry, while a MaxCount of
					// 0 or less never matches and every entry is shown.
					m_CurrentServerCount++;
					if(m_CurrentServerCount == m_RecentlyUsedServersCount)
					{
						break;
					}
				}
			}
            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose,
                                                    CustomTrace.NoEventId, "RecentlyUsedServersAPI::GetChildren");
		}

		/// <summary>
		/// Attaches the tree parent without building nodes or touching m_CurrentServerCount, so
		/// later AddServer calls add their nodes under it.
		/// </summary>
		public void SetParent(TreeNodeBase parent)
		{
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose,
                                                     CustomTrace.NoEventId, "RecentlyUsedServersAPI::SetParent",
                                                     "Parent: {0}", parent.Name);
			m_Parent = parent;
            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose,
                                                    CustomTrace.NoEventId, "RecentlyUsedServersAPI::SetParent");
		}

		/// <summary>
		/// Puts the server first in the XML list, adds a tree node for it when a parent is set,
		/// keeps both within MaxCount and saves.
		/// </summary>
		public void AddServer(OpcUrl opcUrl)
		{
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose,
                                                     CustomTrace.NoEventId, "RecentlyUsedServersAPI::AddServer");
			XmlNode recentlyUsedNode = this.m_Document.SelectSingleNode(RecentlyUsedServersNodeAbsolut);
			// The list element is created even when the URL is rejected below; if the document has
			// no root element, the new element stays detached from it.
			if(recentlyUsedNode == null)
			{
				recentlyUsedNode = this.m_Document.CreateElement(RecentlyUsedServersNodeRelativ);
				if(this.m_Document.DocumentElement != null)
				{
					this.m_Document.DocumentElement.AppendChild(recentlyUsedNode);	
				}
			}

			// Invalid URLs and XML-DA servers are never recorded.
			if((!opcUrl.IsValid) || opcUrl.Type == OpcType.XMLDA)
				return;

			// search if server already exists
			bool found = false;
			int index = 0;
			XmlElement tmpServer = null;
			string tmpSecurityPolicyUri;
			byte tmpMessageSecurityMode;
			// Each entry is matched on URL, security policy and message security mode together, so
			// the same URL with other security settings is a separate entry.
			foreach (XmlElement server in recentlyUsedNode)
			{
				var currentServerUrl = server.GetAttribute(UrlAttribute);
                // Get security attributes
                tmpSecurityPolicyUri = server.GetAttribute(RecentlyUsedServersAPI.SecurityPolicyUriAttribute);
                // handle empty string (backward compatibility)
                if (tmpSecurityPolicyUri.Length == 0)
                {
                    // An entry without a policy attribute counts as the None policy.
                    tmpSecurityPolicyUri = "http://opcfoundation.org/UA/SecurityPolicy#None";
                }
			    try
			    {
			        tmpMessageSecurityMode = Convert.ToByte(server.GetAttribute(RecentlyUsedServersAPI.MessageSecurityModeAttribute));
			    }
			    catch (Exception)
			    {
			        // A missing or unparsable mode counts as 1, because Convert.ToByte throws on
			        // an empty or non-numeric string.
			        tmpMessageSecurityMode = 1;
			    }
				if ((opcUrl.Url == currentServerUrl) && 
                    (opcUrl.SecurityPolicyUri == tmpSecurityPolicyUri) && 
                    (opcUrl.MessageSecurityMode == tmpMessageSecurityMode))
				{
                    CustomTrace.GetInstance().TraceCode(CustomTrace.BrowseControls, TraceEventType.Information, CustomTrace.NoEventId,
														"RecentlyUsedServersAPI::AddServer",
														"Server with url {0} exists.", currentServerUrl);
					tmpServer = server;
					found = true;
					break;
				}

				
				// When a match is found, index ends as its position, counted from the newest
				// entry.
				index++;
			}
			
			// server does not exist -> add server
			if(found && index < this.m_CurrentServerCount)
				return;

			// A found entry whose index is below m_CurrentServerCount already has a node and
			// returned unchanged, for example a match at index 2 with 5 nodes shown. A match at
			// index 5 or later is reused here with its stored attributes kept and is moved to the
			// front.
			if(!found)
			{
			    tmpServer = this.m_Document.CreateElement(ServerNodeRelativ);
				tmpServer.SetAttribute(UrlAttribute, opcUrl.Url);
                // Set security values
                tmpServer.SetAttribute(RecentlyUsedServersAPI.SecurityPolicyUriAttribute, opcUrl.SecurityPolicyUri);
                tmpServer.SetAttribute(RecentlyUsedServersAPI.MessageSecurityModeAttribute, opcUrl.MessageSecurityMode.ToString());
                tmpServer.SetAttribute(RecentlyUsedServersAPI.ApplicationName, opcUrl.ProgID);
			}

			if(recentlyUsedNode.FirstChild != null)
			{
				// InsertBefore moves an element that is already in the list, so the child count
				// grows only for a new element; at most one oldest element is dropped per call.
				recentlyUsedNode.InsertBefore(tmpServer,recentlyUsedNode.FirstChild);
				if(this.m_RecentlyUsedServersCount < recentlyUsedNode.ChildNodes.Count)
				{
					recentlyUsedNode.RemoveChild(recentlyUsedNode.LastChild);
				}
			}
			else
			{
				recentlyUsedNode.AppendChild(tmpServer);
			}

			string opcUrlName = GetName(opcUrl);

			Server serverNode = null;
			// Same type mapping as in GetChildren; other types create no node.
			switch(opcUrl.Type)
			{
				case OpcType.DA:
					serverNode = new COMServerEx(this.m_Parent,opcUrl, Resources.ICON_DASERVER,m_BrowseChildren,m_BrowseStatus,m_BrowseCapabilities,false,new DAServerAPI(opcUrl.Url));
					break;

				case OpcType.DX:
					serverNode = new COMServerEx(this.m_Parent,opcUrl, Resources.ICON_DXSERVER,
                        m_BrowseChildren,m_BrowseStatus,m_BrowseCapabilities,false,new DAServerAPI(opcUrl.Url));
					break;
                case OpcType.UA:
                        serverNode = new UAServerEx(this.m_Parent, opcUrl, Resources.ICON_UASERVER, m_BrowseChildren, m_BrowseStatus, m_BrowseCapabilities, false, false, new DAServerAPI(opcUrl.Url));
                    break;
			}
					
			// Without a parent yet there is no tree to show the server in; GetChildren shows it later.
			if(serverNode != null && this.m_Parent != null)
			{
				serverNode.TreeNode.Tag = serverNode;
				this.m_Parent.AddChild(serverNode,0);
				serverNode.ServerRemoved += new Server.RemovedServer(server_NodeRemoved);
			}
					
			// The count advances only when there is a parent. With MaxCount 5 and 5 nodes shown,
			// the count becomes 6, so the child at index 5, the last of six, is removed from both
			// the tree and Children, and the count returns to 5.
			if(this.m_Parent != null && ++m_CurrentServerCount > m_RecentlyUsedServersCount)
			{
				this.m_Parent.TreeNode.Nodes.RemoveAt(m_CurrentServerCount - 1);
				this.m_Parent.Children.RemoveAt(m_CurrentServerCount - 1);
				m_CurrentServerCount--;
			}
			
			// The document is saved whether the entry was new or moved.
			if(m_SaveChanges)
			{
				m_Document.Save(m_FileName);
			}
            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose,
                                                    CustomTrace.NoEventId, "RecentlyUsedServersAPI::AddServer");
		}

		/// <summary>
		/// Parses the URL with OpcUrl and adds it like any other entry.
		/// </summary>
		public void AddServer(string url)
		{
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose,
                                                     CustomTrace.NoEventId, "RecentlyUsedServersAPI::AddServer",
                                                     "url: {0}", url);
            OpcUrl opcUrl = new OpcUrl(url);
			AddServer(opcUrl);
            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose,
                                                     CustomTrace.NoEventId, "RecentlyUsedServersAPI::AddServer");
		}

		/// <summary>
		/// Each URL is added on its own, so with saving on the file is written once per accepted
		/// URL.
		/// </summary>
		public void AddServer(string [] urls)
		{
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose,
                                                     CustomTrace.NoEventId, "RecentlyUsedServersAPI::AddServer");
			foreach(string url in urls)
			{
				OpcUrl opcUrl = new OpcUrl(url);
				AddServer(opcUrl);
			}
            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose,
                                                    CustomTrace.NoEventId, "RecentlyUsedServersAPI::AddServer");
		}

		/// <summary>
		/// Removes only the first XML element whose URL and security settings match, then saves.
		/// The tree and m_CurrentServerCount are left to the caller, as server_NodeRemoved shows.
		/// </summary>
		public void RemoveServer(OpcUrl opcUrl)
		{
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose,
                                                     CustomTrace.NoEventId, "RecentlyUsedServersAPI::RemoveServer",
                                                     "opcUrl: {0}", opcUrl.ToString());
			XmlNode recentlyUsedNode = this.m_Document.SelectSingleNode(RecentlyUsedServersNodeAbsolut);
			if(recentlyUsedNode != null)
			{
			    foreach (XmlElement server in recentlyUsedNode)
			    {
			        var serverUrl = server.GetAttribute(UrlAttribute);
			        var securityPolicyUri = server.GetAttribute(RecentlyUsedServersAPI.SecurityPolicyUriAttribute);
			        // As in AddServer, an entry saved without security attributes is compared as
			        // the None policy with mode 1.
			        if (securityPolicyUri.Length == 0)
			            securityPolicyUri = "http://opcfoundation.org/UA/SecurityPolicy#None";
			        var messageSecurityModeText = server.GetAttribute(RecentlyUsedServersAPI.MessageSecurityModeAttribute);
			        var messageSecurityMode =
			            messageSecurityModeText.Length == 0 ? (byte)1 : Convert.ToByte(messageSecurityModeText);
					if ((opcUrl.Url == serverUrl) && (opcUrl.SecurityPolicyUri == securityPolicyUri) &&
						(opcUrl.MessageSecurityMode == messageSecurityMode))
					{
					    server.ParentNode.RemoveChild(server);
						// Stops right after the removal so the loop does not continue over the
						// changed child list.
						break;
					}
				}
				
				// The document is saved even when no element matched.
				if(m_SaveChanges)
				{
					m_Document.Save(m_FileName);
				}
			}
            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose,
                                                    CustomTrace.NoEventId, "RecentlyUsedServersAPI::RemoveServer");
		}
		#endregion
		#region Other public methods
		private static string GetName(OpcUrl opcUrl)
		{
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose,
                                                     CustomTrace.NoEventId, "RecentlyUsedServersAPI::GetName","OpcUrl: {0}", opcUrl.Url);
			string retValue = "";
			switch(opcUrl.Type)
			{
				default:
					retValue = opcUrl.ProgID;
					if(opcUrl.HostName != "127.0.0.1" && opcUrl.HostName != "localhost" && opcUrl.HostName != System.Environment.MachineName)
					{
						retValue = opcUrl.HostName + "/" + opcUrl.ProgID;
					}
					break;
			}
            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose,
                                                    CustomTrace.NoEventId, "RecentlyUsedServersAPI::GetName");
			return retValue;
		}

		#endregion
		#region IBrowseAPI methods
		#endregion
		#region Events
		/// <summary>
		/// Handler for each created node's ServerRemoved event: it detaches itself, deletes the
		/// matching XML entry and lowers the count to match the tree.
		/// </summary>
		private void server_NodeRemoved(object sender, System.EventArgs args)
		{
			// sender is the node that is removed
			// I need this event as the node has to know the parent id
			// because the rceently used servers node has to update the
			// xml document
			((Server)sender).ServerRemoved -= new Server.RemovedServer(server_NodeRemoved);
			RemoveServer(((Server)sender).Url);
			m_CurrentServerCount--;
		}
		#endregion
	}
	
	/// <summary>
	/// READWRITE (3) is READONLY (1) and WRITEONLY (2) combined bitwise.
	/// </summary>
	public enum AccessRights
	{
		NOTDEFINED = 0,
			READONLY = 1,
			WRITEONLY = 2,
			READWRITE = 3
	}

	public enum NodeType
	{
		Server = 0,
		Branch = 1,
		Item = 2,
		Hint = 3
	}

	/// <summary>
	/// Only DA, DX and UA servers get tree nodes in RecentlyUsedServersAPI, and XMLDA URLs are
	/// rejected there.
	/// </summary>
	public enum OpcType
	{
		NOTDEFINED,
		XMLDA,
		DA,
		AE,
		DX,
		HDA,
		UA
	}
}
