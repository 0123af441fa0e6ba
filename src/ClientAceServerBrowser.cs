/*
 * Shows a tree of OPC servers grouped under root nodes for the local machine, the network,
 * user-entered remote machines, web services and recently used servers. It reports selection,
 * double clicks, drags and clicks on host-added context menu items back to the host. Properties
 * set before EndInit decide which roots exist. EndInit then loads or creates an XML settings file
 * and builds the roots, passing that shared XmlDocument, its path and a save flag to the list
 * APIs. Children are browsed only when a node expands, and each node's Tag holds the object that
 * drives it; plain strings mark placeholder entries the user renames to add items.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Xml;
using System.Security;
using System.IO;
using System.Text;
using System.Collections;

using Fenvovo.ClientAce.OpcCmn;
using Fenvovo.ClientAce.OpcDaClient;

namespace Fenvovo.ClientAce.BrowseControls
{
    /// <summary>
    /// Implements ISupportInitialize so that designer-set properties are all in place before
    /// EndInit builds the tree.
    /// </summary>
    [Description("Displays a browser to search for OPC Servers on the local computer and in the network"),
    ToolboxBitmap(typeof(ClientAceServerBrowser), "ClientAceToolBox.bmp")]
    public class ClientAceServerBrowser : System.Windows.Forms.UserControl, System.ComponentModel.ISupportInitialize
    {

        #region variables

        /// <summary>
        /// Label of the local root node; the next two constants label the network root and the
        /// user-maintained list of remote machines.
        /// </summary>
        private const string m_Localhost = "Local Machine";
        private const string m_RemoteMachine = "Remote Machine";
        private const string m_CustomRemoteMachines = "Custom Remote Machines";

        /// <summary>
        /// Raised with the new category list when OPCSpecifications is set; only the local machine
        /// node subscribes to it, in CreateLocalNode.
        /// </summary>
        internal delegate void SpecificationChanged(ServerCategory[] specs);

        public delegate void SelectionChangedEventHandler(bool serverIsSelected);
        public delegate void ServerDoubleClickedEventHandler();
        public delegate void ContextMenuItemClickedEventHandler(object menuItemHandle, System.EventArgs args);


        /// <summary>
        /// Bare file name; LoadPersistentFile joins it with up to three folders and keeps the first
        /// one that works in m_PersistentFile.
        /// </summary>
        readonly string m_PersistentFileName = "ServerBrowser.config.xml";
        /// <summary>
        /// The Show and Expand flags are read only while EndInit builds the roots, so changing them
        /// afterwards has no effect on the tree.
        /// </summary>
        bool m_ShowLocalMachine = true;
        bool m_ExpandLocalMachine;
        bool m_ShowRecentlyUsedServers;
        bool m_ShowCustomRemoteMachine = true;
        bool m_ExpandRecentlyUsedServers;
        bool m_ShowWebservices;
        bool m_ExpandWebservices;
        bool m_ShowRemoteMachine = true;
        bool m_BrowseStatus = true;

        /// <summary>
        /// Limits used when the list APIs are constructed; the count properties store into these
        /// only while the matching API is still null.
        /// </summary>
        int m_RecentlyUsedServerCount = 5;
        int m_CustomRemoteMachineCount = 5;

        /// <summary>
        /// Defaults to DA 1.0 servers and registered XML-DA servers; passed to the host, network
        /// and custom-machine APIs when they are built.
        /// </summary>
        ServerCategory[] m_ServerCategories = new ServerCategory[] { ServerCategory.CATID_DA10Server, ServerCategory.CATID_XMLDARegistered };

        /// <summary>
        /// Created in EndInit; stays null when ShowRecentlyUsedServers is false, which the count
        /// property and AddServer must allow for.
        /// </summary>
        RecentlyUsedServersAPI m_RecentlyUsedServersAPI;
        RecentlyUsedNodesAPI m_RecentlyUsedNodesAPI;
        WebservicesAPI m_WebservicesAPI;

        /// <summary>
        /// One document shared by every list API; each saves it to m_PersistentFile, so they must
        /// all see the same path and save flag.
        /// </summary>
        private XmlDocument m_PersistentDoc = new XmlDocument();
        private string m_PersistentFile;
        /// <summary>
        /// Replaced by the result of LoadPersistentFile; false means SavePersistentFile writes
        /// nothing.
        /// </summary>
        private bool m_SaveIsPossible = true;

        /// <summary>
        /// Maps an OpcType to the MenuItems the host added for servers of that type.
        /// </summary>
        private Hashtable m_AdditionalMenuItems = new Hashtable();
        /// <summary>
        /// Maps each added MenuItem to the handle the host supplied, so a click can be reported
        /// with that handle.
        /// </summary>
        private Hashtable m_AdditionalMenuItemsTable = new Hashtable();

        private System.Windows.Forms.TreeView treeView;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ImageList imageList;
        private System.Windows.Forms.ContextMenu contextMenu;


        #endregion variables



        #region public properties


        [Browsable(true),
        Description("The OPC server types to show in the browser"),
        Category("Browser Settings")]
        public ServerCategory[] OPCSpecifications
        {
            // Raises SpecChanged so the local machine node can refresh with the new categories;
            // the network API keeps the list it was given in EndInit.
            set
            {
                m_ServerCategories = value;
                OnSpecChanged(m_ServerCategories);
            }
            get { return m_ServerCategories; }
        }


        [Browsable(true),
        Description("The imagelist to use in the server browser"),
        Category("Browser Settings")]
        public System.Windows.Forms.ImageList ImageList
        {
            get { return treeView.ImageList; }
            // A null value is ignored, so the tree view always keeps an image list.
            set
            {
                if (value != null)
                {
                    treeView.ImageList = value;
                }
            }
        }


        [Browsable(true),
        Description("Whether the localhost node should be shown"),
        Category("Browser Settings")]
        public bool ShowLocalMachine
        {
            get { return m_ShowLocalMachine; }
            set { m_ShowLocalMachine = value; }
        }

        [Browsable(true),
        Description("Whether the localhost node should be initially expanded"),
        Category("Browser Settings")]
        public bool ExpandLocalMachine
        {
            get { return m_ExpandLocalMachine; }
            set { m_ExpandLocalMachine = value; }
        }


        [Browsable(true),
        Description("Whether the webservice node should be shown"),
        Category("Browser Settings")]
        public bool ShowWebservices
        {
            get { return m_ShowWebservices; }
            set { m_ShowWebservices = value; }
        }


        [Browsable(true),
        Description("Whether the network node should be shown"),
        Category("Browser Settings")]
        public bool ShowRemoteMachine
        {
            get { return m_ShowRemoteMachine; }
            set { m_ShowRemoteMachine = value; }
        }


        [Browsable(true),
        Description("Whether the webservices node should be initially expanded"),
        Category("Browser Settings")]
        public bool ExpandWebservices
        {
            get { return m_ExpandWebservices; }
            set { m_ExpandWebservices = value; }
        }


        [Browsable(true),
        Description("Whether the recently used servers node should be shown"),
        Category("Browser Settings")]
        public bool ShowRecentlyUsedServers
        {
            get { return m_ShowRecentlyUsedServers; }
            set { m_ShowRecentlyUsedServers = value; }
        }

        [Browsable(true),
        Description("Whether the recently used servers node should be initially expanded"),
        Category("Browser Settings")]
        public bool ExpandRecentlyUsedServers
        {
            get { return m_ExpandRecentlyUsedServers; }
            set { m_ExpandRecentlyUsedServers = value; }
        }

        [Browsable(true),
        Description("The count of the shown recently used servers"),
        Category("Browser Settings")]
        public int RecentlyUsedServerCount
        {
            // Once EndInit has created the API, the limit lives in the API; before that the field
            // holds it, so a designer value of 5 reaches the API's constructor.
            get
            {
                if (m_RecentlyUsedServersAPI != null)
                {
                    return m_RecentlyUsedServersAPI.MaxCount;
                }
                return m_RecentlyUsedServerCount;
            }
            set
            {
                if (m_RecentlyUsedServersAPI != null)
                {
                    m_RecentlyUsedServersAPI.MaxCount = value;
                }
                else
                {
                    m_RecentlyUsedServerCount = value;
                }
            }
        }



        [Browsable(true),
        Description("Whether the custom remote machine node should be shown"),
        Category("Browser Settings")]
        public bool ShowCustomRemoteMachine
        {
            get { return m_ShowCustomRemoteMachine; }
            set { m_ShowCustomRemoteMachine = value; }
        }


        [Browsable(true),
        Description("The count of the shown custom remote machines"),
        Category("Browser Settings")]
        public int CustomRemoteMachineCount
        {
            // Same pattern as RecentlyUsedServerCount, except the nodes API is created whenever
            // EndInit runs, since CreateNetworkNode builds it even when the node is hidden.
            get
            {
                if (m_RecentlyUsedNodesAPI != null)
                {
                    return m_RecentlyUsedNodesAPI.MaxCount;
                }
                return m_CustomRemoteMachineCount;
            }
            set
            {
                if (m_RecentlyUsedNodesAPI != null)
                {
                    m_RecentlyUsedNodesAPI.MaxCount = value;
                }
                else
                {
                    m_CustomRemoteMachineCount = value;
                }
            }
        }



        [Browsable(true),
        Description("Whether the Validate menu entry shoul be shown"),
        Category("Browser Settings")]
        public bool BrowseStatus
        {
            // Passed to the host-node and recently-used APIs in EndInit, so it must be set before
            // then.
            get { return m_BrowseStatus; }
            set { m_BrowseStatus = value; }
        }



        #endregion public properties



        #region construction and destruction

        public ClientAceServerBrowser()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Nothing to do here; all setup waits for EndInit, after the designer has set the
        /// properties.
        /// </summary>
        public void BeginInit()
        {

        }

        /// <summary>
        /// Skipped in the designer so no files are read and no APIs are started at design time. The
        /// order matters: the settings document and file path must exist before the list APIs
        /// receive them, and the host API must be initialized before CreateLocalNode reads it.
        /// </summary>
        public void EndInit()
        {
            if (DesignMode) return;


            LoadPersistentFile();

            APIManager.InitializeHostNodeAPI(false, m_BrowseStatus, false);

            CreateLocalNode();
            CreateNetworkNode();
            CreateWebServicesNode();
            CreateRecentlyUsedServersNode();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the tree view, its context menu and image list, and wires the tree events to the
        /// handlers below.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ClientAceServerBrowser));
            treeView = new TreeView();
            contextMenu = new ContextMenu();
            imageList = new ImageList(components);
            SuspendLayout();

            treeView.AccessibleName = "ACC_ServerBrowser_TreeView_treeView";
            treeView.ContextMenu = contextMenu;
            treeView.Dock = DockStyle.Fill;
            treeView.HideSelection = false;
            treeView.ImageIndex = 0;
            treeView.ImageList = imageList;
            treeView.Location = new Point(0, 0);
            treeView.Name = "treeView";
            treeView.SelectedImageIndex = 0;
            treeView.ShowNodeToolTips = true;
            treeView.Size = new Size(208, 200);
            treeView.TabIndex = 2;
            treeView.AfterLabelEdit += new NodeLabelEditEventHandler(treeView_AfterLabelEdit);
            treeView.BeforeExpand += new TreeViewCancelEventHandler(treeView_BeforeExpand);
            treeView.DoubleClick += new EventHandler(treeView_DoubleClick);
            treeView.AfterSelect += new TreeViewEventHandler(treeView_AfterSelect);
            treeView.MouseDown += new MouseEventHandler(treeView_MouseDown);
            treeView.BeforeSelect += new TreeViewCancelEventHandler(treeView_BeforeSelect);
            treeView.KeyDown += new KeyEventHandler(treeView_KeyDown);
            treeView.ItemDrag += new ItemDragEventHandler(treeView_ItemDrag);

            imageList.ImageStream = (ImageListStreamer)resources.GetObject("imageList.ImageStream");
            imageList.TransparentColor = Color.Magenta;
            imageList.Images.SetKeyName(0, "");
            imageList.Images.SetKeyName(1, "");
            imageList.Images.SetKeyName(2, "");
            imageList.Images.SetKeyName(3, "");
            imageList.Images.SetKeyName(4, "");
            imageList.Images.SetKeyName(5, "");
            imageList.Images.SetKeyName(6, "");
            imageList.Images.SetKeyName(7, "");
            imageList.Images.SetKeyName(8, "");
            imageList.Images.SetKeyName(9, "");
            imageList.Images.SetKeyName(10, "");
            imageList.Images.SetKeyName(11, "Folder.ico");
            imageList.Images.SetKeyName(12, "");
            imageList.Images.SetKeyName(13, "Item.ico");
            imageList.Images.SetKeyName(14, "");
            imageList.Images.SetKeyName(15, "");
            imageList.Images.SetKeyName(16, "Server Connected.ico");
            imageList.Images.SetKeyName(17, "Server Connect Error.ico");
            imageList.Images.SetKeyName(18, "Server Disconnected.ico");
            imageList.Images.SetKeyName(19, "");
            imageList.Images.SetKeyName(20, "");
            imageList.Images.SetKeyName(21, "");
            imageList.Images.SetKeyName(22, "");
            imageList.Images.SetKeyName(23, "");
            imageList.Images.SetKeyName(24, "");
            imageList.Images.SetKeyName(25, "");
            imageList.Images.SetKeyName(26, "");
            imageList.Images.SetKeyName(27, "");
            imageList.Images.SetKeyName(28, "");
            imageList.Images.SetKeyName(29, "");
            imageList.Images.SetKeyName(30, "");
            imageList.Images.SetKeyName(31, "");
            imageList.Images.SetKeyName(32, "Server UA Connected.ico");
            imageList.Images.SetKeyName(33, "Server UA Error.ico");
            imageList.Images.SetKeyName(34, "Server UA Disconnected.ico");

            AccessibleName = "ACC_ServerBrowser_UserControl_ClientAceServerBrowser";
            Controls.Add(treeView);
            Name = "ClientAceServerBrowser";
            Size = new Size(208, 200);
            ResumeLayout(false);
        }



        #region menu

        /// <summary>
        /// Adds the local machine root and subscribes it to SpecChanged so later category changes
        /// reach it.
        /// </summary>
        private void CreateLocalNode()
        {
            if (!m_ShowLocalMachine)
            {
                return;
            }

            HostNode localMachine;
            localMachine = new HostNode(null, m_Localhost, Resources.ICON_NODE, true, true, APIManager.HostNodeAPI, m_ServerCategories);
            this.SpecChanged += new SpecificationChanged(localMachine.ServerBrowserSpecChanged);
            localMachine.TreeNode.Tag = localMachine;
            treeView.Nodes.Add(localMachine.TreeNode);

            if (m_ExpandLocalMachine)
            {
                localMachine.TreeNode.Expand();
            }
        }

        /// <summary>
        /// The network root is optional, but the custom-machine API and its node are built either
        /// way because AddServer and label editing use m_RecentlyUsedNodesAPI; only adding the node
        /// to the tree depends on ShowCustomRemoteMachine.
        /// </summary>
        private void CreateNetworkNode()
        {
            if (m_ShowRemoteMachine)
            {
                APIManager.InitializeNetAPI(m_ServerCategories);
                GenericNode remoteMachine;
                remoteMachine = new GenericNode(null, m_RemoteMachine, Resources.ICON_NETWORKROOT, true, true, APIManager.NetAPI);
                treeView.Nodes.Add(remoteMachine.TreeNode);
            }


            m_RecentlyUsedNodesAPI = new RecentlyUsedNodesAPI(m_PersistentDoc, m_ServerCategories, m_PersistentFile,
                                                              m_SaveIsPossible, m_CustomRemoteMachineCount);

            GenericNode customRemoteMachine;
            customRemoteMachine = new GenericNode(null, m_CustomRemoteMachines, Resources.ICON_CUSTOMMACHINE, true, false, m_RecentlyUsedNodesAPI);
            m_RecentlyUsedNodesAPI.SetParent(customRemoteMachine);
            if (m_ShowCustomRemoteMachine)
            {
                treeView.Nodes.Add(customRemoteMachine.TreeNode);
            }
        }

        private void CreateWebServicesNode()
        {
            // Created even when the webservices node is hidden, because AddServer still adds
            // XML-DA URLs to this list.
            m_WebservicesAPI = new WebservicesAPI(m_PersistentDoc, m_PersistentFile, m_SaveIsPossible);

            GenericNode webservices = new GenericNode(null, "Webservices", Resources.ICON_RECENTLY, true, false, m_WebservicesAPI);
            m_WebservicesAPI.SetParent(webservices);
            if (!m_ShowWebservices)
            {
                return;
            }
            // Placeholder child whose Tag is the text string itself; F2 or selection makes it
            // editable, and AfterLabelEdit turns the typed label into a new webservice.
            TreeNode addServer = new TreeNode(WebservicesAPI.AddWebserviceText, Resources.ICON_NEW_XMLSERVER, Resources.ICON_NEW_SERVER);
            addServer.Tag = WebservicesAPI.AddWebserviceText;
            webservices.TreeNode.Tag = webservices;
            webservices.TreeNode.Nodes.Add(addServer);
            treeView.Nodes.Add(webservices.TreeNode);
            if (m_ExpandWebservices)
            {
                webservices.TreeNode.Expand();
            }
        }

        /// <summary>
        /// Reuses an existing API if one is already there, otherwise builds it with the configured
        /// count and the BrowseStatus flag.
        /// </summary>
        private void CreateRecentlyUsedServersNode()
        {
            if (!m_ShowRecentlyUsedServers)
            {
                return;
            }

            if (m_RecentlyUsedServersAPI == null)
            {
                m_RecentlyUsedServersAPI = new RecentlyUsedServersAPI(m_PersistentDoc, m_PersistentFile, m_SaveIsPossible, m_RecentlyUsedServerCount, false, m_BrowseStatus, false);
            }

            GenericNode recentlyUsedServersMachine;
            recentlyUsedServersMachine = new GenericNode(null, "Recently Used Servers", Resources.ICON_RECENTLY, true, false, m_RecentlyUsedServersAPI);
            m_RecentlyUsedServersAPI.SetParent(recentlyUsedServersMachine);
            recentlyUsedServersMachine.TreeNode.Tag = recentlyUsedServersMachine;
            treeView.Nodes.Add(recentlyUsedServersMachine.TreeNode);
            if (m_ExpandRecentlyUsedServers)
            {
                recentlyUsedServersMachine.TreeNode.Expand();
            }
        }


        #endregion menu



        #endregion construction and destruction



        #region OPC browsing


        /// <summary>
        /// Browses children at the moment of expansion, showing a wait cursor while it runs; COM
        /// server nodes are left out of this step.
        /// </summary>
        private void treeView_BeforeExpand(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
        {
            if (e != null && e.Node != null && e.Node.Tag != null)
            {
                // Exact type comparison, so a subclass of COMServer would still be browsed here.
                if (e.Node.Tag.GetType() != typeof(COMServer))
                {
                    Cursor.Current = Cursors.WaitCursor;
                    ((TreeNodeBase)e.Node.Tag).BrowseChildren();
                    Cursor.Current = Cursors.Default;
                }
            }
        }




        #endregion OPC browsing



        #region context menu

        /// <summary>
        /// Rebuilds the context menu for the node about to be selected: the node's own items first,
        /// then any host-added items for its server type.
        /// </summary>
        private void treeView_BeforeSelect(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
        {

            // Without clearing, every selection would append the same items again.
            contextMenu.MenuItems.Clear();
            // clear each time to prevent addition of ctx menu several times

            treeView.LabelEdit = false;

            if (e != null && e.Node != null && e.Node.Tag != null)
            {
                if (e.Node.Tag.GetType() != typeof(string) && ((TreeNodeBase)e.Node.Tag).MenuItems != null)
                {
                    contextMenu.MenuItems.AddRange(((TreeNodeBase)e.Node.Tag).MenuItems.ToArray());
                }

                if (e.Node.Tag.GetType() == typeof(COMServer))
                {
                    // A COM server whose API is DAServerAPI gets the DA items; any other COM
                    // server gets the AE items. If only the other list exists, the server gets
                    // nothing.
                    if (m_AdditionalMenuItems[OpcType.DA] != null && ((COMServer)e.Node.Tag).API is DAServerAPI)
                    {
                        contextMenu.MenuItems.AddRange(((MenuItems)m_AdditionalMenuItems[OpcType.DA]).ToArray());
                    }
                    else if (m_AdditionalMenuItems[OpcType.AE] != null && !(((COMServer)e.Node.Tag).API is DAServerAPI))
                    {
                        contextMenu.MenuItems.AddRange(((MenuItems)m_AdditionalMenuItems[OpcType.AE]).ToArray());
                    }
                }
                else if (e.Node.Tag.GetType() == typeof(XMLDAServer))
                {
                    if (m_AdditionalMenuItems[OpcType.XMLDA] != null)
                    {
                        contextMenu.MenuItems.AddRange(((MenuItems)m_AdditionalMenuItems[OpcType.XMLDA]).ToArray());
                    }
                }
            }
        }


        #endregion context menu



        #region editing functions

        /// <summary>
        /// F2 starts renaming only for webservice entries, custom remote machines and placeholder
        /// nodes, which are the tag types AfterLabelEdit knows how to handle.
        /// </summary>
        private void treeView_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F2)
            {
                System.Windows.Forms.TreeNode node = treeView.SelectedNode;

                if (node != null && node.Tag != null)
                {
                    Type type = node.Tag.GetType();
                    if (type == typeof(XMLDAServer) || type == typeof(HostNodeEx) || type == typeof(string))
                    {
                        treeView.LabelEdit = true;
                        node.BeginEdit();
                    }
                }
            }
        }

        /// <summary>
        /// Empty, unchanged or cancelled labels are rejected. For real entries a rename is done as
        /// add-new then remove-old, and only if the add succeeds. The tree view's own edit is
        /// always cancelled, so the node's text is never changed directly by the edit.
        /// </summary>
        private void treeView_AfterLabelEdit(object sender, System.Windows.Forms.NodeLabelEditEventArgs e)
        {
            if (e.Label == null || e.Label == e.Node.Text || e.Label == string.Empty)
            {
                e.CancelEdit = true;
                return;
            }

            if (e.Node.Tag.GetType() == typeof(XMLDAServer))
            {
                e.CancelEdit = !m_WebservicesAPI.AddWebservice(e.Label);
                if (!e.CancelEdit)
                {
                    m_WebservicesAPI.RemoveWebservice(e.Node.Text);
                    e.CancelEdit = true;
                }
            }
            else if (e.Node.Tag.GetType() == typeof(HostNodeEx))
            {
                e.CancelEdit = !m_RecentlyUsedNodesAPI.AddNode(e.Label);
                if (!e.CancelEdit)
                {
                    m_RecentlyUsedNodesAPI.RemoveNode(e.Node.Text);
                    e.CancelEdit = true;
                }
            }
            else if (e.Node.Tag.GetType() == typeof(string))
            {
                // Placeholder nodes: the label is added to the matching list and the placeholder
                // keeps its text. Node names are stored in lower case.
                if ((string)e.Node.Tag == WebservicesAPI.AddWebserviceText)
                {
                    m_WebservicesAPI.AddWebservice(e.Label);
                    e.CancelEdit = true;
                }
                if ((string)e.Node.Tag == RecentlyUsedNodesAPI.AddNodeText)
                {
                    m_RecentlyUsedNodesAPI.AddNode(e.Label.ToLower());
                    e.CancelEdit = true;
                }

                // Moves the selection off the placeholder to the node before it, which is null if
                // the placeholder is the first child.
                treeView.SelectedNode = e.Node.PrevNode;

            }
        }

        #endregion editing functions






        /// <summary>
        /// Placeholders become editable by a second click; every other selection reports to the
        /// host whether the selected node is a Server.
        /// </summary>
        private void treeView_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            if (e.Node != null && e.Node.Tag != null)
            {
                if (e.Node.Tag.GetType() == typeof(string))
                {
                    treeView.LabelEdit = true;
                }
                Server server;
                server = e.Node.Tag as Server;
                if (server != null)
                {
                    OnSelectionChanged(true);
                }
                else
                {
                    OnSelectionChanged(false);
                }
            }
        }




        /// <summary>
        /// Only Server nodes raise ServerDoubleClicked; double clicks on folders and placeholders
        /// are ignored here.
        /// </summary>
        private void treeView_DoubleClick(object sender, System.EventArgs e)
        {
            if (treeView.SelectedNode == null || treeView.SelectedNode.Tag == null)
                return;

            Server server = treeView.SelectedNode.Tag as Server;

            if (server != null)
                OnServerDoubleClicked();
        }

        /// <summary>
        /// Selects the node under the mouse on left and right clicks, so a right click shows the
        /// menu built for that node; clicking empty space clears the menu.
        /// </summary>
        private void treeView_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right || e.Button == MouseButtons.Left)
            {
                TreeNode node = treeView.GetNodeAt(e.X, e.Y);

                treeView.SelectedNode = node;

                if (node == null)
                {
                    treeView.ContextMenu.MenuItems.Clear();
                }
            }
        }


        #region additional functions

        public void AddServer(OpcUrl opcUrl)
        {
            if (!m_ShowRecentlyUsedServers)
                return;

            if (opcUrl.IsValid == true)
            {
                if (opcUrl.Type == OpcType.XMLDA)
                {
                    m_WebservicesAPI.AddWebservice(opcUrl.Url);
                }
                else
                {
                    m_RecentlyUsedServersAPI.AddServer(opcUrl);
                }

                if (opcUrl.HostName != null && opcUrl.HostName != "127.0.0.1" && opcUrl.HostName != "localhost")
                {
                    m_RecentlyUsedNodesAPI.AddNode(opcUrl.HostName);
                }

                SavePersistentFile();
            }
        }

        /// <summary>
        /// Runs the selected server's validate handler as if its menu entry had been clicked; does
        /// nothing when no server is selected.
        /// </summary>
        public void ValidateServer()
        {
            Server server;

            server = treeView.SelectedNode == null ? null : treeView.SelectedNode.Tag as Server;

            if (server != null)
            {
                server.menuItemHandlerValidate(this, System.EventArgs.Empty);
            }
        }

        /// <summary>
        /// Returns an OpcUrl built from an empty string, never null, when the selection is not a
        /// server.
        /// </summary>
        public OpcUrl GetSelectedServer()
        {
            Server server = treeView.SelectedNode == null ? null : treeView.SelectedNode.Tag as Server;

            if (server != null)
            {
                return server.Url;
            }

            return new OpcUrl("");
        }

        /// <summary>
        /// The first item for a type creates that type's list. Each item gets a new MenuItem, so
        /// the handle table never sees a duplicate key.
        /// </summary>
        public void AddContextMenuItem(string menuItem, object menuItemHandle, OpcType type)
        {
            MenuItems itemList = (MenuItems)m_AdditionalMenuItems[type];
            if (itemList == null)
            {
                itemList = new MenuItems();
                m_AdditionalMenuItems.Add(type, itemList);
            }

            MenuItem item = new MenuItem(menuItem, new System.EventHandler(OnContextMenuItemClicked));
            itemList.Add(item);

            m_AdditionalMenuItemsTable.Add(item, menuItemHandle);
        }

        /// <summary>
        /// Collapses the tree and clears ChildrenBrowsed on the top-level nodes only, so their
        /// children are browsed again on the next expand.
        /// </summary>
        public void RebrowseAll()
        {
            treeView.CollapseAll();
            foreach (TreeNode node in treeView.Nodes)
            {
                ((TreeNodeBase)node.Tag).ChildrenBrowsed = false;
            }
        }

        #endregion additional functions



        #region events for external timee control


        #region serverselection

        public event SelectionChangedEventHandler SelectionChanged;
        /// <summary>
        /// Raises SelectionChanged if anyone is subscribed; called from AfterSelect.
        /// </summary>
        public void OnSelectionChanged(bool serverIsSelected)
        {
            if (SelectionChanged != null)
                SelectionChanged(serverIsSelected);
        }
        #endregion serverselection


        #region double click on server in tree view

        public event ServerDoubleClickedEventHandler ServerDoubleClicked;
        public void OnServerDoubleClicked()
        {
            if (ServerDoubleClicked != null)
                ServerDoubleClicked();
        }

        #endregion doubleclick on server in tree view


        #region specificationchanged

        event SpecificationChanged SpecChanged;
        /// <summary>
        /// Private event, so it is only reachable from inside this class.
        /// </summary>
        internal void OnSpecChanged(ServerCategory[] specs)
        {
            if (SpecChanged != null)
                SpecChanged(specs);
        }

        #endregion specificationchanged


        #region context menu item clicked

        public event ContextMenuItemClickedEventHandler ContextMenuItemClicked;
        /// <summary>
        /// Translates the clicked MenuItem back to the handle the host registered for it in
        /// AddContextMenuItem.
        /// </summary>
        void OnContextMenuItemClicked(object sender, System.EventArgs args)
        {
            if (ContextMenuItemClicked != null)
                ContextMenuItemClicked(m_AdditionalMenuItemsTable[sender], args);
        }
        #endregion context menu item clicked

        #endregion events for external timee control


        /// <summary>
        /// Only server nodes can be dragged; the data carried is the server's OpcUrl.
        /// </summary>
        private void treeView_ItemDrag(object sender, System.Windows.Forms.ItemDragEventArgs e)
        {
            Server server = ((TreeNode)e.Item).Tag as Server;

            if (server != null)
            {
                treeView.DoDragDrop(server.Url, DragDropEffects.All);
            }
        }


        #region persitency


        /// <summary>
        /// Writes the shared document to the file chosen at load time, replacing its contents, in
        /// UTF-8.
        /// </summary>
        private void SavePersistentFile()
        {
            if (m_SaveIsPossible)
            {
                StreamWriter sw = new StreamWriter(m_PersistentFile, false, Encoding.UTF8);
                m_PersistentDoc.Save(sw);
                sw.Close();
            }
        }

        /// <summary>
        /// Tries the executable's folder, then the user's application-data folder, then the temp
        /// folder, stopping at the first that works. m_PersistentFile ends up pointing at the last
        /// path tried, and m_SaveIsPossible records whether that attempt succeeded.
        /// </summary>
        private void LoadPersistentFile()
        {
            // preferred - ServerBrowser.config.xml in the same dir as the executable
            m_PersistentFile = Path.Combine(Application.StartupPath, m_PersistentFileName);
            bool ok = LoadPersistentFile(m_PersistentFile);

            if (!ok)
            {
                // second try - fallback, if startupdir is write protected
                string s = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                m_PersistentFile = Path.Combine(s, m_PersistentFileName);
                ok = LoadPersistentFile(m_PersistentFile);
            }

            if (!ok)
            {
                // last try - fallback, if appdir is write protected
                string s = Path.GetTempPath();
                m_PersistentFile = Path.Combine(s, m_PersistentFileName);
                ok = LoadPersistentFile(m_PersistentFile);
            }

            m_SaveIsPossible = ok;
        }

        /// <summary>
        /// For an existing file, the XML is loaded only if it can be opened for read and write; a
        /// denied access or a load error returns false so the caller moves on. For a missing file,
        /// the access check fails, but a new file is created instead, and the result depends only
        /// on whether that creation succeeds.
        /// </summary>
        private bool LoadPersistentFile(string file)
        {
            bool ok = CheckAccessRights(file);

            if (File.Exists(file))
            {
                if (ok)
                {
                    try
                    {
                        // Clearing the resolver stops the loader from fetching external resources
                        // such as DTDs the file refers to.
                        m_PersistentDoc.XmlResolver = null;
                        m_PersistentDoc.Load(file);
                    }
                    catch
                    {
                        ok = false;
                    }
                }
            }
            else
            {
                try
                {
                    CreateNewPersistentFile(file);
                    ok = true;
                }
                catch
                {
                    ok = false;
                }
            }

            return ok;
        }

        /// <summary>
        /// Opens the file for read and write and closes it at once. Missing files, locks, denied
        /// access and unsupported paths all return false, while other exception types are not
        /// caught here.
        /// </summary>
        private bool CheckAccessRights(string file)
        {
            try
            {
                FileStream s = File.Open(file, FileMode.Open, FileAccess.ReadWrite);
                s.Close();
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
            catch (SecurityException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes a fresh document with root ServerBrowser and an empty RecentlyUsedServers
        /// element, overwriting any file at that path, in UTF-8. What an earlier location left in
        /// the document is dropped first.
        /// </summary>
        private void CreateNewPersistentFile(string file)
        {
            m_PersistentDoc.RemoveAll();
            XmlElement elemBase = m_PersistentDoc.CreateElement("ServerBrowser");
            m_PersistentDoc.AppendChild(elemBase);

            XmlElement firstChild = m_PersistentDoc.CreateElement("RecentlyUsedServers");
            elemBase.AppendChild(firstChild);

            StreamWriter sw = new StreamWriter(file, false, Encoding.UTF8);
            m_PersistentDoc.Save(sw);
            sw.Close();
        }

        #endregion persitency
    }
}
