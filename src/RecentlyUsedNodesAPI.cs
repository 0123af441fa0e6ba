/*
 * Two browse providers for a server-browser tree. RecentlyUsedNodesAPI mirrors a newest-first list
 * of host names, stored as Node elements under ServerBrowser/RecentlyUsedNodes in an XmlDocument.
 * It shows up to MaxCount of them as HostNodeEx children plus a trailing placeholder row, and when
 * enabled it saves the document after each change. Its m_Parent and m_CurrentNodeCount must match
 * the tree built by GetChildren, because AddNode and RemoveNode edit the XML and the tree by
 * position. HostNodeAPI fills a host node with the OPC servers found on it. It marks the node
 * busy, enumerates on a pool thread through delegate BeginInvoke, then returns to the TreeView's
 * thread to show the result.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml;
using Fenvovo.ClientAce.OpcCmn;

namespace Fenvovo.ClientAce.BrowseControls
{
	internal class RecentlyUsedNodesAPI : IBrowseAPI
	{
		public const string RecentlyUsedNodesNodeAbsolut	= "ServerBrowser/RecentlyUsedNodes";
		public const string RecentlyUsedNodesNodeRelativ	= "RecentlyUsedNodes";
		public const string NodeAbsolut						= "ServerBrowser/RecentlyUsedNodes/Node";
		public const string NodeRelativ						= "Node";
		public const string NameAttribute					= "Name";

		/// <summary>
		/// Serves both as the text and as the Tag of the extra row that GetChildren appends; that
		/// row has no entry in Children, so TreeNode.Nodes then holds one more entry than Children.
		/// </summary>
		public const string AddNodeText						= "<Select to add a node (press F2 to edit)>";

		private XmlDocument							m_Document						= null;
		private string								m_FileName						= "";
		private TreeNodeBase						m_Parent						= null;
		private ServerCategory[]					m_Specs							= new ServerCategory[0];

		/// <summary>
		/// When false, edits stay in the in-memory document only.
		/// </summary>
		private bool								m_SaveChanges					= true;
		/// <summary>
		/// Number of hosts currently shown; GetChildren and the RecentNodes setter reset it, and
		/// AddNode keeps it at or below m_RecentlyUsedNodesCount.
		/// </summary>
		private int									m_CurrentNodeCount				= 0;
		private int									m_RecentlyUsedNodesCount		= 5;


		public string[] RecentNodes
		{
			get
			{
				// Returns every stored name in document order, newest first, including names
				// beyond the shown count.
				XmlNodeList nodes = m_Document.SelectNodes(RecentlyUsedNodesAPI.NodeAbsolut);
                if (nodes != null)
                {
                    String[] results = new String[nodes.Count];
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        results[i] = ((XmlElement)nodes[i]).GetAttribute(RecentlyUsedNodesAPI.NameAttribute);
                    }
                    return results;
                }

			    return null;
			}
			// Setting clears the XML list, the tree and the shown count, then re-adds each name
			// through AddNode. Because each add goes to the front, the last name in the value ends
			// up first, and the file is saved once per name when saving is on.
			set
			{
				// If the list element is missing, nothing is cleared here, and AddNode creates the
				// element.
				XmlNode recentlyUsedNodesNode = m_Document.SelectSingleNode(RecentlyUsedNodesAPI.RecentlyUsedNodesNodeAbsolut);
			
				if (recentlyUsedNodesNode != null)
				{
					recentlyUsedNodesNode.RemoveAll();
					m_CurrentNodeCount = 0;

					if (m_Parent != null)
					{
						m_Parent.Children.RemoveRange(0,m_Parent.Children.Count);
						// Clearing the tree also drops the placeholder row, and AddNode adds none,
						// so it returns only on the next GetChildren.
						m_Parent.TreeNode.Nodes.Clear();
					}
				}

				// AddNode dereferences m_Parent, so SetParent or GetChildren must have run first.
				foreach(string node in value)
				{
					this.AddNode(node);
				}
			}
		}


		public int MaxCount
		{
			get
			{
				return m_RecentlyUsedNodesCount;
			}
			set
			{
				// No range check; the setter rebuilds the children at once when a parent is known,
				// so a smaller value hides the older hosts immediately.
				m_RecentlyUsedNodesCount = value;

				if (m_Parent != null)
				{
					m_Parent.ChildrenBrowsed = false;
					this.GetChildren(m_Parent);
				}
			}
		}



		public RecentlyUsedNodesAPI(XmlDocument document, ServerCategory[] specifications, string fileName, bool saveChanges, int maxCount)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"RecentlyUsedNodesAPI::RecentlyUsedNodesAPI",
				"xmlDocument: {0}, fileName: {1}, saveChanges: {2}, maxCount: {3}",
				new object[] { document.Name, fileName, saveChanges.ToString(), maxCount.ToString() });

			m_Document					= document;
			m_Specs						= specifications;
			m_FileName					= fileName;
			m_SaveChanges				= saveChanges;
			m_RecentlyUsedNodesCount	= maxCount;

			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"RecentlyUsedNodesAPI::RecentlyUsedNodesAPI");
		}


		public void GetChildren(TreeNodeBase parent)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"RecentlyUsedNodesAPI::GetChildren",
				"Parent: {0}",
				new object[] { parent.Name });

			parent.ClearChildren(false);

			// hold the reference to the parent so we can
			// add a node without refreshing the tree
			m_Parent = parent;   

			// Counting restarts because the children were just cleared.
			m_CurrentNodeCount = 0;

			XmlNodeList nodes = m_Document.SelectNodes(RecentlyUsedNodesAPI.NodeAbsolut);
            if (nodes != null)
                foreach (XmlElement el in nodes)
			{
				string name = el.GetAttribute(RecentlyUsedNodesAPI.NameAttribute);

				// Each host gets the shared APIManager.HostNodeAPI as its browse provider and
				// m_Specs as its category filter.
				HostNodeEx hostNode = new HostNodeEx(parent, name, (int) TreeNodeBase.NodeImages.Host, true, true, APIManager.HostNodeAPI, m_Specs);
				parent.AddChild(hostNode, true);

				// When the host raises ServerRemoved, hostNode_NodeRemoved drops it from the list,
				// the tree and the file.
				hostNode.ServerRemoved += new HostNodeEx.RemovedServer(this.hostNode_NodeRemoved);

				// Lets code that holds only the TreeNode reach the HostNodeEx wrapper.
				hostNode.TreeNode.Tag = hostNode;

				// The test comes after the add, so at least one host is always shown: with
				// MaxCount 0, the first host makes the count 1, which is at least 0, and the loop
				// stops.
				if(++m_CurrentNodeCount >= m_RecentlyUsedNodesCount)
					break;
			}


			// Appended after the hosts, so it is the last row in TreeNode.Nodes.
			TreeNode addNode = new TreeNode(RecentlyUsedNodesAPI.AddNodeText, (int) TreeNodeBase.NodeImages.OpcDaGroup, (int) TreeNodeBase.NodeImages.OpcDaGroup);
			addNode.Tag = RecentlyUsedNodesAPI.AddNodeText;

			parent.TreeNode.Nodes.Add(addNode);

			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"RecentlyUsedNodesAPI::GetChildren");
		}


		public void SetParent(TreeNodeBase parent)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"RecentlyUsedNodesAPI::SetParent",
				"Parent: {0}",
				new object[] { parent.Name });

			m_Parent = parent;

			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"RecentlyUsedNodesAPI::SetParent");
		}


		public bool AddNode(string nodeName)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"RecentlyUsedNodesAPI::AddNode",
				"nodeName: {0}",
				new object[] { nodeName });

			XmlNode recentNodesNode = m_Document.SelectSingleNode(RecentlyUsedNodesAPI.RecentlyUsedNodesNodeAbsolut);

			//no RecentlyUsedNodes yet, create one
			if (recentNodesNode == null)
			{
				recentNodesNode = m_Document.CreateElement(RecentlyUsedNodesAPI.RecentlyUsedNodesNodeRelativ);
                // Without a root element, the new list element is not attached to the document.
                if (m_Document.DocumentElement != null)
                    m_Document.DocumentElement.AppendChild(recentNodesNode);
			}


			// if the specified node already exists, remove it, we will add it at the front of the list
			// but keep the instance so we can modify it's properties
			bool exists	            = false;
			// On a match this equals the number of entries ahead of it, which is its position in
			// the newest-first list.
			int currentIndex        = 0;
			XmlElement recentNodeEl = null;
			foreach (XmlElement el in recentNodesNode)
			{
				if (nodeName == el.GetAttribute(RecentlyUsedNodesAPI.NameAttribute))
				{
					CustomTrace.GetInstance().TraceCode(
						CustomTrace.BrowseControls,
						TraceEventType.Information,
						CustomTrace.NoEventId,
						"RecentlyUsedNodesAPI::AddNode",
						"Node {0} exists.",
						new object[] { nodeName });

					recentNodeEl  = el;
					exists      = true;
					break;
				}

				currentIndex++;
			}

			//node exists and is already in the range we are currently displaying, don't add it
			if (exists && currentIndex < m_CurrentNodeCount)
				return false;

			// Reaching here means the name is new or is stored beyond the shown range, for example
			// at index 7 with 5 shown; either way it moves to the head of the XML list.
			if (!exists)
			{
				recentNodeEl = m_Document.CreateElement(RecentlyUsedNodesAPI.NodeRelativ);
				recentNodeEl.SetAttribute(RecentlyUsedNodesAPI.NameAttribute, nodeName);
			}
			else
				recentNodesNode.RemoveChild(recentNodeEl);

			// FirstChild is null only when the list is empty.
			if (recentNodesNode.FirstChild != null)
				recentNodesNode.InsertBefore(recentNodeEl, recentNodesNode.FirstChild);
			else
				recentNodesNode.AppendChild(recentNodeEl);


			HostNodeEx hostNode = new HostNodeEx(m_Parent, nodeName, (int) TreeNodeBase.NodeImages.Host, true, true, APIManager.HostNodeAPI, m_Specs);
			// Position 0 matches the entry's new place at the head of the XML list.
			m_Parent.AddChild(hostNode, 0);

			hostNode.ServerRemoved += new HostNodeEx.RemovedServer(this.hostNode_NodeRemoved);

			hostNode.TreeNode.Tag = hostNode;

            if (m_SaveChanges)
            {
                //do not catch the exception - let it bubble up to the server API				
                    m_Document.Save(m_FileName);
            }

			// Trims the entry at index count-1 from both collections: with MaxCount 5, the sixth
			// shown host makes the count 6, index 5 is removed, and the count goes back to 5, with
			// the placeholder still after the hosts.
			if (++m_CurrentNodeCount > m_RecentlyUsedNodesCount)
			{
				m_Parent.TreeNode.Nodes.RemoveAt(m_CurrentNodeCount - 1);
				m_Parent.Children.RemoveAt(m_CurrentNodeCount - 1);
				m_CurrentNodeCount--;
			}

			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"RecentlyUsedNodesAPI::AddNode");

			return true;
		}


		public void RemoveNode(string nodeName)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"RecentlyUsedNodesAPI::RemoveNode",
				"nodeName: {0}",
				new object[] { nodeName });

			XmlNode recentNodesNode = m_Document.SelectSingleNode(RecentlyUsedNodesAPI.RecentlyUsedNodesNodeAbsolut);

			// remove recent nodes, must do before the tree is modified, index matters
			if (recentNodesNode != null)
			{
				// The first m_CurrentNodeCount entries are the hosts shown in the tree.
				int currentIndex = 0;
				bool shown = false;
                // The index is taken before anything is removed, so it still matches the shown
                // range.
                foreach (XmlElement el in recentNodesNode)
				{
					if (nodeName == el.GetAttribute(RecentlyUsedNodesAPI.NameAttribute))
					{
                        el.ParentNode.RemoveChild(el);
						shown = currentIndex < m_CurrentNodeCount;

						break;
					}

					currentIndex++;
				}

				// remove node from the tree
				foreach(TreeNodeBase node in m_Parent.Children)
				{
					if (nodeName == node.Name)
					{
						m_Parent.Children.Remove(node);
						node.TreeNode.Remove();
						break;
					}
				}

                if (m_SaveChanges)
                {     
                    //do not catch the exception - let it bubble up to the server API
                        m_Document.Save(m_FileName);
                }

				// The count drops only when a shown host was removed.
				if (shown)
					m_CurrentNodeCount--;
			}

			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"RecentlyUsedNodesAPI::RemoveNode");
		}



		private void hostNode_NodeRemoved(object sender, EventArgs args)
		{
			((HostNodeEx)sender).ServerRemoved -= new HostNodeEx.RemovedServer(hostNode_NodeRemoved);
			this.RemoveNode(((HostNodeEx)sender).Name);
		}
	}


	internal class HostNodeAPI : IBrowseAPI
	{
		/// <summary>
		/// The three flags are passed unchanged to every server node created.
		/// </summary>
		private readonly bool					m_BrowseChildren;
		private readonly bool					m_BrowseStatus;
		private readonly bool					m_BrowseCapabilities;
		private readonly OpcServerEnum			m_OpcEnum					= new OpcServerEnum();

        private delegate HostNode               GetCOMServersDelegate       (HostNode parent);
		private delegate void					CallbackDelegate			(HostNode parent);


		public HostNodeAPI(bool browseChildren, bool browseStatus, bool browseCapabilities)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"HostNodeAPI::HostNodeAPI",
				"browseChildren: {0}, browseStatus: {1}, browseCapabilities: {2}",
				new object[] { browseChildren.ToString(), browseStatus.ToString(), browseCapabilities.ToString() });

			m_BrowseStatus			= browseStatus;
			m_BrowseChildren		= browseChildren;
			m_BrowseCapabilities	= browseCapabilities;

			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"HostNodeAPI::HostNodeAPI");
		}



		public void GetChildren(TreeNodeBase parent)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"HostNodeAPI::GetChildren",
				"Parent: {0}",
				new object[] { parent.Name });

			// The busy icon and the ";;browsing" suffix are undone in OnCreateChildNodes.
			parent.TreeNode.ImageIndex =
			parent.TreeNode.SelectedImageIndex = (int) TreeNodeBase.NodeImages.Busy;
			parent.TreeNode.Text += ";;browsing";

			// Paired with ResetRebrowsable in OnCreateChildNodes once the results are shown.
			parent.SetParentsUnrebrowsable();
			parent.ClearChildren(false);
			

			GetCOMServersDelegate get = new GetCOMServersDelegate(this.OnGetCOMServers);
			// Delegate BeginInvoke runs OnGetCOMServers on a pool thread; the delegate itself is
			// passed as state so the callback can call EndInvoke. The cast throws if parent is not
			// a HostNode.
			get.BeginInvoke((HostNode)parent, AsyncCallbackFunction, get);
			
			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"HostNodeAPI::GetChildren");
		}


		private HostNode OnGetCOMServers(HostNode parent)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"HostNodeAPI::OnGetCOMServers",
				"HostNode: {0}",
				new object[] { parent.Name });

			ServerCategory[] categories = parent.GetCategories();

			if (categories == null || categories.Length == 0)
			{
				GenericNode gen = new GenericNode(parent, "No OPC Specification set.", (int) TreeNodeBase.NodeImages.Unclassified, false, false, null);
				parent.AddChild(gen, false);
			}
			else
			{
				try
				{
					String hostName = parent.Name;

					//Convert service name to appropriate format
					if (hostName == "Local Machine")
						hostName = "localhost";

					ArrayList servers = new ArrayList();

					ServerIdentifier[] identifiers; 
					this.m_OpcEnum.EnumComServer(hostName, false, categories, out identifiers);
					// sort array, put the OpcDataAccessVariantCategory servers before the others

					ArrayList list = new ArrayList();

					// Insert(0) puts variant-category servers first but reverses their order among
					// themselves: A then B comes out as B then A.
					foreach(ServerIdentifier id in identifiers)
					{
						if (id.Category == ServerCategory.OpcDataAccessVariantCategory)
						{
							list.Insert(0, id);
						}
						else
						{
							list.Add(id);
						}
					}

					foreach(ServerIdentifier id in list)
					{
						OpcUrl url = new OpcUrl(id);

						// Relies on OpcUrl equality; only the first identifier for a URL creates a
						// node, so a server listed in several categories appears once, under the
						// category that comes first in the list.
						if (!servers.Contains(url))
						{
							servers.Add(url);
							CustomTrace.GetInstance().TraceCode(
								CustomTrace.BrowseControls,
								TraceEventType.Information,
								CustomTrace.NoEventId,
								"HostNodeAPI::OnGetCOMServers",
								"Server category: {0}",
								new object[] { id.Category.ToString() });

							if (id.Category == ServerCategory.OpcDataAccessVariantCategory)
							{
								DAServerAPI api = new DAServerAPI(id.Url);
								COMServer server = new COMServer(parent, url, (int) TreeNodeBase.NodeImages.OpcDaServer11, m_BrowseChildren, m_BrowseStatus, m_BrowseCapabilities, false, api);
								server.Name = server.DisplayName;
								server.ToolTipText = server.Url.ToString();
								parent.AddChild(server, false);
							}
							else if (id.Category == ServerCategory.OpcDataAccessAutomationCategory)
							{
								DAServerAPI api = new DAServerAPI(id.Url);
								COMServer server = new COMServer(parent, url, (int) TreeNodeBase.NodeImages.OpcDaServer20, m_BrowseChildren, m_BrowseStatus, m_BrowseCapabilities, false, api);
								server.Name = server.DisplayName;
								server.ToolTipText = server.Url.ToString();
								parent.AddChild(server, false);
							}
							else if (id.Category == ServerCategory.OpcUaCategory)
							{
								DAServerAPI api = new DAServerAPI(id.Url);
								UAServer server = new UAServer(parent, url, (int) TreeNodeBase.NodeImages.UaServer, m_BrowseChildren, m_BrowseStatus, m_BrowseCapabilities, false, false, api);
								server.Name = server.DisplayName;
								server.ToolTipText = server.Url.ToString();
								parent.AddChild(server, false);
							}
							else if (id.Category == ServerCategory.OpcAlarmAndEventsCategory)
							{
								// Alarm and event servers get no browse API, unlike the other
								// categories.
								COMServer server = new COMServer(parent, url, (int) TreeNodeBase.NodeImages.OpcEventServer, m_BrowseChildren, m_BrowseStatus, m_BrowseCapabilities, false, null);
								server.Name = server.DisplayName;
								server.ToolTipText = server.Url.ToString();
								parent.AddChild(server, false);
							}
							else if (id.Category == ServerCategory.OpcBatchCategory)
							{
								DAServerAPI api = new DAServerAPI(id.Url);
								COMServer server = new COMServer(parent, url, (int) TreeNodeBase.NodeImages.OpcBatchServer, m_BrowseChildren, m_BrowseStatus, m_BrowseCapabilities, false, api);
								server.Name = server.DisplayName;
								server.ToolTipText = server.Url.ToString();
								parent.AddChild(server, false);
							}
						}
					}
				}
				catch(Exception e)
				{
					CustomTrace.GetInstance().TraceCode(
						CustomTrace.BrowseControls,
						TraceEventType.Error,
						CustomTrace.NoEventId,
						"HostNodeAPI::OnGetCOMServers",
						"{0} ex.Message : {1} , ex.StackTrace : {2} , InnerException {3} InnerException.Message : {4} , InnerException.StackTrace : {5}",
						new object [] { e.GetType().Name, e.Message, e.StackTrace,
						                e.InnerException == null ? "" : e.InnerException.GetType().Name,
						                e.InnerException == null ? "" : e.InnerException.Message,
						                e.InnerException == null ? "" : e.InnerException.StackTrace });

					// The error shows as one GenericNode holding the message; any server nodes
					// added before the exception stay.
					GenericNode gen = new GenericNode(parent, e.Message, (int) TreeNodeBase.NodeImages.Unclassified, false, false, null);
					parent.AddChild(gen, false);
				}
			}
			
			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"HostNodeAPI::OnGetCOMServers");

			// The same node is handed back through EndInvoke to the callback.
			return parent;
		}


		private static void AsyncCallbackFunction(IAsyncResult ar)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"HostNodeAPI::AsyncCallbackFunction");

			try
			{
				var getCOMServers = (GetCOMServersDelegate)ar.AsyncState;
				// EndInvoke rethrows any exception from OnGetCOMServers; in that case
				// OnCreateChildNodes does not run, and the node keeps its busy icon and suffix.
				var node = getCOMServers.EndInvoke(ar);

				CallbackDelegate pCBDelegate = new CallbackDelegate(OnCreateChildNodes);
				// Control.BeginInvoke posts the update to the thread that owns the TreeView,
				// because WinForms controls must only be changed on that thread.
				node.TreeNode.TreeView.BeginInvoke(pCBDelegate, node);

			}
			catch(Exception err)
			{
				CustomTrace.GetInstance().TraceCode(
					CustomTrace.BrowseControls,
					TraceEventType.Error,
				CustomTrace.NoEventId,
					"HostNodeAPI::AsyncCallbackFunction",
					"{0} ex.Message : {1} , ex.StackTrace : {2} , InnerException {3} InnerException.Message : {4} , InnerException.StackTrace : {5}",
					new object [] { err.GetType().Name, err.Message, err.StackTrace,
					                err.InnerException == null ? "" : err.InnerException.GetType().Name,
					                err.InnerException == null ? "" : err.InnerException.Message,
					                err.InnerException == null ? "" : err.InnerException.StackTrace });
			}

			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"HostNodeAPI::AsyncCallbackFunction");
		}


		private static void OnCreateChildNodes(HostNode parent)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"HostNodeAPI::OnCreateChildNodes",
				"Parent: {0}",
				new object[] { parent.Name });

			parent.SetChildrenVisible();

			if (parent.Children.Count > 0)
			{
				parent.TreeNode.ImageIndex = 
				parent.TreeNode.SelectedImageIndex = (int) TreeNodeBase.NodeImages.Host;
			}

			// Overrides the Host icon when nothing was found or the first child is a GenericNode,
			// meaning no categories were set or an error occurred; servers sorted first are never
			// GenericNodes.
			if (parent.Children.Count == 0 || parent.Children[0].GetType() == typeof(GenericNode))
			{
				parent.TreeNode.ImageIndex = 
				parent.TreeNode.SelectedImageIndex = (int) TreeNodeBase.NodeImages.Unknown;
			}

			// Removes the suffix added by GetChildren, leaving the rest of the text unchanged.
			parent.TreeNode.Text = parent.TreeNode.Text.Replace(";;browsing", "");

			parent.ResetRebrowsable();

			parent.ChildrenBrowsed = true;

			parent.TreeNode.Expand();

			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"HostNodeAPI::OnCreateChildNodes");
		}
	}
}
