/*
 * Models a server entry in the browse tree, built on TreeNodeBase, that holds three browse flags
 * and switches for showing items and properties. The constructor passes the URL text to the base
 * class as the node name, stores the URL, and builds the context menu. One menu handler asks the
 * node's browse API for its children. The other detaches the node from its parent's lists or from
 * the tree view, then raises ServerRemoved. Subclasses supply their own display names and extra
 * menu entries.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
namespace Fenvovo.ClientAce.BrowseControls
{
	internal abstract class Server : TreeNodeBase , IDABrowsable
	{
		public delegate void RemovedServer(object sender, EventArgs args);
        #region Fields

        /// <summary>
        /// The three browse flags below start from the constructor arguments and can be changed
        /// later through their properties.
        /// </summary>
        private bool m_BrowseStatus = false;
        private bool m_BrowseCapabilities = false;
        private bool m_BrowseChildren = false;
        private bool m_ShowPropertiesInTree = false;
        private bool m_ShowPropertiesInBrackets = false;

        /// <summary>
        /// Items are shown by default. Turning this off also clears both property switches the next
        /// time either of them is read.
        /// </summary>
        private bool m_ShowItemsInTree = true;
        protected OpcUrl m_Url = null;

        #endregion

        #region IDABrowsable Properties

        public bool BrowseStatus
        {
            get
            {
                return m_BrowseStatus;
            }
            set
            {
                m_BrowseStatus = value;
            }
        }

        public bool BrowseCapabilities
        {
            get
            {
                return m_BrowseCapabilities;
            }
            set
            {
                m_BrowseCapabilities = value;
            }
        }

        public bool BrowseChildren
        {
            get
            {
                return m_BrowseChildren;
            }
            set
            {
                m_BrowseChildren = value;
            }
        }

        /// <summary>
        /// True when at least two of the three browse flags are set. For example, status plus
        /// children gives true, and capabilities alone gives false.
        /// </summary>
        public bool HasMultipleSubRoots
        {
            get
            {
                if ((this.BrowseStatus == true && this.BrowseCapabilities == true) ||
                    (this.BrowseStatus == true && this.BrowseChildren == true) ||
                    (this.BrowseChildren == true && this.BrowseCapabilities == true))
                    return true;
                else
                    return false;
            }
        }

        public bool ShowPropertiesInBrackets
        {
            get
            {
                // Reading this while items are hidden clears the stored flag. Switching items back
                // on later therefore leaves properties off until they are set again.
                if (m_ShowItemsInTree == false)
                    m_ShowPropertiesInBrackets = false;

                return m_ShowPropertiesInBrackets;
            }
            set
            {
                m_ShowPropertiesInBrackets = value;
            }
        }

        public bool ShowPropertiesInTree
        {
            get
            {
                if (m_ShowItemsInTree == false)
                    m_ShowPropertiesInTree = false;

                return m_ShowPropertiesInTree;
            }
            set
            {
                m_ShowPropertiesInTree = value;
            }
        }

        public bool ShowItemsInTree
        {
            get
            {
                return m_ShowItemsInTree;
            }
            set
            {
                m_ShowItemsInTree = value;
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Both display names fall back to the node name; subclasses override the getters.
        /// </summary>
        public virtual string DisplayName
        {
            get
            {
                return this.Name;
            }
            set
            {
                this.Name = value;
            }
        }

        public virtual string DisplayNameWithHost
        {
            get
            {
                return this.Name;
            }
            set
            {
                this.Name = value;
            }
        }

        public OpcUrl Url
        {
            get
            {
                return m_Url;
            }
            set
            {
                m_Url = value;
            }
        }

        #endregion

        /// <summary>
        /// url must not be null, because url.Url is read to become the node name passed to the base
        /// class.
        /// </summary>
        protected Server(TreeNodeBase parent, OpcUrl url, int imageIndex, bool browseChildren, bool browseStatus, bool browseCapabilities, bool isRebrowsable, IBrowseAPI api)
            : base(parent, url.Url, imageIndex, browseChildren, isRebrowsable, api)
        {
            m_Url = url;
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "Server::Server", "treeNodeBase: {0}, name: {1}, imageIndex: {2}, browseChildren: {3}, browseStatus: {4}, browseCapabilities: {5}, isRebrowsable: {6}", parent == null ? "" : parent.Name, url.Url, imageIndex.ToString(), browseChildren.ToString(), browseStatus.ToString(), browseCapabilities.ToString(), isRebrowsable.ToString());

            m_BrowseStatus = browseStatus;
            m_BrowseCapabilities = browseCapabilities;
            m_BrowseChildren = browseChildren;

            // Validate Server appears only for servers that browse status. Remove Server is added
            // for every server, after any Rebrowse item the base constructor added.
            if (m_BrowseStatus)
            {
                MenuItems.Add(new MenuItem("Validate Server", new EventHandler(menuItemHandlerValidate)));
            }
            MenuItems.Add(new MenuItem("Remove Server", new EventHandler(this.menuItemHandlerRemoveServer)));

            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "Server::Server");
        }

        /// <summary>
        /// Asks the API for this node's children directly, without the HasChildren and
        /// ChildrenBrowsed checks that BrowseChildren applies.
        /// </summary>
        public void menuItemHandlerValidate(object sender, EventArgs args)
        {
            if(this.API != null)
                API.GetChildren(this);
        }

        public void menuItemHandlerRemoveServer(object sender, EventArgs args)
        {
            // A child server is removed from both its parent's displayed nodes and its parent's
            // Children list. A top-level server is removed from the tree view's root nodes, which
            // needs its TreeNode to be attached to a tree view.
            if (this.Parent != null)
            {
                this.Parent.TreeNode.Nodes.Remove(this.TreeNode);
                this.Parent.Children.Remove(this);
            }
            else
            {
                this.TreeNode.TreeView.Nodes.Remove(this.TreeNode);
            }
            // Subscribers are notified only after the node has left the tree.
            if (this.ServerRemoved != null)
            {
                ServerRemoved(this, EventArgs.Empty);
            }
        }
        #region Events
        public event Server.RemovedServer ServerRemoved;

        private void OnServerRemoved(object sender, EventArgs args)
        {
            if (ServerRemoved != null)
                ServerRemoved(sender, args);
        }

        #endregion
    }
}
