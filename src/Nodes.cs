using System;
using System.Diagnostics;
using System.Windows.Forms;
using Fenvovo.ClientAce.OpcCmn;

namespace Fenvovo.ClientAce.BrowseControls
{
	/// <summary>
	/// A plain tree node: a top node, a network or domain (Tag holds its NetResource), a status
	/// line or an error. Tag is null at the top of the network.
	/// </summary>
	internal class GenericNode : TreeNodeBase
	{
		private object m_Tag;

		public object Tag
		{
			get { return m_Tag; }
			set { m_Tag = value; }
		}

		public GenericNode(TreeNodeBase parent, string name, int imageIndex, bool hasChildren, bool isRebrowsable, IBrowseAPI api)
			: base(parent, name, imageIndex, hasChildren, isRebrowsable, api)
		{
		}
	}

	/// <summary>
	/// A machine whose servers HostNodeAPI lists, filtered by the node's server categories.
	/// </summary>
	internal class HostNode : TreeNodeBase
	{
		private ServerCategory[] m_Categories;

		public HostNode(TreeNodeBase parent, string name, int imageIndex, bool hasChildren, bool isRebrowsable, HostNodeAPI api, ServerCategory[] categories)
			: base(parent, name, imageIndex, hasChildren, isRebrowsable, api)
		{
			CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "HostNode::HostNode", "name: {0}", name);
			m_Categories = categories;
			CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "HostNode::HostNode");
		}

		public ServerCategory[] GetCategories()
		{
			return m_Categories;
		}

		/// <summary>
		/// The node browses with the new categories from its next browse on.
		/// </summary>
		public void ServerBrowserSpecChanged(ServerCategory[] specs)
		{
			m_Categories = specs;
		}
	}

	/// <summary>
	/// A machine of the custom remote machine list; its Remove Machine item takes it out of the
	/// tree and then raises ServerRemoved, so the list can forget it.
	/// </summary>
	internal class HostNodeEx : HostNode
	{
		public delegate void RemovedServer(object sender, EventArgs args);
		public event RemovedServer ServerRemoved;

		public HostNodeEx(TreeNodeBase parent, string name, int imageIndex, bool hasChildren, bool isRebrowsable, HostNodeAPI api, ServerCategory[] categories)
			: base(parent, name, imageIndex, hasChildren, isRebrowsable, api, categories)
		{
			MenuItems.Add(new MenuItem("Remove Machine", new EventHandler(this.menuItemHandlerRemoveServer)));
		}

		public void menuItemHandlerRemoveServer(object sender, EventArgs args)
		{
			Parent.TreeNode.Nodes.Remove(TreeNode);
			Parent.Children.Remove(this);
			if (ServerRemoved != null)
			{
				ServerRemoved(this, EventArgs.Empty);
			}
		}
	}

	/// <summary>
	/// Fills the Remote Machine node and its network and domain nodes from the Windows network.
	/// </summary>
	internal class NetAPI : IBrowseAPI
	{
		private readonly ServerCategory[] m_Categories;
		private readonly WNetEnumWrapper m_Wrapper = new WNetEnumWrapper();

		public NetAPI(ServerCategory[] categories)
		{
			m_Categories = categories;
		}

		public void GetChildren(TreeNodeBase parent)
		{
			CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "NetAPI::GetChildren", "Parent: {0}", parent.Name);
			m_Wrapper.WNetOpenEnum(((GenericNode)parent).Tag, parent, m_Categories);
			parent.SetChildrenVisible();
			parent.ChildrenBrowsed = true;
			CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "NetAPI::GetChildren");
		}
	}

	/// <summary>
	/// An OPC UA server node.
	/// </summary>
	internal class UAServer : Server
	{
		public UAServer(TreeNodeBase parent, OpcUrl url, int imageIndex, bool browseChildren, bool browseStatus, bool browseCapabilities, bool isRebrowsable, bool isEditable, IBrowseAPI api)
			: base(parent, url, imageIndex, browseChildren, browseStatus, browseCapabilities, isRebrowsable, api)
		{
		}
	}

	/// <summary>
	/// A UA server node of the recently used server list.
	/// </summary>
	internal class UAServerEx : UAServer
	{
		public UAServerEx(TreeNodeBase parent, OpcUrl url, int imageIndex, bool browseChildren, bool browseStatus, bool browseCapabilities, bool isRebrowsable, bool isEditable, IBrowseAPI api)
			: base(parent, url, imageIndex, browseChildren, browseStatus, browseCapabilities, isRebrowsable, isEditable, api)
		{
		}
	}
}
