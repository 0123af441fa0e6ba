/*
 * Pairs a browse-tree model node with a lazily created Windows Forms TreeNode, keeping a Children
 * list next to the displayed child nodes. Until children are fetched, a dummy child makes the node
 * expandable. BrowseChildren removes the dummy and hands the node to its IBrowseAPI. AddChild,
 * ClearChildren and SetChildrenVisible keep the list and the display in step. A Rebrowse menu item
 * clears the children and fetches them again. SetParentsUnrebrowsable and ResetRebrowsable, called
 * in pairs, block rebrowsing on a node and its ancestors between the two calls.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Fenvovo.ClientAce.BrowseControls
{
	internal abstract class TreeNodeBase
	{
        /// <summary>
        /// Image list indexes of the node kinds, taken from the Resources constants.
        /// </summary>
        public enum NodeImages
        {
            Host = Resources.ICON_NODE,
            Busy = Resources.ICON_TIME,
            Unclassified = Resources.ICON_HINT,
            Unknown = Resources.ICON_NODEERROR,
            OpcDaGroup = Resources.ICON_NEW_NODE,
            OpcDaServer11 = Resources.ICON_DASERVER,
            OpcDaServer20 = Resources.ICON_DASERVER,
            UaServer = Resources.ICON_UASERVER,
            OpcEventServer = Resources.ICON_AESERVER,
            OpcBatchServer = Resources.ICON_DASERVER
        }

        #region Fields

        private int m_ImageIndex;
        private string m_Name = String.Empty;
        private string m_ToolTip = String.Empty;
        private bool m_ChildrenBrowsed = false;
        private bool m_HasChildren = false;
        private bool m_IsRebrowsable = false;
        /// <summary>
        /// Holds the IsRebrowsable value from before the first unmatched SetParentsUnrebrowsable
        /// call; it is restored when the count below returns to zero.
        /// </summary>
        private bool m_IsRebrowsableStorage = false;
        /// <summary>
        /// Number of SetParentsUnrebrowsable calls reaching this node that ResetRebrowsable has not
        /// yet matched. Ancestors also count the calls passed up from their descendants.
        /// </summary>
        private int m_AsyncChildrenCount = 0;
        private TreeNodeBase m_Parent = null;
        private TreeNodeBases m_Children = new TreeNodeBases();
        private IBrowseAPI m_API = null;
        private TreeNode m_TreeNode = null;
        /// <summary>
        /// Placeholder child that gives the node an expand marker before real children exist; the
        /// same instance is added and removed each time.
        /// </summary>
        private readonly TreeNode m_Dummy = new TreeNode("dummy");
        private MenuItems m_MenuItems = new MenuItems();
        /// <summary>
        /// Created only when the node is constructed rebrowsable; otherwise it stays null.
        /// </summary>
        private readonly MenuItem m_MenuItemRebrowse;

        #endregion

        #region Public Properties

        public MenuItems MenuItems
        {
            get
            {
                return m_MenuItems;
            }
            set
            {
                m_MenuItems = value;
            }
        }

        public bool IsRebrowsable
        {
            get   
            {
                return m_IsRebrowsable;
            }
            set    
            {
                // The menu item is added or removed only when the value actually changes, so
                // repeated sets do not duplicate it.
                if (m_IsRebrowsable != value && value != false) // Set from false to true
                {
                    m_MenuItems.Add(m_MenuItemRebrowse);
                }
                else if (m_IsRebrowsable != value && value == false) // Set from true to false
                {
                    m_MenuItems.Remove(m_MenuItemRebrowse);
                }
                m_IsRebrowsable = value;
            }
        }

        internal IBrowseAPI API
        {
            get
            {
                return m_API;
            }
            set
            {
                m_API = value;
            }
        }

        public virtual string Name
        {
            get
            {
                return m_Name;
            }
            set
            {
                if (m_TreeNode != null) // If TreeNode is initialized, set the node text
                    m_TreeNode.Text = value;

                m_Name = value;
            }
        }

        public virtual string ToolTipText
        {
            get
            {
                return m_ToolTip;
            }
            set
            {
                if (m_TreeNode != null) // If TreeNode is initialized, set the node's tooltip
                    m_TreeNode.ToolTipText = value;

                m_ToolTip = value;
            }
        }

        public int ImageIndex
        {
            get
            {
                return m_ImageIndex;
            }
            set
            {
                m_ImageIndex = value;
                // Goes through the TreeNode property, so setting the index creates the TreeNode if
                // needed. The selected image is set to match the normal one.
                TreeNode.ImageIndex = TreeNode.SelectedImageIndex = m_ImageIndex;
            }
        }

        /// <summary>
        /// ChildrenBrowsed is set to TRUE when child nodes have been successfully browsed.
        /// </summary>
        public bool ChildrenBrowsed
        {
            get
            {
                return m_ChildrenBrowsed;
            }
            set
            {
                m_ChildrenBrowsed = value;
            }
        }

        /// <summary>
        /// HasChildren is set to TRUE if the server has items to browse.
        /// </summary>
        public bool HasChildren
        {
            get
            {
                return m_HasChildren;
            }
            set
            {
                m_HasChildren = value;
            }
        }

        public TreeNodeBase Parent
        {
            get
            {
                return m_Parent;
            }
            set
            {
                m_Parent = value;
            }
        }

        public TreeNodeBases Children
        {
            get
            {
                return m_Children;
            }
            set
            {
                m_Children = value;
            }
        }

        public TreeNode TreeNode
        {
            get
            {
                if (m_TreeNode == null) // If not yet created, create the tree node.
                {
                    // Tag points back to this object, so code holding the TreeNode can reach the
                    // model node. The dummy is added only when children are expected and none have
                    // been added yet.
                    m_TreeNode = new TreeNode(Name, m_ImageIndex, m_ImageIndex);
                    m_TreeNode.Tag = this;
                    m_TreeNode.ToolTipText = m_ToolTip;

                    if (HasChildren && m_Children.Count == 0)
                        m_TreeNode.Nodes.Add(m_Dummy);
                }

                return m_TreeNode;
            }
        }

        #endregion

		/// <summary>
		/// Only stores parent; attaching the node to its parent is left to AddChild.
		/// </summary>
		protected TreeNodeBase (TreeNodeBase parent, string name, int imageIndex, bool hasChildren, bool isRebrowsable, IBrowseAPI api)
		{
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "TreeNodeBase::TreeNodeBase", "treeNodeBase: {0}, name: {1}, imageIndex: {2}, hasChildren: {3}, isRebrowsable: {4}", parent == null ? "" : parent.Name, name, imageIndex.ToString(), hasChildren.ToString(), isRebrowsable.ToString());
			m_Parent = parent;
			m_Name = name;
			m_ImageIndex = imageIndex;
			m_HasChildren = hasChildren;
            m_IsRebrowsable = isRebrowsable;
            m_API = api;

            if (m_IsRebrowsable == true)
            {
                m_MenuItemRebrowse = new MenuItem("Rebrowse", new EventHandler(this.menuItemHandlerRebrowse));
                m_MenuItems.Add(m_MenuItemRebrowse);
            }

            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "TreeNodeBase::TreeNodeBase");
        }

        public virtual void menuItemHandlerRebrowse(object sender, EventArgs args)
        {
            // The lock covers only the check; clearing and browsing run outside it. ClearChildren
            // resets ChildrenBrowsed, so BrowseChildren queries the API again.
            lock (this)
            {
                if (this.IsRebrowsable == false)
                {
                    return;
                }
            }

            this.ClearChildren(true);
            BrowseChildren();
        }

        public void BrowseChildren()
		{
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "TreeNodeBase::BrowseChildren");
			if (m_HasChildren)
			{
                // Nothing here sets ChildrenBrowsed, so it stays false after this call unless
                // something else sets it. The Children list is replaced before the API call, which
                // drops earlier entries.
                if (m_API != null && m_ChildrenBrowsed == false)
				{
					RemoveDummy();
					m_Children = new TreeNodeBases();
					API.GetChildren(this);
				}
			}

            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "TreeNodeBase::BrowseChildren");
        }

        public void AddChild(TreeNodeBase child, bool showInTree)
        {
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "TreeNodeBase::AddChild", "child: {0}, showInTree: {1}", child.m_Name, showInTree.ToString());
            // Removing the dummy first keeps the placeholder from sitting next to real children.
            // Reading TreeNode below creates this node's TreeNode if it did not exist.
            RemoveDummy();
            m_Children.Add(child);

            if (showInTree)
                TreeNode.Nodes.Add(child.TreeNode);

            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "TreeNodeBase::AddChild");
        }

        public void AddChild(TreeNodeBase child, int index)
        {
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "TreeNodeBase::AddChild", "child: {0}, index: {1}", child.m_Name, index.ToString());
            RemoveDummy();
            // The index counts displayed nodes; Children takes the same place, so both orders stay
            // aligned.
            m_Children.Insert(index, child);
            TreeNode.Nodes.Insert(index, child.TreeNode);
            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "TreeNodeBase::AddChild");
        }

        /// <summary>
        /// Rebrowse calls this with a dummy so the node can be expanded again; SetChildrenVisible
        /// calls it without one.
        /// </summary>
        public void ClearChildren(bool addDummy)
		{
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "TreeNodeBase::ClearChildren", "addDummy: {0}", addDummy.ToString());
            m_Children = new TreeNodeBases();
			ChildrenBrowsed = false;
            try
            {
                // Reading TreeNode creates it if needed, which the dummy step below relies on;
                // exceptions from clearing are ignored.
                TreeNode.Nodes.Clear();
            }
            catch (Exception)
            {
            }

			if (addDummy)
			{
				m_TreeNode.Nodes.Add(m_Dummy);
				// Collapsing leaves only the placeholder visible until the node is expanded again.
				m_TreeNode.Collapse();
			}

            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "TreeNodeBase::ClearChildren");
        }

        private void RemoveDummy()
		{
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "TreeNodeBase::RemoveDummy");
            if (m_TreeNode != null)
				if (m_TreeNode.Nodes.Contains(m_Dummy))
					m_TreeNode.Nodes.Remove(m_Dummy);

            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "TreeNodeBase::RemoveDummy");
        }

		/// <summary>
		/// Disables rebrowsing here and, through the recursive call, in every ancestor, locking
		/// each node from child to root. Example: a rebrowsable node gets two calls. The first
		/// stores true and sets the count to 1. The second leaves the stored true in place and
		/// raises the count to 2.
		/// </summary>
		public void SetParentsUnrebrowsable()
		{
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "TreeNodeBase::SetParentsUnrebrowsable");
            lock (this)
            {
                if (m_MenuItemRebrowse != null)
                {
                    m_MenuItemRebrowse.Enabled = false;
                }

                // This protection avoids IsRebrowsableStorage from being set to false by subsequent children
                if (m_AsyncChildrenCount == 0)
                {
                    m_IsRebrowsableStorage = this.IsRebrowsable;
                }       

                this.IsRebrowsable = false;

                if (Parent != null)
                {
                    Parent.SetParentsUnrebrowsable();
                }

                m_AsyncChildrenCount++;
            }

            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "TreeNodeBase::SetParentsUnrebrowsable");
        }

		/// <summary>
		/// Undoes one SetParentsUnrebrowsable call on this node and each ancestor. The menu item is
		/// enabled on every call, but IsRebrowsable is restored only at count zero. Continuing the
		/// example, the first reset leaves it false at count 1, and the second restores true at
		/// count 0.
		/// </summary>
		public void ResetRebrowsable()
		{
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "TreeNodeBase::ResetRebrowsable");

            lock (this)
            {
                if (m_MenuItemRebrowse != null)
                {
                    m_MenuItemRebrowse.Enabled = true;
                }

                m_AsyncChildrenCount--;

                if (m_AsyncChildrenCount == 0)
                {
                    IsRebrowsable = m_IsRebrowsableStorage;
                }

                if (Parent != null)
                {
                    Parent.ResetRebrowsable();
                }
            }

            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "TreeNodeBase::ResetRebrowsable");
        }

        public void SetChildrenVisible()
        {
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "TreeNodeBase::SetChildrenVisible");
            // The copy keeps the old entries, because ClearChildren swaps in a new empty list.
            // AddChild then refills that list with each child displayed, in the original order.
            TreeNodeBases children = m_Children.Clone();
            ClearChildren(false);
            foreach (TreeNodeBase child in children)
                AddChild(child, true);

            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "TreeNodeBase::SetChildrenVisible");
        }
	}
}
