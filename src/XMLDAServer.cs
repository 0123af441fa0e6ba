/*
 * Represents an XML-DA server node whose name can be edited in the tree; renaming it switches the
 * node to a new DAServerAPI built from the new name.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using Fenvovo.ClientAce.OpcCmn;
namespace Fenvovo.ClientAce.BrowseControls
{
	internal class XMLDAServer : Server
	{
        #region Properties

        public override string Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                // Setting the name it already has is no rename.
                if (value == base.Name) return;
                // A rename builds a new API from the name and marks children as not browsed, so
                // the next BrowseChildren queries the new server. It also collapses the node and
                // clears the stored URL, leaving Url null.
                base.Name = value;
                API = new DAServerAPI(value);
                ChildrenBrowsed = false;
                this.TreeNode.Collapse();
                m_Url = null;
            }
        }

        #endregion

        public XMLDAServer(TreeNodeBase parent, OpcUrl url, int imageIndex, bool browseChildren, bool browseStatus, bool browseCapabilities, bool isRebrowsable, bool isEditable, DAServerAPI api) : base(parent, url, imageIndex, browseChildren, browseStatus, browseCapabilities, isRebrowsable, api)
        {
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "XMLDAServer::XMLDAServer", "treeNodeBase: {0}, url: {1}, imageIndex: {2}, browseChildren: {3}, browseStatus: {4}, browseCapabilities: {5}, isRebrowsable: {6}, isEditable: {7}", parent == null ? "" : parent.Name, url.Url, imageIndex.ToString(), browseChildren.ToString(), browseStatus.ToString(), browseCapabilities.ToString(), isRebrowsable.ToString(), isEditable.ToString());

            // Edit Server is offered only when isEditable is set.
            if (isEditable)
            {
                MenuItems.Add(new MenuItem("Edit Server", new EventHandler(this.menuItemHandlerEditServer)));
            }

            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "XMLDAServer::XMLDAServer");        
        }

        /// <summary>
        /// Calls GetChildren directly, without BrowseChildren's checks; the cast requires API to be
        /// a DAServerAPI.
        /// </summary>
        public void menuItemHandlerGetStatus(object sender, EventArgs args)
        {
            ((DAServerAPI)API).GetChildren((TreeNodeBase)this);
        }

        public void menuItemHandlerEditServer(Object sender, EventArgs args)
        {            
            // Label editing is switched on for the whole tree view before editing starts on this
            // node.
            TreeNode.TreeView.LabelEdit = true;
            TreeNode.BeginEdit();
        }
    }
}
