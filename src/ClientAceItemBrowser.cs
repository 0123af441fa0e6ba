/*
 * Provides a Windows Forms control for browsing OPC DA, XML-DA and UA servers: a tree of server
 * address spaces beside an item list and a property list for the selected node. Servers come in
 * through AddServer, Connect, drag and drop or the server browser dialog. CreateRootNode gives
 * each server a DaServerMgt, a client handle and a root node, kept in three hashtables that must
 * stay in step. Expanding a node browses its children, first preparing client and server
 * certificates for secured UA endpoints. State callbacks find their root node by client handle,
 * and the last client certificate thumbprint is kept in a small XML file.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Fenvovo.ClientAce.OpcDaClient;
using Fenvovo.ClientAce.OpcCmn; 
using System.Xml;
using System.IO;

namespace Fenvovo.ClientAce.BrowseControls
{
    /// <summary>
    /// The toolbox bitmap and description attributes only affect how the control appears in a
    /// designer. The class also implements ISupportInitialize so that EndInit can build the layout
    /// once all designer-set properties are in place.
    /// </summary>
    [System.Drawing.ToolboxBitmap(typeof(ClientAceItemBrowser), "ClientAceToolBox.bmp")]
    [System.ComponentModel.Description("Displays a browser to navigate thru the address space of an OPC Data Access server")]
    public class ClientAceItemBrowser : System.Windows.Forms.UserControl, System.ComponentModel.ISupportInitialize
    {
        #region constants

        /// <summary>
        /// Shown in the item list when an item's access rights, data type, item name or item path
        /// has no value.
        /// </summary>
        private const string m_NotDefined = "not defined";
        /// <summary>
        /// Access-right labels for the AccessRights column, chosen in CreateItemList from the
        /// item's AccessRights value.
        /// </summary>
        private const string m_ReadWrite = "read/write";
        private const string m_ReadOnly = "read only";
        private const string m_WriteOnly = "write only";
        /// <summary>
        /// File name of the thumbprint store. LoadThumbprint combines it with the startup folder,
        /// the application data folder and the temp folder, in that order.
        /// </summary>
        private const string m_PersistentFileName = "ItemBrowser.config.xml";
        /// <summary>
        /// Text of the server browser node. Setting AllowMultipleServers to true and adding a
        /// server through the dialog both put this text back.
        /// </summary>
        private const string m_InternalServerBrowserTextAdd = "Click to change server";

        #endregion

        #region server icons

        /// <summary>
        /// States a server root node can be drawn in. GetIconIndex turns a state and a server type
        /// into an image list index.
        /// </summary>
        private enum ServerIcon
        {
            CONNECTED,
            DISCONNECTED,
            ERROR
        }

        #endregion

        #region Membervariables

        /// <summary>
        /// Maps each server's OpcUrl to its DaServerMgt. CreateRootNode fills it together with
        /// m_ServerNodes and m_ClientHandles, and ResetItemBrowser, the single-server path of
        /// AddServer and OnRemoveServer empty them, so the three stay in step.
        /// </summary>
        private readonly Hashtable m_Servers = new Hashtable();              // DaServerMgt
        /// <summary>
        /// Maps a client handle to the root TreeNode of that server, so RemoveChildren can find the
        /// node a state callback belongs to.
        /// </summary>
        private readonly Hashtable m_ServerNodes = new Hashtable();          // TreeNodeBase
        /// <summary>
        /// Maps a server's OpcUrl to the client handle it was given. OnRemoveServer uses it to find
        /// the m_ServerNodes entry to drop.
        /// </summary>
        private readonly Hashtable m_ClientHandles = new Hashtable();        // int

        /// <summary>
        /// Next client handle to hand out. It starts at 0, grows by one for each created root node
        /// and returns to 0 when all servers are cleared, so handles are unique only among the
        /// servers currently shown.
        /// </summary>
        private int m_ClientHandle;

        /// <summary>
        /// Layout and tree display flags. Several setters disconnect every server before changing
        /// them, because the tree content already browsed was built with the old settings.
        /// </summary>
        private bool m_ShowPropertyList = true;
        private bool m_ShowItemList = true;
        private bool m_ShowItemsInTree = true;
        private bool m_ShowPropertiesInTree;
        private bool m_ShowPropertiesInBrackets;
        private bool m_ShowServerStatus;
        private bool m_ShowServerCapabilities;
        private bool m_ShowItemNameAndPathColumn = true;
        private bool m_SwitchTabPages = true;
        private bool m_ShowAddServerMenuItem = true;
        private bool m_ShowInternalServerBrowser;
        private bool m_AllowMultipleServers;

        /// <summary>
        /// The extra root node that opens the server browser dialog. Its Tag is the dialog, which
        /// is how the tree handlers tell it apart from server nodes.
        /// </summary>
        private TreeNode m_ServerBrowserNode;
        private ServerBrowserDlg m_InternalServerBrowser;

        /// <summary>
        /// Server of the currently selected tree node. treeView_AfterSelect sets it, and it is
        /// cleared when nothing or the server browser node is selected. Items get it as their
        /// ServerUrl before they are handed out by drag or double click.
        /// </summary>
        private OpcUrl m_UsedServer;
        private OpcUrl m_CurrentUrl;
        /// <summary>
        /// Connect and Disconnect are shared by every server node's context menu. Their Enabled
        /// state is reset from the clicked node's icon in treeView_MouseDown, from state callbacks
        /// and by the connect and disconnect methods.
        /// </summary>
        private readonly System.Windows.Forms.MenuItem m_MenuItemConnect;
        private readonly System.Windows.Forms.MenuItem m_MenuItemDisconnect;
        private readonly System.Windows.Forms.MenuItem m_AddServerMenuItem;
        /// <summary>
        /// Shared XML document for the thumbprint store. LoadThumbprint loads into it,
        /// CreateNewPersistentFile rebuilds it and SaveThumbprint edits and writes it, so a save
        /// relies on a load having run first.
        /// </summary>
        private XmlDocument m_PersistentDoc = new XmlDocument();
        /// <summary>
        /// Path of the thumbprint file last tried by LoadThumbprint, which SaveThumbprint writes
        /// to.
        /// </summary>
        private string m_PersistentFile;
        /// <summary>
        /// Set by LoadThumbprint to whether any of its three locations worked. While it is false,
        /// SaveThumbprint does nothing.
        /// </summary>
        bool m_SaveIsPossible = true;
        private System.Windows.Forms.TreeView treeView;
        private System.Windows.Forms.Panel panelProperties;
        private System.Windows.Forms.Panel panelBrowser;
        private System.Windows.Forms.Panel panelMain;
        private System.Windows.Forms.Splitter splitter2;
        private System.Windows.Forms.ListView itemList;
        private System.Windows.Forms.ColumnHeader colAccessRights;
        private System.Windows.Forms.ColumnHeader colDataType;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage tabPageItemList;
        private System.Windows.Forms.TabPage tabPageProperties;
        private System.Windows.Forms.ListView propertyList;
        private System.Windows.Forms.ColumnHeader colProperty;
        private System.Windows.Forms.ImageList imageList;
        private System.Windows.Forms.ColumnHeader colName;
        private System.Windows.Forms.ColumnHeader colItemPath;
        private System.Windows.Forms.ColumnHeader colItemName;
        private System.Windows.Forms.ColumnHeader colValue;

        #endregion

        #region Public Properties

        /// <summary>
        /// Only read when the context menu is rebuilt on mouse down, so a change takes effect at
        /// the next click.
        /// </summary>
        [System.ComponentModel.Browsable(true),
        System.ComponentModel.Category("Browser Settings")]
        public bool ShowAddServerMenuItem
        {
            get
            {
                return m_ShowAddServerMenuItem;
            }

            set
            {
                m_ShowAddServerMenuItem = value;
            }
        }

        [System.ComponentModel.Browsable(true),
        System.ComponentModel.Category("Browser Settings")]
        public bool ShowPropertyList
        {
            get
            {
                return m_ShowPropertyList;
            }
    
            // A real change disconnects all servers and rebuilds the panel layout through
            // CreateItemBrowser. Setting the same value does nothing.
            set
            {
                if (m_ShowPropertyList != value)
                {
                    m_ShowPropertyList = value;
                    DisconnectAll();
                    CreateItemBrowser();
                }
            }
        }

        [System.ComponentModel.Category("Browser Settings")]
        [System.ComponentModel.Browsable(true)]
        public bool ShowItemList
        {
            get
            {
                return m_ShowItemList;
            }
    
            // Works like ShowPropertyList: on a real change the servers are disconnected and the
            // layout is rebuilt for the new combination of lists.
            set
            {
                if (m_ShowItemList != value)
                {
                    DisconnectAll();
                    m_ShowItemList = value;
                    CreateItemBrowser();
                }
            }
        }        

        [System.ComponentModel.Browsable(true),
        System.ComponentModel.Category("Browser Settings")]
        public bool ShowItemsInTree
        {
            get
            {
                return m_ShowItemsInTree;
            }
    
            // Every set pushes the three tree flags to the root nodes through SetIDABrowsable, but
            // only a real change disconnects the servers first.
            set
            {
                if (m_ShowItemsInTree != value)
                {
                    DisconnectAll();
                }
    
                m_ShowItemsInTree = value;
                this.SetIDABrowsable();
            }
        }

        [System.ComponentModel.Category("Browser Settings")]
        [System.ComponentModel.Browsable(true)]
        public bool ShowPropertiesInTree
        {
            // Properties are only shown in the tree when items are. While ShowItemsInTree is
            // false, the getter reports false and also clears the stored flag.
            get
            {
                if (!m_ShowItemsInTree)
                {
                    m_ShowPropertiesInTree = false;
                }
                return m_ShowPropertiesInTree;
            }
    
            set
            {
                if (m_ShowPropertiesInTree != value)
                {
                    DisconnectAll();
                }
    
                m_ShowPropertiesInTree = value;
                this.SetIDABrowsable();
            }
        }

        [System.ComponentModel.Category("Browser Settings")]
        [System.ComponentModel.Browsable(true)]
        public bool ShowPropertiesInBrackets
        {
            // Follows the same rule as ShowPropertiesInTree: it is false whenever items are not
            // shown in the tree, and the stored flag is cleared on read.
            get
            {
                if (!m_ShowItemsInTree)
                {
                    m_ShowPropertiesInBrackets = false;
                }
                return m_ShowPropertiesInBrackets;
            }
    
            set
            {
                if (m_ShowPropertiesInBrackets != value)
                {
                    DisconnectAll();
                }
    
                m_ShowPropertiesInBrackets = value;
                this.SetIDABrowsable();
            }
        }
    
        [System.ComponentModel.Category("Browser Settings")]
        [System.ComponentModel.Browsable(true)]
        public bool ShowServerStatus
        {
            get
            {
                return m_ShowServerStatus;
            }
    
            // A change disconnects all servers. The value is only read by CreateRootNode, so it
            // reaches servers added afterwards. ShowServerCapabilities below behaves the same way.
            set
            {
                if (m_ShowServerStatus != value)
                {
                    DisconnectAll();
                }
    
                m_ShowServerStatus = value;
            }
        }

        [System.ComponentModel.Browsable(true),
        System.ComponentModel.Category("Browser Settings")]
        public bool ShowServerCapabilities
        {
            get
            {
                return m_ShowServerCapabilities;
            }
    
            set
            {
                if (m_ShowServerCapabilities != value)
                {
                    DisconnectAll();
                }
    
                m_ShowServerCapabilities = value;
            }
        }

        [System.ComponentModel.Browsable(true),
        System.ComponentModel.Category("Browser Settings")]
        public bool SwitchTabpages
        {
            // Automatic tab switching needs both lists, because only then is the tab control in
            // use. With either list hidden the getter reports false, whatever was set.
            get
            {
                if (!m_ShowPropertyList || !m_ShowItemList)
                {
                    return false;
                }
                return m_SwitchTabPages;
            }
    
            set
            {
                m_SwitchTabPages = value;
            }
        }

        [System.ComponentModel.Category("Browser Settings")]
        [System.ComponentModel.Browsable(true)]
        public bool ShowItemNameAndPath
        {
            get
            {
                return m_ShowItemNameAndPathColumn;
            }
    
            set
            {
                m_ShowItemNameAndPathColumn = value;
            }
        }

        [System.ComponentModel.Category("Browser Settings")]
        [System.ComponentModel.Browsable(true)]
        public int BrowserWidth
        {
            // Reads and writes the width of the tree panel directly, so the value is not stored
            // separately.
            get
            {
                return this.panelBrowser.Width;
            }
    
            set
            {
                this.panelBrowser.Width = value;
            }
        }

        [System.ComponentModel.Browsable(false)]
        private OpcUrl UsedServer
        {
            get
            {
                return m_UsedServer;
            }
    
            set
            {
                m_UsedServer = value;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public OpcUrl[] Servers
        {
            // Builds an array of the server URLs held in m_Servers. The Contains check keeps each
            // URL once in the result.
            get
            {
                ArrayList arrayList = new ArrayList();
                foreach (OpcUrl url in m_Servers.Keys)
                {
                    if (!arrayList.Contains(url))
                    {
                        arrayList.Add(url);
                    }
                }
                return (OpcUrl[])arrayList.ToArray(typeof(OpcUrl));
            }
        }

        [System.ComponentModel.Browsable(true),
        System.ComponentModel.Category("Browser Settings"),
        System.ComponentModel.Description("Show the internal server browser")]
        public bool ShowInternalServerBrowser
        {
            get
            {
                return m_ShowInternalServerBrowser;
            }
            // Acts only on a change. False to true inserts the server browser node at the top of
            // the tree, and true to false removes it. The node object itself is kept for reuse.
            set
            {
                bool oldValue = m_ShowInternalServerBrowser;
                m_ShowInternalServerBrowser = value;
                if (!oldValue && value)
                {
                    CreateServerBrowserNode();
                }
                else if (oldValue && !value)
                {
                    RemoveServerBrowserNode();
                }
            }
        }

        [System.ComponentModel.Browsable(true),
        System.ComponentModel.Category("Browser Settings"),
        System.ComponentModel.Description("Whether multiple servers are shown in the itembrowser")]
        public bool AllowMultipleServers
        {
            get
            {
                return m_AllowMultipleServers;
            }
            // Changing the value resets the browser, which drops every server. When the server
            // browser node exists and the new value is true, its text is set back to the
            // add-server text.
            set
            {
                if (m_AllowMultipleServers != value)
                {
                    ResetItemBrowser();
                }

                if (null != m_ServerBrowserNode)
                {
                    if (value)
                    {
                        m_ServerBrowserNode.Text = m_InternalServerBrowserTextAdd;
                    }
                }

                m_AllowMultipleServers = value;
            }
        }

        #endregion

        #region private properties

        private ServerBrowserDlg InternalServerBrowser
        {
            // Creates the server browser dialog on first use and returns the same instance
            // afterwards, so its state is kept between openings.
            get
            {
                if (m_InternalServerBrowser == null)
                {
                    m_InternalServerBrowser = new ServerBrowserDlg();
                }

                return m_InternalServerBrowser;
            }
        }

        private TreeNode ServerBrowserNode
        {
            // Creates the node on first access. CreateServerBrowserNode only inserts it into the
            // tree when ShowInternalServerBrowser is true, so the node can exist without being
            // shown.
            get
            {
                if (m_ServerBrowserNode == null)
                {
                    CreateServerBrowserNode();
                }

                return m_ServerBrowserNode;
            }
        }

        #endregion

        #region constructor

        public ClientAceItemBrowser()
        {
            CustomTrace.GetInstance().TraceCodeEntry(
                CustomTrace.BrowseControls, System.Diagnostics.TraceEventType.Verbose,CustomTrace.NoEventId,
                "ItemBrowser::OPCItemBrowser");

            InitializeComponent();

            // The tree gets one context menu. treeView_MouseDown rebuilds its items on every mouse
            // down from m_AdditionalMenuItems and the clicked node.
            treeView.ContextMenu = new ContextMenu();
            MenuItems additionalMenuItems = new MenuItems();
            // Connect and Disconnect are the first entries registered for server nodes.
            // AddContextMenuItem with NodeType.Server appends after them.
            m_AdditionalMenuItems.Add(NodeType.Server, additionalMenuItems);
            m_MenuItemConnect = new MenuItem("Connect", new EventHandler(OnMenuItemConnectClicked));
            additionalMenuItems.Add(m_MenuItemConnect);
            m_MenuItemDisconnect = new MenuItem("Disconnect", new EventHandler(OnMenuItemDisconnectClicked));
            additionalMenuItems.Add(m_MenuItemDisconnect);
            // Add Server is not registered under any node type. treeView_MouseDown adds it for
            // clicks on empty space or on the server browser node.
            m_AddServerMenuItem = new MenuItem("Add Server", new EventHandler(OnMenuItemAddServerClicked));

            CustomTrace.GetInstance().TraceCodeExit(
                CustomTrace.BrowseControls,System.Diagnostics.TraceEventType.Verbose,CustomTrace.NoEventId,
                "ItemBrowser::OPCItemBrowser");

			// Subscribed here and removed again in Dispose.
			CertificateConfiguration.Instance.ConfigurationChanged +=
                new CertificateConfiguration.CertConfChangedHandler(certificateConfigurationChanged);
        }

		#endregion

		#region public methods

        /// <summary>
        /// When disposing, it unsubscribes from certificate configuration and from every server's
        /// state changes before disconnecting, so no state callback reaches a control that is being
        /// torn down. Any failure is traced, and disposal of the designer components still follows.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    CertificateConfiguration.Instance.ConfigurationChanged -=
                        new CertificateConfiguration.CertConfChangedHandler(certificateConfigurationChanged);
                    foreach (DaServerMgt mgt in m_Servers.Values)
                    {
                        mgt.ServerStateChanged -= new DaServerMgt.ServerStateChangedEventHandler(server_ServerStateChanged);
                    }

                    foreach (OpcUrl url in m_Servers.Keys)
                    {
                        DaServerMgt mgt = m_Servers[url] as DaServerMgt;
                        if ((mgt != null) && mgt.IsConnected)
                        {
                            mgt.Disconnect();
                        }
                    }
                }
                catch (Exception exception)
                {
                    CustomTrace.GetInstance().TraceCode(CustomTrace.BrowseControls,System.Diagnostics.TraceEventType.Error,CustomTrace.NoEventId,
                        "ItemBrowser::Dispose","{0} ex.Message : {1} , ex.StackTrace : {2} , InnerException {3} InnerException.Message : {4} , InnerException.StackTrace : {5}",
                        exception.GetType().Name ,exception.Message , exception.StackTrace,
                        (exception.InnerException == null ? "" : exception.InnerException.GetType().Name),
                        (exception.InnerException == null ? "" :  exception.InnerException.Message),
                        (exception.InnerException == null ? "" : exception.InnerException.StackTrace));
                }
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }


        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ClientAceItemBrowser));
            this.treeView = new System.Windows.Forms.TreeView();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.panelProperties = new System.Windows.Forms.Panel();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabPageItemList = new System.Windows.Forms.TabPage();
            this.itemList = new System.Windows.Forms.ListView();
            this.colName = new System.Windows.Forms.ColumnHeader();
            this.colAccessRights = new System.Windows.Forms.ColumnHeader();
            this.colDataType = new System.Windows.Forms.ColumnHeader();
            this.colItemName = new System.Windows.Forms.ColumnHeader();
            this.colItemPath = new System.Windows.Forms.ColumnHeader();
            this.tabPageProperties = new System.Windows.Forms.TabPage();
            this.propertyList = new System.Windows.Forms.ListView();
            this.colProperty = new System.Windows.Forms.ColumnHeader();
            this.colValue = new System.Windows.Forms.ColumnHeader();
            this.panelBrowser = new System.Windows.Forms.Panel();
            this.panelMain = new System.Windows.Forms.Panel();
            this.splitter2 = new System.Windows.Forms.Splitter();
            this.panelProperties.SuspendLayout();
            this.tabControl.SuspendLayout();
            this.tabPageItemList.SuspendLayout();
            this.tabPageProperties.SuspendLayout();
            this.panelBrowser.SuspendLayout();
            this.panelMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // treeView
            // 
            this.treeView.AccessibleName = "ACC_ItemBrowser_TreeView_treeView";
            this.treeView.AllowDrop = true;
            this.treeView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeView.HideSelection = false;
            this.treeView.ImageIndex = 0;
            this.treeView.ImageList = this.imageList;
            this.treeView.Location = new System.Drawing.Point(0, 0);
            this.treeView.Name = "treeView";
            this.treeView.SelectedImageIndex = 0;
            this.treeView.Size = new System.Drawing.Size(204, 416);
            this.treeView.TabIndex = 0;
            this.treeView.AfterLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.treeView_AfterLabelEdit);
            this.treeView.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeView_BeforeExpand);
            this.treeView.DoubleClick += new System.EventHandler(this.treeView_DoubleClick);
            this.treeView.DragDrop += new System.Windows.Forms.DragEventHandler(this.treeView_DragDrop);
            this.treeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView_AfterSelect);
            this.treeView.MouseDown += new System.Windows.Forms.MouseEventHandler(this.treeView_MouseDown);
            this.treeView.DragEnter += new System.Windows.Forms.DragEventHandler(this.treeView_DragEnter);
            this.treeView.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeView_BeforeSelect);
            this.treeView.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.treeView_ItemDrag);
            // 
            // imageList
            // 
            this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = System.Drawing.Color.Magenta;
            this.imageList.Images.SetKeyName(0, "");
            this.imageList.Images.SetKeyName(1, "");
            this.imageList.Images.SetKeyName(2, "");
            this.imageList.Images.SetKeyName(3, "");
            this.imageList.Images.SetKeyName(4, "");
            this.imageList.Images.SetKeyName(5, "");
            this.imageList.Images.SetKeyName(6, "");
            this.imageList.Images.SetKeyName(7, "");
            this.imageList.Images.SetKeyName(8, "");
            this.imageList.Images.SetKeyName(9, "");
            this.imageList.Images.SetKeyName(10, "");
            this.imageList.Images.SetKeyName(11, "Folder.ico");
            this.imageList.Images.SetKeyName(12, "");
            this.imageList.Images.SetKeyName(13, "Item.ico");
            this.imageList.Images.SetKeyName(14, "");
            this.imageList.Images.SetKeyName(15, "");
            this.imageList.Images.SetKeyName(16, "Fenvovo Server Connected.ico");
            this.imageList.Images.SetKeyName(17, "Fenvovo Server Connect Error.ico");
            this.imageList.Images.SetKeyName(18, "Fenvovo Server Disconnected.ico");
            this.imageList.Images.SetKeyName(19, "");
            this.imageList.Images.SetKeyName(20, "");
            this.imageList.Images.SetKeyName(21, "");
            this.imageList.Images.SetKeyName(22, "");
            this.imageList.Images.SetKeyName(23, "");
            this.imageList.Images.SetKeyName(24, "");
            this.imageList.Images.SetKeyName(25, "");
            this.imageList.Images.SetKeyName(26, "");
            this.imageList.Images.SetKeyName(27, "");
            this.imageList.Images.SetKeyName(28, "");
            this.imageList.Images.SetKeyName(29, "");
            this.imageList.Images.SetKeyName(30, "");
            this.imageList.Images.SetKeyName(31, "node.bmp");
            this.imageList.Images.SetKeyName(32, "Server UA Connected.ico");
            this.imageList.Images.SetKeyName(33, "Server UA Error.ico");
            this.imageList.Images.SetKeyName(34, "Server UA Disconnected.ico");
            // 
            // panelProperties
            // 
            this.panelProperties.AccessibleName = "ACC_ItemBrowser_Panel_panelProperties";
            this.panelProperties.Controls.Add(this.tabControl);
            this.panelProperties.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelProperties.Location = new System.Drawing.Point(204, 0);
            this.panelProperties.Name = "panelProperties";
            this.panelProperties.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.panelProperties.Size = new System.Drawing.Size(452, 416);
            this.panelProperties.TabIndex = 1;
            // 
            // tabControl
            // 
            this.tabControl.AccessibleName = "ACC_ItemBrowser_TabControl_tabControl";
            this.tabControl.Controls.Add(this.tabPageItemList);
            this.tabControl.Controls.Add(this.tabPageProperties);
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Location = new System.Drawing.Point(0, 0);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(452, 416);
            this.tabControl.TabIndex = 1;
            // 
            // tabPageItemList
            // 
            this.tabPageItemList.AccessibleName = "ACC_ItemBrowser_TabPage_tabPageItemList";
            this.tabPageItemList.Controls.Add(this.itemList);
            this.tabPageItemList.Location = new System.Drawing.Point(4, 22);
            this.tabPageItemList.Name = "tabPageItemList";
            this.tabPageItemList.Size = new System.Drawing.Size(444, 390);
            this.tabPageItemList.TabIndex = 0;
            this.tabPageItemList.Text = "Itemlist";
            // 
            // itemList
            // 
            this.itemList.AccessibleName = "ACC_ItemBrowser_ListView_itemList";
            this.itemList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colName,
            this.colAccessRights,
            this.colDataType,
            this.colItemName,
            this.colItemPath});
            this.itemList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.itemList.HideSelection = false;
            this.itemList.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.itemList.LargeImageList = this.imageList;
            this.itemList.Location = new System.Drawing.Point(0, 0);
            this.itemList.Name = "itemList";
            this.itemList.Size = new System.Drawing.Size(444, 390);
            this.itemList.SmallImageList = this.imageList;
            this.itemList.TabIndex = 0;
            this.itemList.UseCompatibleStateImageBehavior = false;
            this.itemList.View = System.Windows.Forms.View.Details;
            this.itemList.SelectedIndexChanged += new System.EventHandler(this.itemList_SelectedIndexChanged);
            this.itemList.DoubleClick += new System.EventHandler(this.itemList_DoubleClick);
            this.itemList.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.itemList_ItemDrag);
            // 
            // colName
            // 
            this.colName.Text = "Name";
            this.colName.Width = 80;
            // 
            // colAccessRights
            // 
            this.colAccessRights.Text = "AccessRights";
            this.colAccessRights.Width = 80;
            // 
            // colDataType
            // 
            this.colDataType.Text = "DataType";
            this.colDataType.Width = 80;
            // 
            // colItemName
            // 
            this.colItemName.Text = "ItemName";
            this.colItemName.Width = 80;
            // 
            // colItemPath
            // 
            this.colItemPath.Text = "ItemPath";
            this.colItemPath.Width = 80;
            // 
            // tabPageProperties
            // 
            this.tabPageProperties.AccessibleName = "ACC_ItemBrowser_TabPage_tabPageProperties";
            this.tabPageProperties.Controls.Add(this.propertyList);
            this.tabPageProperties.Location = new System.Drawing.Point(4, 22);
            this.tabPageProperties.Name = "tabPageProperties";
            this.tabPageProperties.Size = new System.Drawing.Size(444, 390);
            this.tabPageProperties.TabIndex = 1;
            this.tabPageProperties.Text = "Properties";
            // 
            // propertyList
            // 
            this.propertyList.AccessibleName = "ACC_ItemBrowser_ListView_propertyList";
            this.propertyList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colProperty,
            this.colValue});
            this.propertyList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.propertyList.LargeImageList = this.imageList;
            this.propertyList.Location = new System.Drawing.Point(0, 0);
            this.propertyList.Name = "propertyList";
            this.propertyList.Size = new System.Drawing.Size(444, 390);
            this.propertyList.SmallImageList = this.imageList;
            this.propertyList.TabIndex = 0;
            this.propertyList.UseCompatibleStateImageBehavior = false;
            this.propertyList.View = System.Windows.Forms.View.Details;
            // 
            // colProperty
            // 
            this.colProperty.Text = "Property";
            this.colProperty.Width = 80;
            // 
            // colValue
            // 
            this.colValue.Text = "Value";
            this.colValue.Width = 80;
            // 
            // panelBrowser
            // 
            this.panelBrowser.AccessibleName = "ACC_ItemBrowser_Panel_panelBrowser";
            this.panelBrowser.Controls.Add(this.treeView);
            this.panelBrowser.Dock = System.Windows.Forms.DockStyle.Left;
            this.panelBrowser.Location = new System.Drawing.Point(0, 0);
            this.panelBrowser.Name = "panelBrowser";
            this.panelBrowser.Size = new System.Drawing.Size(204, 416);
            this.panelBrowser.TabIndex = 2;
            // 
            // panelMain
            // 
            this.panelMain.AccessibleName = "ACC_ItemBrowser_Panel_panelMain";
            this.panelMain.Controls.Add(this.splitter2);
            this.panelMain.Controls.Add(this.panelProperties);
            this.panelMain.Controls.Add(this.panelBrowser);
            this.panelMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelMain.Location = new System.Drawing.Point(0, 0);
            this.panelMain.Name = "panelMain";
            this.panelMain.Size = new System.Drawing.Size(656, 416);
            this.panelMain.TabIndex = 3;
            // 
            // splitter2
            // 
            this.splitter2.AccessibleName = "ACC_ItemBrowser_Splitter_splitter2";
            this.splitter2.BackColor = System.Drawing.SystemColors.Control;
            this.splitter2.Location = new System.Drawing.Point(204, 0);
            this.splitter2.Name = "splitter2";
            this.splitter2.Size = new System.Drawing.Size(3, 416);
            this.splitter2.TabIndex = 4;
            this.splitter2.TabStop = false;
            // 
            // ClientAceItemBrowser
            // 
            this.AccessibleName = "ACC_ItemBrowser_UserControl_OPCItemBrowser";
            this.AllowDrop = true;
            this.Controls.Add(this.panelMain);
            this.Name = "ClientAceItemBrowser";
            this.Size = new System.Drawing.Size(656, 416);
            this.panelProperties.ResumeLayout(false);
            this.tabControl.ResumeLayout(false);
            this.tabPageItemList.ResumeLayout(false);
            this.tabPageProperties.ResumeLayout(false);
            this.panelBrowser.ResumeLayout(false);
            this.panelMain.ResumeLayout(false);
            this.ResumeLayout(false);

        }

            #endregion


        /// <summary>
        /// Rebuilds the control tree for the four combinations of ShowItemList and
        /// ShowPropertyList. With one list only, that list fills the right panel; with both, they
        /// sit on the two tabs; with neither, the tree panel alone fills the control. For example,
        /// item list on and property list off gives panelProperties holding itemList directly, with
        /// no tab control.
        /// </summary>
        private void CreateItemBrowser()
        {
            if ((!m_ShowItemList) && m_ShowPropertyList)
            {
                panelProperties.Controls.Clear();
                panelProperties.Controls.Add(propertyList);
                propertyList.Dock = DockStyle.Fill;
            }

            if (m_ShowItemList && (!m_ShowPropertyList))
            {
                panelProperties.Controls.Clear();
                panelProperties.Controls.Add(itemList);
                itemList.Dock = DockStyle.Fill;
            }

            if (m_ShowItemList && m_ShowPropertyList)
            {
                panelProperties.Controls.Clear();
                tabControl.TabPages.Clear();
                tabControl.TabPages.Add(tabPageItemList);
                tabPageItemList.Controls.Add(itemList);
                tabControl.TabPages.Add(tabPageProperties);
                tabPageProperties.Controls.Add(propertyList);
                panelProperties.Controls.Add(tabControl);
            }

            // The control's own children are cleared first so the panels can be added again. In
            // the case with neither list, panelMain is left out entirely.
            this.Controls.Clear();
            if (!(m_ShowItemList || m_ShowPropertyList))
            {
                Controls.Add(panelBrowser);
                panelBrowser.Dock = DockStyle.Fill;
            }
            else
            {
                // The splitter, properties panel and browser panel are added in the same order
                // InitializeComponent uses, which decides how docking places them, with the
                // browser panel docked left.
                panelBrowser.Dock = DockStyle.Left;
                panelMain.Controls.Add(splitter2);
                panelMain.Controls.Add(panelProperties);
                panelMain.Controls.Add(panelBrowser);
                this.Controls.Add(panelMain);
            }
        }

        /// <summary>
        /// Creates the node once, colored blue and tagged with the dialog. It is inserted as the
        /// first root node only when the browser is to be shown and the node is not already in the
        /// tree, so repeated calls add it at most once.
        /// </summary>
        private void CreateServerBrowserNode()
        {
            if (m_ServerBrowserNode == null)
            {
                m_ServerBrowserNode = new TreeNode(m_InternalServerBrowserTextAdd, Resources.ICON_NEW_SERVER, Resources.ICON_NEW_SERVER);
                m_ServerBrowserNode.ForeColor = Color.Blue;
                m_ServerBrowserNode.Tag = InternalServerBrowser;
            }

            if (m_ShowInternalServerBrowser && !treeView.Nodes.Contains(m_ServerBrowserNode))
            {
                treeView.Nodes.Insert(0, m_ServerBrowserNode);
            }
        }

        private void RemoveServerBrowserNode()
        {
            if ((m_ServerBrowserNode != null) && treeView.Nodes.Contains(m_ServerBrowserNode))
            {
                treeView.Nodes.Remove(m_ServerBrowserNode);
            }
        }

        /// <summary>
        /// Registers one server. It creates a DaServerMgt and subscribes to its state changes,
        /// creates a DAServerAPI carrying the current client handle, and builds a root node of the
        /// class matching the URL type. The node is added to the tree and recorded in m_ServerNodes
        /// and m_ClientHandles before ServerAdded is raised with the new server count.
        /// </summary>
        private void CreateRootNode(OpcUrl opcUrl)
        {
            Server node = null;

            try
            {
                DaServerMgt serverMgt = new DaServerMgt();
                serverMgt.ServerStateChanged += new DaServerMgt.ServerStateChangedEventHandler(server_ServerStateChanged);

                // Hashtable.Add throws for a URL that is already a key. AddServer checks
                // ContainsKey before calling here.
                m_Servers.Add(opcUrl, serverMgt);

                if (m_Servers.Count > 0)
                {
                    // Splits the property list width between its two columns. For a 400-pixel
                    // list, each column gets 198.
                    colProperty.Width = colValue.Width = (propertyList.Width / 2) - 2;
                }
                DAServerAPI serverApi = new DAServerAPI(serverMgt, opcUrl.Url);
                serverApi.ClientHandle = m_ClientHandle;
                if (opcUrl.Type == OpcType.XMLDA)
                {
                    node = new XMLDAServer(null, opcUrl, GetIconIndex(opcUrl.Type, ServerIcon.DISCONNECTED),
                        true, m_ShowServerStatus, m_ShowServerCapabilities, true, false, serverApi);

                    if (m_Servers.Count > 0)
                    {
                        if (!itemList.Columns.Contains(colItemPath))
                        {
                            itemList.Columns.Add(colItemPath);
                        }
                        // Five columns at a fifth of the list width each, with the last one 2
                        // pixels narrower. For a 500-pixel list that gives 100, 100, 100, 100 and
                        // 98.
                        colName.Width = (int)(itemList.Width * 0.2);
                        colAccessRights.Width = (int)(itemList.Width * 0.2);
                        colDataType.Width = (int)(itemList.Width * 0.2);
                        colItemName.Width = (int)(itemList.Width * 0.2);
                        colItemPath.Width = ((int)(itemList.Width * 0.2)) - 2;
                    }

                    node.ServerRemoved += new Server.RemovedServer(OnRemoveServer);
                }
                else if (opcUrl.Type == OpcType.UA)
                {
                    node = new UAServer(null, opcUrl, GetIconIndex(opcUrl.Type, ServerIcon.DISCONNECTED),
                        true, m_ShowServerStatus, m_ShowServerCapabilities, true, false, serverApi);

                    if (m_Servers.Count > 0)
                    {
                        if (!itemList.Columns.Contains(colItemPath))
                        {
                            itemList.Columns.Add(colItemPath);
                        }
                        colName.Width = (int)(itemList.Width * 0.2);
                        colAccessRights.Width = (int)(itemList.Width * 0.2);
                        colDataType.Width = (int)(itemList.Width * 0.2);
                        colItemName.Width = (int)(itemList.Width * 0.2);
                        colItemPath.Width = ((int)(itemList.Width * 0.2)) - 2;
                    }

                    node.ServerRemoved += new Server.RemovedServer(OnRemoveServer);
                }
                else
                {
                    node = new COMServer(null, opcUrl, GetIconIndex(opcUrl.Type, ServerIcon.DISCONNECTED),
                        true, m_ShowServerStatus, m_ShowServerCapabilities, true, serverApi);

                    // COM DA items have no item path, so that column is removed and its share goes
                    // to ItemName. For a 500-pixel list the widths are 100, 100, 100 and 198.
                    if (m_Servers.Count > 0)
                    {
                        if (itemList.Columns.Contains(colItemPath))
                        {
                            itemList.Columns.Remove(colItemPath);
                        }
                        colName.Width = (int)(itemList.Width * 0.2);
                        colAccessRights.Width = (int)(itemList.Width * 0.2);
                        colDataType.Width = (int)(itemList.Width * 0.2);
                        colItemName.Width = ((int)(itemList.Width * 0.4)) - 2;
                    }

                    node.ServerRemoved += new Server.RemovedServer(OnRemoveServer);
                }
                node.Name = node.DisplayNameWithHost;
                treeView.Nodes.Add(node.TreeNode);
                // Both maps are filled only after the node is in the tree. After a failure before this
                // point the catch below takes the URL out of m_Servers again.
                m_ServerNodes.Add(m_ClientHandle, node.TreeNode);
                m_ClientHandles.Add(opcUrl, m_ClientHandle);
                // Incremented only after both maps took the current handle, so a failure in either
                // Add leaves the counter unchanged for the next server.
                m_ClientHandle++;
                // The tree display flags are copied onto the new node. Later changes reach it
                // through SetIDABrowsable.
                node.ShowItemsInTree = m_ShowItemsInTree;
                node.ShowPropertiesInTree = m_ShowPropertiesInTree;
                node.ShowPropertiesInBrackets = m_ShowPropertiesInBrackets;
                OnServerAdded(this, new ItemBrowserEventArgs(opcUrl, m_Servers.Count));
            }
            catch (Exception exception)
            {
                CustomTrace.GetInstance().TraceCode(CustomTrace.BrowseControls,System.Diagnostics.TraceEventType.Error, CustomTrace.NoEventId,
                    "ItemBrowser::CreateRootNode", "{0} ex.Message : {1} , ex.StackTrace : {2} , InnerException {3} InnerException.Message : {4} , InnerException.StackTrace : {5}",
                    exception.GetType().Name, exception.Message, exception.StackTrace,
                    (exception.InnerException == null ? "" : exception.InnerException.GetType().Name),
                    (exception.InnerException == null ? "" : exception.InnerException.Message),
                    (exception.InnerException == null ? "" : exception.InnerException.StackTrace));

                // A URL that got no client handle is forgotten, so it can be added again.
                if (!m_ClientHandles.ContainsKey(opcUrl))
                {
                    m_Servers.Remove(opcUrl);
                }
                // When the node was built, its icon is set to the error icon and its children are
                // replaced with one node holding the exception message, with line breaks turned
                // into spaces.
                if (node != null)
                {
                    node.ImageIndex = GetIconIndex(opcUrl.Type, ServerIcon.ERROR);
                    node.ClearChildren(false);
                    node.HasChildren = false;
                    node.AddChild(new GenericNode(node, exception.Message.Replace("\r\n", " "), Resources.ICON_NODE, false, false, null), true);
                }
            }
        }

        #endregion

        #region public methods

        public void AddServer(string server)
        {
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls,System.Diagnostics.TraceEventType.Verbose,CustomTrace.NoEventId,
                "OPCItemBrowser::AddServer", "Server: {0}", server);

            if (server.StartsWith("opcdx"))
            {
                server = "opcda" + server.Substring(5, server.Length - 5);
            }

            AddServer(new OpcUrl(server));

            CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, System.Diagnostics.TraceEventType.Verbose, CustomTrace.NoEventId,
                "OPCItemBrowser::AddServer");
        }

        /// <summary>
        /// Validates and normalizes the URL, then either selects the existing root node for it or
        /// creates a new one. Without AllowMultipleServers, all existing servers are disconnected
        /// and removed first, so at most one server is shown. Throws ApplicationException for a
        /// null or empty URL, or for a type other than DA, XML-DA, DX or UA.
        /// </summary>
        public void AddServer(OpcUrl opcUrl)
        {
            if ((opcUrl == null) || (opcUrl.Url == string.Empty))
            {
                throw new ApplicationException(string.Format("{0} {1}", (opcUrl == null ? "" : opcUrl.Url), "\" is not a valid server URL"));
            }

            if ((opcUrl.Type != OpcType.DA) && (opcUrl.Type != OpcType.XMLDA) && (opcUrl.Type != OpcType.DX) && (opcUrl.Type != OpcType.UA)) 
            {
                throw new ApplicationException("\"" + opcUrl.Url + "\" is not a valid server URL");
            }

            // The loopback address is rewritten to localhost and DX to DA before the lookup, so
            // the same server entered either way is looked up under the same normalized URL.
            if (opcUrl.HostName == "127.0.0.1")
            {
                opcUrl.HostNameSetter = "localhost";
            }

            if (opcUrl.Type == OpcType.DX)
            {
                opcUrl.TypeSetter = OpcType.DA;
            }

            // A server already present is not added again. Its root node is selected instead,
            // which raises AfterSelect and fills the lists.
            if (m_Servers.ContainsKey(opcUrl))
            {
                foreach (TreeNode node in treeView.Nodes)
                {
                    TreeNodeBase tag = node.Tag as TreeNodeBase;
                    if (tag != null)
                    {
                        OpcUrl url = GetServer(tag);
                        if (url == opcUrl)
                        {
                            treeView.SelectedNode = node;
                            break;
                        }
                    }
                }
                return;
            }
            if (m_AllowMultipleServers)
            {
                CreateRootNode(opcUrl);
            }
            else
            {
                // Without multiple servers, every existing server is torn down before the new one
                // is created. It is disconnected, the root nodes other than the server browser
                // node are removed, and the handle maps and counter are reset.
                foreach (DaServerMgt mgt in m_Servers.Values)
                {
                    // Detached first, so a state change of the old server cannot reach the new
                    // server's node, which gets the same client handle.
                    mgt.ServerStateChanged -= new DaServerMgt.ServerStateChangedEventHandler(server_ServerStateChanged);
                    if (mgt.IsConnected)
                    {
                        mgt.Disconnect();
                    }

                    foreach (TreeNode i in treeView.Nodes)
                    {
                        if (i.Tag.GetType() != typeof(ServerBrowserDlg))
                        {
                            treeView.Nodes.Remove(i);
                        }
                    }
                    m_ServerNodes.Clear();
                    m_ClientHandles.Clear();
                    m_ClientHandle = 0;
                }
                // Cleared after the loop, because the loop enumerates m_Servers.Values and must
                // not change the table while doing so.
                m_Servers.Clear();
                CreateRootNode(opcUrl);
                // The lists still show the old server's selection, so they are emptied after the
                // new root node is added.
                itemList.Items.Clear();
                propertyList.Items.Clear();
            }

            // Menu state is set as for a connected server. RemoveChildren sets it again on each
            // state callback.
            m_MenuItemConnect.Enabled = false;
            m_MenuItemDisconnect.Enabled = true;
        }

        /// <summary>
        /// Parses the string and passes it to the OpcUrl overload.
        /// </summary>
        public void Connect(string url)
        {
            OpcUrl opcUrlServer = new OpcUrl(url);
            Connect(opcUrlServer);
        }

        /// <summary>
        /// Accepts only opcda, opcdx, http and opc.tcp URLs, and rewrites opcdx to opcda. If a root
        /// node already shows this server, its children are cleared and the node is expanded, which
        /// raises BeforeExpand and browses the server again. Otherwise the server is added through
        /// AddServer.
        /// </summary>
        public void Connect(OpcUrl opcUrlServer)
        {
            if (string.IsNullOrEmpty(opcUrlServer.Url) )
            {
                throw new ApplicationException("\"" + opcUrlServer.Url + "\" is not a valid server URL");
            }

            if ((!opcUrlServer.Url.StartsWith("opcda")) && 
                (!opcUrlServer.Url.StartsWith("opcdx")) && 
                (!opcUrlServer.Url.StartsWith("http")) &&
                (!opcUrlServer.Url.StartsWith("opc.tcp")))
            {
                throw new ApplicationException("\"" + opcUrlServer.Url + "\" is not a valid server URL");
            }

            if (opcUrlServer.Url.StartsWith("opcdx"))
            {
                opcUrlServer.Url = "opcda" + opcUrlServer.Url.Substring(5, opcUrlServer.Url.Length - 5);
            }

            bool addServer = false;
            foreach (TreeNode node in treeView.Nodes)
            {
                TreeNodeBase tag = node.Tag as TreeNodeBase;
                if (tag != null)
                {
                    OpcUrl url = GetServer(tag);
                    if (url == opcUrlServer)
                    {
                        tag.ClearChildren(true);
                        node.Expand();
                        addServer = true;
                        break;
                    }
                }
            }   
            if (!addServer)
            {
                AddServer(opcUrlServer);
            }
        }

        /// <summary>
        /// Expanding each root node raises BeforeExpand, which browses its children. The menu items
        /// are then set as if connected.
        /// </summary>
        public void ConnectAll()
        {
            foreach (TreeNode node in treeView.Nodes)
            {
                node.Expand();
            }
            m_MenuItemConnect.Enabled = false;
            m_MenuItemDisconnect.Enabled = true;
        }

        /// <summary>
        /// Disconnects the server in m_UsedServer, which AfterSelect set from the selected node,
        /// and clears the children of the selected node's server root. With no selection the
        /// lookups throw, and the catch only traces the exception.
        /// </summary>
        public void DisconnectSelectedServer()
        {
            try
            {
                TreeNode serverNode = GetServerNode(treeView.SelectedNode);
                DaServerMgt serverMgt = m_Servers[m_UsedServer] as DaServerMgt;
                if ((serverMgt != null) && serverMgt.IsConnected)
                {
                    serverMgt.Disconnect();
                }
                TreeNodeBase nodeBase = serverNode.Tag as TreeNodeBase;
                if (nodeBase != null)
                {
                    nodeBase.ClearChildren(true);
                }
            }
            catch (Exception exception)
            {
                CustomTrace.GetInstance().TraceCode(CustomTrace.BrowseControls,System.Diagnostics.TraceEventType.Error,CustomTrace.NoEventId,
                    "ItemBrowser::DisconnectSelectedServer", "{0} ex.Message : {1} , ex.StackTrace : {2} , InnerException {3} InnerException.Message : {4} , InnerException.StackTrace : {5}",
                    exception.GetType().Name ,exception.Message , exception.StackTrace,
                    (exception.InnerException == null ? "" : exception.InnerException.GetType().Name),
                    (exception.InnerException == null ? "" :  exception.InnerException.Message),
                    (exception.InnerException == null ? "" : exception.InnerException.StackTrace));
            }
        }

        /// <summary>
        /// Walks the root nodes, disconnecting each server's DaServerMgt and clearing its children.
        /// A failure for one server is traced and the loop goes on with the next. Root nodes whose
        /// tag is not a TreeNodeBase are skipped.
        /// </summary>
        public void DisconnectAll()
        {
            foreach (TreeNode node in treeView.Nodes)
            {
                TreeNodeBase tag = node.Tag as TreeNodeBase;
                if (tag != null)
                {
                    OpcUrl serverUrl = GetServer(tag);
                    try
                    {
                        DaServerMgt serverMgt = m_Servers[serverUrl] as DaServerMgt;
                        if ((serverMgt != null) && serverMgt.IsConnected)
                        {
                            serverMgt.Disconnect();
                        }
                        tag.ClearChildren(true);
                    }
                    catch (Exception exception)
                    {
                        CustomTrace.GetInstance().TraceCode(CustomTrace.BrowseControls,System.Diagnostics.TraceEventType.Error,CustomTrace.NoEventId,
                            "ItemBrowser::DisconnectAll", "{0} ex.Message : {1} , ex.StackTrace : {2} , InnerException {3} InnerException.Message : {4} , InnerException.StackTrace : {5}",
                            exception.GetType().Name ,exception.Message , exception.StackTrace,
                            (exception.InnerException == null ? "" : exception.InnerException.GetType().Name),
                            (exception.InnerException == null ? "" :  exception.InnerException.Message),
                            (exception.InnerException == null ? "" : exception.InnerException.StackTrace));
                    }
                }
            }
            // The menu items end in the disconnected state once every root node has been visited.
            m_MenuItemConnect.Enabled = true;
            m_MenuItemDisconnect.Enabled = false;
        }

        /// <summary>
        /// Disconnects and clears only the first root node that matches the URL. The loop stops
        /// there whether or not the disconnect threw. Throws ApplicationException for an empty URL;
        /// a URL with no matching node changes only the menu state.
        /// </summary>
        public void Disconnect(OpcUrl opcUrlServer)
        {
            if (string.IsNullOrEmpty(opcUrlServer.Url))
            {
                throw new ApplicationException("\"" + opcUrlServer.Url + "\" is not a valid server URL");
            }

            foreach (TreeNode node in treeView.Nodes)
            {
                TreeNodeBase tag = node.Tag as TreeNodeBase;
                if (tag != null)
                {
                    OpcUrl url = GetServer(tag);
                    if (url == opcUrlServer)
                    {
                        try
                        {
                            DaServerMgt serverMgt = m_Servers[opcUrlServer] as DaServerMgt;
                            if ((serverMgt != null) && serverMgt.IsConnected)
                            {
                                serverMgt.Disconnect();
                            }
                            tag.ClearChildren(true);
                            break;
                        }
                        catch (Exception exception)
                        {
                            CustomTrace.GetInstance().TraceCode(CustomTrace.BrowseControls,System.Diagnostics.TraceEventType.Error,CustomTrace.NoEventId,
                                "ItemBrowser::Disconnect", "{0} ex.Message : {1} , ex.StackTrace : {2} , InnerException {3} InnerException.Message : {4} , InnerException.StackTrace : {5}",
                                exception.GetType().Name ,exception.Message , exception.StackTrace,
                                (exception.InnerException == null ? "" : exception.InnerException.GetType().Name),
                                (exception.InnerException == null ? "" :  exception.InnerException.Message),
                                (exception.InnerException == null ? "" : exception.InnerException.StackTrace));
                            break;
                        }
                    }
                }
            }
            m_MenuItemConnect.Enabled = true;
            m_MenuItemDisconnect.Enabled = false;
        }

        /// <summary>
        /// Shows the modal server browser dialog. On OK, the chosen server is added here and also
        /// recorded in the dialog's own server browser, and the server browser node is reset to the
        /// add-server text drawn in black.
        /// </summary>
        public void OpenInternalServerBrowser()
        {
            if (InternalServerBrowser.ShowDialog() == DialogResult.OK)
            {
                AddServer(InternalServerBrowser.Server);
                InternalServerBrowser.ServerBrowser.AddServer(InternalServerBrowser.Server);
                ServerBrowserNode.Text = m_InternalServerBrowserTextAdd;
                ServerBrowserNode.ForeColor = Color.Black;
            }
        }

        /// <summary>
        /// A selection in the item list wins. Only when nothing is selected there does the selected
        /// tree node count, and only if it is a DAChild that is an item. Returns an empty array,
        /// never null, when neither applies.
        /// </summary>
        public OpcDaItem[] GetSelectedItems()
        {
            OpcDaItem[] items = new OpcDaItem[0];

            if (itemList.SelectedItems.Count > 0)
            {
                items = new OpcDaItem[itemList.SelectedItems.Count];
                int i = 0;
                foreach (ListViewItem item in itemList.SelectedItems)
                {
                    // Every row in the item list carries its DAChild in Tag, set by
                    // CreateItemList.
                    items[i++] = ((DAChild)item.Tag).Item;
                }
            }
            else if ((treeView.SelectedNode != null) &&
                     (treeView.SelectedNode.Tag != null) &&
                     (treeView.SelectedNode.Tag.GetType() == typeof(DAChild)) &&
                     ((DAChild)treeView.SelectedNode.Tag).IsItem)
            {
                items = new OpcDaItem[1];
                items[0] = ((DAChild)treeView.SelectedNode.Tag).Item;
            }

            return items;
        }

        /// <summary>
        /// Picks the DAChild nodes the same way as GetSelectedItems and maps each item to its
        /// property dictionary. Returns null rather than an empty table when nothing is selected.
        /// </summary>
        public Hashtable GetProperties()
        {
            DAChild[] children = new DAChild[0];
            Hashtable ht = null;
            if (itemList.SelectedItems.Count > 0)
            {
                children = new DAChild[itemList.SelectedItems.Count];
                int i = 0;
                foreach (ListViewItem item in itemList.SelectedItems)
                {
                    children[i++] = (DAChild)item.Tag;
                }
            }
            else if ((treeView.SelectedNode != null) &&
                     (treeView.SelectedNode.Tag != null) &&
                     (treeView.SelectedNode.Tag.GetType() == typeof(DAChild)) &&
                     ((DAChild)treeView.SelectedNode.Tag).IsItem)
            {
                children = new DAChild[1];
                children[0] = (DAChild)treeView.SelectedNode.Tag;
            }
            if (children.Length > 0)
            {
                ht = new Hashtable(children.Length);
                foreach (DAChild child in children)
                {
                    ht.Add(child.Item, child.Properties);
                }
            }
            return ht;
        }

        /// <summary>
        /// Removes every server. State handlers are detached first so no callback arrives during
        /// the reset, and connected servers are disconnected. The lists and the tree are emptied,
        /// and the server browser node is put back when it is shown. All maps and the handle
        /// counter are reset, and ServerRemoved is raised once with every removed URL and a count
        /// of 0.
        /// </summary>
        public void ResetItemBrowser()
        {
            foreach (DaServerMgt item in m_Servers.Values)
            {
                item.ServerStateChanged -= new DaServerMgt.ServerStateChangedEventHandler(server_ServerStateChanged);
            }
            {
                // The URLs are copied out before m_Servers is cleared, so the ServerRemoved event
                // can still report them.
                OpcUrl[] servers = new OpcUrl[m_Servers.Keys.Count];
                {
                    int i = 0;
                    foreach (OpcUrl url in m_Servers.Keys)
                    {
                        DaServerMgt mgt = m_Servers[url] as DaServerMgt;
                        if ((mgt != null) && mgt.IsConnected)
                        {
                            mgt.Disconnect();
                        }
                        servers[i++] = url;
                    }
                    propertyList.Items.Clear();
                    itemList.Items.Clear();
                    treeView.Nodes.Clear();
                    if (m_ServerBrowserNode != null)
                    {
                        // Blue is the node's color before any server has been added.
                        // OpenInternalServerBrowser turns it black.
                        m_ServerBrowserNode.ForeColor = Color.Blue;
                    }
                    if (m_ShowInternalServerBrowser)
                    {
                        CreateServerBrowserNode();
                    }
                    m_Servers.Clear();
                    m_ServerNodes.Clear();
                    m_ClientHandles.Clear();
                    m_ClientHandle = 0;
                    m_UsedServer = null;
                    m_CurrentUrl = null;
                    OnServerRemoved(this, new ItemBrowserEventArgs(servers, 0));
                    return;
                }
            }
        }

        #endregion

        /// <summary>
        /// Runs before a node opens and browses its children. For a server node with a UA security
        /// policy other than None, it first prepares certificates. A client certificate is taken
        /// from the configured thumbprint, then the saved thumbprint, then the configured
        /// application URI; if all of these fail, the user may create one. The server certificate
        /// is fetched from the endpoint if the URL lacks it, and is offered for storing when it is
        /// not in the Windows store.
        /// </summary>
        private void treeView_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            if ((e.Node == null) || (e.Node.Tag == null))
            {
                return;
            }

            TreeNodeBase tag = e.Node.Tag as TreeNodeBase;
            if (tag == null)
            {
                return;
            }
            Server item = tag as Server;
            if (item != null)
            {
                OpcUrl url = item.Url;
                bool noCertificate = false;
                // Every server expansion copies the current store location and name onto the URL,
                // even when no security policy is used.
                url.CertificateStoreLocation = CertificateConfiguration.CertificateStoreLocation;
                url.CertificateStoreName = CertificateConfiguration.CertificateStoreName;

                // Overwrite the client certificate in the server url object.
                // First it is checked if a certificate with the configured or the saved thumbprint is available.
                // If there is none, the application URI of the certificate configuration
                // is used to find a certificate.
                // If this search also fails, the user may create a new certificate.

                if ((null != url.SecurityPolicyUri) && (url.SecurityPolicyUri.Length > 0) &&
                    (url.SecurityPolicyUri != "http://opcfoundation.org/UA/SecurityPolicy#None"))
                {
                    // Only used further down, to fetch the endpoint certificate.
                    OpcServerEnum engine = new OpcServerEnum();

                    //is there already a certificate set from previous run of item browser
                    PkiCertificate certificateFromWSS = null;
                    if (null != CertificateConfiguration.ClientCertificateThumbprint)
                    {

                        certificateFromWSS = PkiCertificate.fromWindowsStoreWithPrivateKey(CertificateConfiguration.CertificateStoreLocation,
                            CertificateConfiguration.CertificateStoreName, CertificateConfiguration.ClientCertificateThumbprint);
                    }

                    //client certificate not set by the certificate configuration, take the recently used one
                    if (certificateFromWSS == null)
                    {
                        byte[] thumbprint;

                        // Also chooses the thumbprint file and sets whether saving is possible.
                        // SaveThumbprint relies on both side effects.
                        LoadThumbprint(out thumbprint);
                        if (null != thumbprint)
                        {
                            certificateFromWSS = PkiCertificate.fromWindowsStoreWithPrivateKey(CertificateConfiguration.CertificateStoreLocation,
                            CertificateConfiguration.CertificateStoreName, thumbprint);
                            if (null != certificateFromWSS)
                            {
                                // A certificate found by the saved thumbprint becomes the
                                // configured certificate source, so the next expansion finds it by
                                // the configured thumbprint.
                                CertificateConfiguration.setCertificateSource(CertificateConfiguration.CertificateStoreName,
                                                                              CertificateConfiguration.CertificateStoreLocation,
                                                                              thumbprint,
                                                                              certificateFromWSS.ApplicationURI);
                            }
                        }
                    }

                    //try to find windows store certificate with the application URI
                    if (null == certificateFromWSS)
                    {
                        certificateFromWSS = PkiCertificate.fromWindowsStoreWithPrivateKey(
                            CertificateConfiguration.CertificateStoreLocation,
                            CertificateConfiguration.CertificateStoreName,
                            CertificateConfiguration.ApplicationURI);
                        if (null != certificateFromWSS)
                        {
                            CertificateConfiguration.setCertificateSource(CertificateConfiguration.CertificateStoreName,
                                                                          CertificateConfiguration.CertificateStoreLocation,
                                                                          certificateFromWSS.Thumbprint,
                                                                          certificateFromWSS.ApplicationURI);
                        }
                    }

                    //client certificate found use it
                    if (null != certificateFromWSS)
                    {
                        // The chosen certificate's DER bytes, private key and thumbprint are
                        // copied onto the URL that browsing connects with.
                        url.ClientCertificate = certificateFromWSS.toDER();
                        url.ClientPrivateKey = certificateFromWSS.PrivateKey;
                        url.ClientCertificateThumbprint = certificateFromWSS.Thumbprint;

                        // LoadThumbprint runs again before saving because it loads m_PersistentDoc
                        // and sets m_PersistentFile and m_SaveIsPossible, all of which
                        // SaveThumbprint relies on. The loaded value itself is not used.
                        byte[] thumbprint;
                        LoadThumbprint(out thumbprint);
                        SaveThumbprint(certificateFromWSS.Thumbprint);
                    }

                    //there is no certificate in the windows store, let the user create a new one
                    if (null == certificateFromWSS)
                    {
                        // Fills the dialog with the configured application URI and common name and
                        // the machine name. The other fields hold placeholder text for the user to
                        // replace.
                        CreateCertificateDialog createCertificateDlg = new CreateCertificateDialog();
                        createCertificateDlg.ApplicationURI = CertificateConfiguration.ApplicationURI;
                        createCertificateDlg.IPAddress = "";
                        createCertificateDlg.DomainName = System.Environment.MachineName;
                        createCertificateDlg.CommonName = CertificateConfiguration.CommonName;
                        createCertificateDlg.Organization = "Enter Organization here";
                        createCertificateDlg.OrganizationUnit = "Enter OrganizationUnit here";
                        createCertificateDlg.Locality = "Enter Locality here";
                        createCertificateDlg.State = "Enter State here";
                        createCertificateDlg.Country = "Enter Country here e.g. US,DE..";
                        DialogResult resultCreateDlg = createCertificateDlg.ShowDialog();
                        if (resultCreateDlg == DialogResult.OK)
                        {
                            certificateFromWSS = createCertificateDlg.Certificate;

                            CertificateConfiguration.setCertificateSource(
                                CertificateConfiguration.CertificateStoreName, CertificateConfiguration.CertificateStoreLocation,
                                certificateFromWSS.Thumbprint, certificateFromWSS.ApplicationURI);

                            CertificateConfiguration.CommonName = createCertificateDlg.CommonName;

                            String storeName = CertificateConfiguration.CertificateStoreName;
                            WinStoreLocation storeLocation = CertificateConfiguration.CertificateStoreLocation;

                            // The new certificate is written to the configured store with its
                            // private key, so later expansions find it there.
                            certificateFromWSS.toWindowsStoreWithPrivateKey(storeLocation, storeName);

                            //return the loaded certificate to server url
                            url.ClientCertificate = certificateFromWSS.toDER();
                            url.ClientPrivateKey = certificateFromWSS.PrivateKey;
                            url.ClientCertificateThumbprint = certificateFromWSS.Thumbprint;

                            byte[] thumbprint;
                            LoadThumbprint(out thumbprint);
                            SaveThumbprint(certificateFromWSS.Thumbprint);
                        }
                        else
                        {
                            // Cancelling leaves no client certificate. noCertificate then also
                            // skips the server certificate checks below, but browsing still runs.
                            noCertificate = true;
                        }
                    }

                    // if there is no server certificate in the url, get it from the endpoint
                    if (url.ServerCertificate == null || url.ServerCertificate.Length < 1)
                    {
                        // When the URL carries no server certificate, it is fetched from the
                        // endpoint. A fetch failure sets noCertificate, so nothing is parsed
                        // below.
                        Byte[] pServerCertificate = null;

                        try
                        {
                            engine.getCertificateForEndpoint(url.Url, url.SecurityPolicyUri,
                                     url.MessageSecurityMode, out pServerCertificate);

                            url.ServerCertificate = pServerCertificate;
                        }
                        catch (Exception)
                        {
                            noCertificate = true;
                        }
                    }

                    //Check if the server certificate is in the windows store
                    if (!noCertificate)
                    {
                        // The server certificate is looked up by thumbprint in the same store.
                        // When it is missing, the user is shown the certificate, and it is written
                        // to the store only on OK.
                        PkiCertificate eptCertificate = PkiCertificate.fromDER(url.ServerCertificate);
                        byte[] thumbprint = eptCertificate.Thumbprint;

                        //the thumbprint of the endpoint certificate from URL
                        PkiCertificate foundUaServerCertificate = PkiCertificate.fromWindowsStore(
                            CertificateConfiguration.CertificateStoreLocation,
                            CertificateConfiguration.CertificateStoreName,
                            thumbprint);

                        if (null == foundUaServerCertificate)
                        {
                            ShowCertificateDialog dlg = new ShowCertificateDialog(eptCertificate);
                            DialogResult result = dlg.ShowDialog();
                            if (result == DialogResult.OK)
                            {
                                eptCertificate.toWindowsStore(CertificateConfiguration.CertificateStoreLocation,
                                    CertificateConfiguration.CertificateStoreName);
                            }
                        }
                    }
                }
            }
            // The wait cursor is reset in finally, so it also returns after a failed browse.
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                tag.BrowseChildren();
            }
            catch (Exception exception)
            {
                CustomTrace.GetInstance().TraceCode(CustomTrace.BrowseControls,System.Diagnostics.TraceEventType.Error,CustomTrace.NoEventId,
                    "ItemBrowser::treeView_BeforeExpand",
                    "{0} ex.Message : {1} , ex.StackTrace : {2} , InnerException {3} InnerException.Message : {4} , InnerException.StackTrace : {5}",
                    exception.GetType().Name, exception.Message, exception.StackTrace,
                    (exception.InnerException == null ? "" : exception.InnerException.GetType().Name),
                    (exception.InnerException == null ? "" : exception.InnerException.Message),
                    (exception.InnerException == null ? "" : exception.InnerException.StackTrace));
                // On failure the children are replaced by one plain node holding the exception
                // text on a single line, so the user sees the error inside the tree.
                tag.ClearChildren(false);
                tag.TreeNode.Nodes.Add(new TreeNode(exception.Message.Replace("\r\n", " "), Resources.ICON_NODE, Resources.ICON_NODE));
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Label editing is turned off whenever the selection moves.
        /// </summary>
        private void treeView_BeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
            treeView.LabelEdit = false;
        }

        /// <summary>
        /// Rebuilds the context menu on each mouse down and selects the node under the pointer.
        /// Empty space gets Add Server when that is enabled. A server node gets the registered
        /// server items, with Connect or Disconnect enabled by whether its icon is a connected DA
        /// or UA icon, followed by the node's own menu items. The server browser node gets Add
        /// Server.
        /// </summary>
        private void treeView_MouseDown(object sender, MouseEventArgs e)
        {
            TreeNode nodeAt = treeView.GetNodeAt(e.X, e.Y);
            treeView.ContextMenu.MenuItems.Clear();
            if (nodeAt == null)
            {
                if (m_ShowAddServerMenuItem)
                {
                    treeView.ContextMenu.MenuItems.Add(m_AddServerMenuItem);
                }
            }
            else
            {
                Server tag = nodeAt.Tag as Server;
                if ((tag != null) && (m_AdditionalMenuItems[NodeType.Server] != null))
                {
                    if ((tag.TreeNode.ImageIndex == GetIconIndex(OpcType.DA, ServerIcon.CONNECTED))
                        || (tag.TreeNode.ImageIndex == GetIconIndex(OpcType.UA, ServerIcon.CONNECTED)))
                    {
                        m_MenuItemConnect.Enabled = false;
                        m_MenuItemDisconnect.Enabled = true;
                    }
                    else
                    {
                        m_MenuItemConnect.Enabled = true;
                        m_MenuItemDisconnect.Enabled = false;
                    }
                    treeView.ContextMenu.MenuItems.AddRange(((MenuItems)m_AdditionalMenuItems[NodeType.Server]).ToArray());
                    foreach (System.Windows.Forms.MenuItem item in tag.MenuItems)
                    {
                        treeView.ContextMenu.MenuItems.Add(item);
                    }
                }
                else if (nodeAt.Tag is DAChild)
                {
                    // Items, hints (no item name or path, as in the item list) and branches get
                    // the items registered for their kind.
                    DAChild child = (DAChild)nodeAt.Tag;
                    // For example, a DAChild that is not an item and has an empty ItemPath and
                    // ItemName is a hint, while one with either of them set is a branch.
                    NodeType kind = child.IsItem ? NodeType.Item
                        : ((child.Item.ItemPath.Length == 0) && (child.Item.ItemName.Length == 0)) ? NodeType.Hint : NodeType.Branch;
                    if (m_AdditionalMenuItems[kind] != null)
                    {
                        treeView.ContextMenu.MenuItems.AddRange(((MenuItems)m_AdditionalMenuItems[kind]).ToArray());
                    }
                }
                else if ((nodeAt.Tag is ServerBrowserDlg) && m_ShowAddServerMenuItem && !treeView.ContextMenu.MenuItems.Contains(m_AddServerMenuItem))
                {
                    treeView.ContextMenu.MenuItems.Add(m_AddServerMenuItem);
                }
            }
            // The selection follows the pointer and becomes null on empty space, so the menu
            // handlers act on the clicked node.
            treeView.SelectedNode = nodeAt;
        }

        /// <summary>
        /// Fills the item and property lists for the new selection. It records the node's server in
        /// m_UsedServer, shows the ItemPath column only for non-DA servers, browses a selected
        /// DAChild and lists its properties, and lists the node's item and hint children. When both
        /// lists are shown, a pure item switches to the Properties tab and anything else to the
        /// Itemlist tab. Errors are traced and can leave the lists partly filled.
        /// </summary>
        private void treeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            itemList.Items.Clear();
            propertyList.Items.Clear();
            if ((e.Node == null) || (e.Node.Tag == null) || (e.Node.Tag.GetType() == typeof(ServerBrowserDlg)))
            {
                m_UsedServer = null;
                m_CurrentUrl = null;
                return;
            }
            m_UsedServer = GetServer((TreeNodeBase)e.Node.Tag);
            // Either branch leaves m_CurrentUrl equal to m_UsedServer.
            if ((m_CurrentUrl == null) || (m_CurrentUrl != m_UsedServer))
            {
                m_CurrentUrl = m_UsedServer;
            }

            // DA and DX items have no item path, so that column is dropped; XML-DA and UA keep it.
            if ((m_CurrentUrl.Type == OpcType.DA) || (m_CurrentUrl.Type == OpcType.DX))
            {
                if (itemList.Columns.Contains(colItemPath))
                {
                    itemList.Columns.Remove(colItemPath);
                }
            }
            else if (!itemList.Columns.Contains(colItemPath))
            {
                itemList.Columns.Add(colItemPath);
            }

            Cursor.Current = Cursors.WaitCursor;
            try
            {
                if (e.Node.Tag.GetType() == typeof(DAChild))
                {
                    DAChild tag = (DAChild)e.Node.Tag;
                    if (tag.IsItem)
                    {
                        // ItemsSelected reports 1 for an item node and 0 for a branch or hint.
                        OnItemsSelected(this, 1);
                    }
                    else
                    {
                        OnItemsSelected(this, 0);
                    }
                    tag.BrowseChildren();
                    if (ShowPropertyList)
                    {
                        CreatePropertyList(tag.Properties);
                    }
                    if (ShowItemList && ShowPropertyList && SwitchTabpages)
                    {
                        if (tag.IsItem && !tag.IsBranch)
                        {
                            tabControl.SelectedTab = tabPageProperties;
                        }
                        else
                        {
                            tabControl.SelectedTab = tabPageItemList;
                        }
                    }
                }
                if (ShowItemList)
                {
                    TreeNodeBase nodeBase = (TreeNodeBase)e.Node.Tag;
                    if (nodeBase.Children.Count > 0)
                    {
                        // Item children and hints, which have neither ItemPath nor ItemName set,
                        // are listed after being stamped with the selected server's URL. Branches
                        // are left out of the list.
                        for (int i = 0; i < nodeBase.Children.Count; i++)
                        {
                            DAChild child = nodeBase.Children[i] as DAChild;
                            if (child != null)
                            {
                                if (child.IsItem)
                                {
                                    child.Item.ServerUrl = UsedServer;
                                    CreateItemList(child, false);
                                    continue;
                                }
                                if ((child.Item.ItemPath.Length == 0) && (child.Item.ItemName.Length == 0))
                                {
                                    child.Item.ServerUrl = UsedServer;
                                    CreateItemList(child, true);
                                }
                            }
                        }
                    }
                    else if ((e.Node.Tag.GetType() == typeof(DAChild)) && ((DAChild)nodeBase).IsItem)
                    {
                        // A leaf item without children lists itself.
                        CreateItemList((DAChild)nodeBase, false);
                    }
                    // Selecting a server root node brings the Itemlist tab to the front when tabs
                    // switch.
                    if (ShowPropertyList && SwitchTabpages && e.Node.Tag.GetType().BaseType == typeof(Server))
                    {
                        tabControl.SelectedTab = tabPageItemList;
                    }
                }
            }
            catch (Exception exception)
            {
                CustomTrace.GetInstance().TraceCode(CustomTrace.BrowseControls,System.Diagnostics.TraceEventType.Error,CustomTrace.NoEventId,
                    "ItemBrowser::treeView_AfterSelect", "{0} ex.Message : {1} , ex.StackTrace : {2} , InnerException {3} InnerException.Message : {4} , InnerException.StackTrace : {5}",
                    exception.GetType().Name ,exception.Message , exception.StackTrace,
                    (exception.InnerException == null ? "" : exception.InnerException.GetType().Name),
                    (exception.InnerException == null ? "" :  exception.InnerException.Message),
                    (exception.InnerException == null ? "" : exception.InnerException.StackTrace));
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// A double click on the server browser node opens the dialog. On an item node, it stamps
        /// the server URL on the item and raises ItemDoubleClicked. Other nodes do nothing.
        /// </summary>
        private void treeView_DoubleClick(object sender, EventArgs e)
        {
            if ((treeView.SelectedNode == null) || (treeView.SelectedNode.Tag == null))
            {
                return;
            }
            if (treeView.SelectedNode.Tag.GetType() == typeof(ServerBrowserDlg))
            {
                OpenInternalServerBrowser();
                return;
            }
            if (treeView.SelectedNode.Tag.GetType() == typeof(DAChild))
            {
                DAChild tag = (DAChild)treeView.SelectedNode.Tag;
                tag.Item.ServerUrl = UsedServer;
                if (tag.IsItem)
                {
                    OnItemDoubleClicked(this, tag.Item);
                }
            }
        }

        /// <summary>
        /// An empty, unchanged or cancelled label is rejected. Otherwise the node text becomes the
        /// label and a new DAServerAPI is built from it. The children are cleared and the node is
        /// collapsed, so the next expansion browses with the new API.
        /// </summary>
        private void treeView_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            if ((e.Label == null) || (e.Label == e.Node.Text) || (e.Label == string.Empty))
            {
                e.CancelEdit = true;
                return;
            }
            ((XMLDAServer)e.Node.Tag).TreeNode.Text = e.Label;
            ((XMLDAServer)e.Node.Tag).API = new DAServerAPI(e.Label);
            ((XMLDAServer)e.Node.Tag).ClearChildren(true);
            ((XMLDAServer)e.Node.Tag).TreeNode.Collapse();
        }

        /// <summary>
        /// Adds one row whose subitems follow the column order Name, AccessRights, DataType,
        /// ItemName, ItemPath. Hints get the hint icon and only the name. Items get an access
        /// label, the data type name without its System prefix (System.Int32 is shown as Int32),
        /// and their item name and path, with "not defined" for empty values.
        /// </summary>
        private void CreateItemList(DAChild child, bool isHint)
        {
            ListViewItem item = itemList.Items.Add(child.Item.Name);
            item.Tag = child;
            if (isHint)
            {
                item.ImageIndex = Resources.ICON_HINT;
            }
            else
            {
                item.ImageIndex = Resources.ICON_ITEM;
                if (child.Item.AccessRights == AccessRights.READWRITE)
                {
                    item.SubItems.Add(m_ReadWrite);
                }
                else if (child.Item.AccessRights == AccessRights.READONLY)
                {
                    item.SubItems.Add(m_ReadOnly);
                }
                else if (child.Item.AccessRights == AccessRights.WRITEONLY)
                {
                    item.SubItems.Add(m_WriteOnly);
                }
                else if (child.Item.AccessRights == 0)
                {
                    item.SubItems.Add(m_NotDefined);
                }
                if (child.Item.DataType != null)
                {
                    item.SubItems.Add(child.Item.DataType.ToString().Replace("System.", ""));
                }
                else
                {
                    item.SubItems.Add(m_NotDefined);
                }
                if (!string.IsNullOrEmpty(child.Item.ItemName))
                {
                    item.SubItems.Add(child.Item.ItemName);
                }
                else
                {
                    item.SubItems.Add(m_NotDefined);
                }
                if (string.IsNullOrEmpty(child.Item.ItemPath))
                {
                    item.SubItems.Add(m_NotDefined);
                }
                else
                {
                    item.SubItems.Add(child.Item.ItemPath);
                }
            }
        }

        /// <summary>
        /// Reports the number of selected rows, hints included.
        /// </summary>
        private void itemList_SelectedIndexChanged(object sender, EventArgs e)
        {
            OnItemsSelected(this, itemList.SelectedItems.Count);
        }

        /// <summary>
        /// Fires only when exactly one row is selected, passing that row's item.
        /// </summary>
        private void itemList_DoubleClick(object sender, EventArgs e)
        {
            if (itemList.SelectedItems.Count == 1)
            {
                OnItemDoubleClicked(this, ((DAChild)itemList.SelectedItems[0].Tag).Item);
            }
        }

        /// <summary>
        /// Adds one row per property key, and each key must be a string. Null values get no value
        /// column. An array, detected by its base type being Array, is joined into one string, so
        /// the values 1, 2 and 3 become "{ 1 | 2 | 3 }". Other values use ToString.
        /// </summary>
        private void CreatePropertyList(IDictionary properties)
        {
            ICollection keys = properties.Keys;

            foreach (string key in keys)
            {
                ListViewItem item = propertyList.Items.Add(key);
                item.ImageIndex = Resources.ICON_PROPERTY;
                if (properties[key] != null)
                {
                    object val = properties[key];
                    if (val.GetType().BaseType == typeof(System.Array))
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append("{ ");
                        for (int i = 0; i < ((Array)val).Length; i++)
                        {
                            sb.Append(((Array)val).GetValue(i).ToString());
                            if (i < ((Array)val).Length - 1)
                            {
                                sb.Append(" | ");
                            }
                        }
                        sb.Append(" }");
                        val = sb.ToString();
                    }
                    item.SubItems.Add(val.ToString());
                }
            }
        }

        public delegate void ServerAddedEventHandler(object sender, ItemBrowserEventArgs args);
        public event ServerAddedEventHandler ServerAdded;

        /// <summary>
        /// Event is fired when a server is added
        /// </summary>
        /// <param name="sender">Sender of Event</param>
        public void OnServerAdded(object sender, ItemBrowserEventArgs args)
        {
            // Raised only when there are subscribers. The same null check guards the other event
            // raisers below.
            if (ServerAdded != null)
            {
                ServerAdded(sender, args);
            }
        }

        public delegate void ServerRemovedEventHandler(object sender, ItemBrowserEventArgs args);
        public event ServerRemovedEventHandler ServerRemoved;

        /// <summary>
        /// Event is fired when a server is removed
        /// </summary>
        /// <param name="sender">Sender of Event</param>
        public void OnServerRemoved(object sender, ItemBrowserEventArgs args)
        {
            if (ServerRemoved != null)
            {
                ServerRemoved(sender, args);
            }
        }

        public delegate void ItemDoubleClickedEventHandler(object sender, OpcDaItem item);
        public event ItemDoubleClickedEventHandler ItemDoubleClicked;

        public void OnItemDoubleClicked(object sender, OpcDaItem item)
        {
            if (ItemDoubleClicked != null)
            {
                ItemDoubleClicked(sender, item);
            }
        }

        public delegate void ItemsSelectedEventHandler(object sender, int itemCount);
        public event ItemsSelectedEventHandler ItemsSelected;

        public void OnItemsSelected(object sender, int itemCount)
        {
            if (ItemsSelected != null)
            {
                ItemsSelected(sender, itemCount);
            }
        }

        /// <summary>
        /// Handles a server node's ServerRemoved event. It disconnects the server's DaServerMgt,
        /// drops the server from all three maps using the handle from m_ClientHandles, clears the
        /// lists and raises ServerRemoved with the remaining count. Senders that are not a Server
        /// only clear the lists.
        /// </summary>
        private void OnRemoveServer(object sender, EventArgs e)
        {
            itemList.Items.Clear();
            propertyList.Items.Clear();
            Server server = sender as Server;
            if (server != null)
            {
                OpcUrl key = server.Url;
                DaServerMgt mgt = (DaServerMgt)m_Servers[key];
                if (mgt.IsConnected)
                {
                    mgt.Disconnect();
                }
                m_Servers.Remove(key);
                // The handle must be read before its m_ClientHandles entry is removed, because it
                // is the key into m_ServerNodes.
                int clientHandle = (int)m_ClientHandles[key];
                m_ClientHandles.Remove(key);
                m_ServerNodes.Remove(clientHandle);
                m_UsedServer = null;
                OnServerRemoved(this, new ItemBrowserEventArgs(key, m_Servers.Count));
            }
        }

        #region Additional Menu Handling
        /// <summary>
        /// Maps each NodeType to its MenuItems, the entries shown in the context menu for that kind
        /// of node.
        /// </summary>
        private readonly Hashtable m_AdditionalMenuItems = new Hashtable();
        /// <summary>
        /// Maps each added MenuItem to the caller's handle, which is passed as the sender of
        /// ContextMenuItemClicked.
        /// </summary>
        private readonly Hashtable m_AdditionalMenuItemsTable = new Hashtable();

        public delegate void ContextMenuItemClickedEventHandler(object menuItemHandle, EventArgs args);
        public event ContextMenuItemClickedEventHandler ContextMenuItemClicked;

        /// <summary>
        /// Translates the clicked MenuItem back to the handle given to AddContextMenuItem. The
        /// built-in Connect, Disconnect and Add Server items use their own handlers and never come
        /// here.
        /// </summary>
        private void OnContextMenuItemClicked(object sender, EventArgs args)
        {
            if (ContextMenuItemClicked != null)
            {
                ContextMenuItemClicked(m_AdditionalMenuItemsTable[sender], args);
            }
        }

        /// <summary>
        /// Collapse then Expand makes BeforeExpand run again, so the server is browsed anew after
        /// Connect cleared its children.
        /// </summary>
        private void OnMenuItemConnectClicked(object sender, EventArgs args)
        {
            Connect(UsedServer);
            treeView.SelectedNode.Collapse();
            treeView.SelectedNode.Expand();
        }

        private void OnMenuItemDisconnectClicked(object sender, EventArgs args)
        {
            DisconnectSelectedServer();
        }

        private void OnMenuItemAddServerClicked(object sender, EventArgs args)
        {
            OpenInternalServerBrowser();
        }

        /// <summary>
        /// Use this method to add an item to the context menu.</br>
        /// A click to the item will fire the OnContextMenuItemClicked Event.</br>
        /// The given "menuItemHandle" is passed as a parameter where the event is fired.
        /// </summary>
        /// <param name="menuItem">Text of the ContextMenuItem</param>
        /// <param name="menuItemHandle">Object Reference to identify the clicked item</param>
        /// <param name="type">Type of node the ContextMenu is added to.</param>
        /// <remarks>
        /// A root "item" contains all nodes, the OPC Data Access 2.0 and OPC Data Access 3.0 specification defines.
        /// </remarks>
        public void AddContextMenuItem(string menuItem, object menuItemHandle, NodeType type)
        {
            // Creates the list for a node type on first use. Each call adds a new MenuItem, so the
            // same text can be added more than once, each time with its own handle.
            MenuItems menuItems = (MenuItems)m_AdditionalMenuItems[type];
            if (menuItems == null)
            {
                menuItems = new MenuItems();
                m_AdditionalMenuItems.Add(type, menuItems);
            }
            MenuItem item = new MenuItem(menuItem, new EventHandler(OnContextMenuItemClicked));
            menuItems.Add(item);
            m_AdditionalMenuItemsTable.Add(item, menuItemHandle);
        }

        #endregion

        #region ISupportInitialize Members

        public void BeginInit()
        {
        }

        /// <summary>
        /// Designer initialization ends here. The layout is built for the final ShowItemList and
        /// ShowPropertyList values, and the server browser node is added if it was requested.
        /// </summary>
        public void EndInit()
        {
            CreateItemBrowser();
            if (m_ShowInternalServerBrowser)
            {
                CreateServerBrowserNode();
            }
        }

        #endregion

        /// <summary>
        /// Pushes the current tree display flags onto every root node that supports them. Only root
        /// nodes are visited.
        /// </summary>
        private void SetIDABrowsable()
        {
            foreach (TreeNode node in treeView.Nodes)
            {
                IDABrowsable tag = node.Tag as IDABrowsable;
                if (tag != null)
                {
                    tag.ShowItemsInTree = m_ShowItemsInTree;
                    tag.ShowPropertiesInTree = m_ShowPropertiesInTree;
                    tag.ShowPropertiesInBrackets = m_ShowPropertiesInBrackets;
                }
            }
        }

        private static string GetName(OpcUrl opcUrl)
        {
            string name = opcUrl.ProgID;
            if ((opcUrl.HostName != "127.0.0.1") && (opcUrl.HostName != "localhost"))
            {
                name = opcUrl.HostName + @"/" + opcUrl.ProgID;
            }
            return name;
        }

        /// <summary>
        /// Falls back to the connected DA icon. XML-DA uses the same index for connected and
        /// disconnected.
        /// </summary>
        private static int GetIconIndex(OpcType type, ServerIcon serverIcon)
        {
            // For example, UA with ERROR gives ICON_UASERVERERROR, and DA or DX with DISCONNECTED
            // gives ICON_DASERVERDISCONNECTED. The default branch is reached only for a value
            // outside the enum, and it is traced.
            int iconIndex = Resources.ICON_DASERVER;
            switch (serverIcon)
            {
                case ServerIcon.CONNECTED:
                    if (type == OpcType.XMLDA)
                    {
                        iconIndex = Resources.ICON_XMLSERVER;
                    }
                    else if (type == OpcType.UA)
                    {
                        iconIndex = Resources.ICON_UASERVER;
                    }
                    else
                    {
                        iconIndex = Resources.ICON_DASERVER;
                    }
                    break;
                case ServerIcon.DISCONNECTED:
                    if (type == OpcType.XMLDA)
                    {
                        iconIndex =  Resources.ICON_XMLSERVER;
                    }
                    else if (type == OpcType.UA)
                    {
                        iconIndex = Resources.ICON_UASERVERDISCONNECTED;
                    }
                    else
                    {
                        iconIndex = Resources.ICON_DASERVERDISCONNECTED;
                    }
                    break;
                case ServerIcon.ERROR:
                    if (type == OpcType.XMLDA)
                    {
                        iconIndex = Resources.ICON_XMLSERVERERROR;
                    }
                    else if (type == OpcType.UA)
                    {
                        iconIndex = Resources.ICON_UASERVERERROR;
                    }
                    else
                    {
                        iconIndex = Resources.ICON_DASERVERERROR;
                    }
                    break;
                default:
                    CustomTrace.GetInstance().TraceCode(CustomTrace.BrowseControls,System.Diagnostics.TraceEventType.Error,CustomTrace.NoEventId,
                        "ItemBrowser::GetIconIndex", "Server icon {0} is undefined.", serverIcon);
                    break;
            }

            return iconIndex;
        }

        /// <summary>
        /// True only for a non-null URL that reports itself valid and is of type DA, DX, XML-DA or
        /// UA. It is used to accept drops.
        /// </summary>
        private static bool IsUrlValid(OpcUrl url)
        {
            if ((url == null) || (!url.IsValid))
            {
                return false;
            }
            if ((url.Type != OpcType.DA) && (url.Type != OpcType.DX) && 
                (url.Type != OpcType.XMLDA) && (url.Type != OpcType.UA))
            {
                return false;
            }
            return true;
        }

		private void certificateConfigurationChanged()
		{
		}

        #region drag & drop handling

        /// <summary>
        /// Only item nodes can be dragged. The item is stamped with the selected server's URL and
        /// passed as a one-element OpcDaItem array.
        /// </summary>
        private void treeView_ItemDrag(object sender, ItemDragEventArgs e)
        {
            if ((((TreeNode)e.Item).Tag is DAChild) &&
                 ((DAChild)((TreeNode)e.Item).Tag).IsItem)
            {
                DAChild child = (DAChild)((TreeNode)e.Item).Tag;
                child.Item.ServerUrl = UsedServer;
                treeView.DoDragDrop(new OpcDaItem[] { child.Item }, DragDropEffects.All);
            }
        }

        /// <summary>
        /// Drags the item of every selected row, stamped with the server URL, and leaves out hints.
        /// No drag starts when only hints are selected. The drag is started from the tree view with
        /// the same array type as a tree drag.
        /// </summary>
        private void itemList_ItemDrag(object sender, ItemDragEventArgs e)
        {
            ArrayList arr = new ArrayList();
            OpcDaItem item;
            foreach (ListViewItem lv in itemList.SelectedItems)
            {
                item = ((DAChild)lv.Tag).Item;
                item.ServerUrl = UsedServer;
                if (item.ItemName.Length != 0 || item.ItemPath.Length != 0)
                {
                    arr.Add(item);
                }
            }
            if (arr.Count > 0)
            {
                treeView.DoDragDrop(arr.ToArray(typeof(OpcDaItem)), DragDropEffects.All);
            }
        }

        /// <summary>
        /// Climbs the tree from a node to its server root, recognized by a class that derives
        /// directly from Server, and returns that server's URL. The node must lie beneath a server
        /// node, because the walk has no other stopping point.
        /// </summary>
        private static OpcUrl GetServer(TreeNodeBase node)
        {
            if (node.GetType().BaseType == typeof(Server))
            {
                return ((Server)node).Url;
            }

            return GetServer((TreeNodeBase)node.TreeNode.Parent.Tag);
        }

        /// <summary>
        /// Same walk as GetServer, but on TreeNodes, returning the server's root node.
        /// </summary>
        private static TreeNode GetServerNode(TreeNode node)
        {
            if ((node.Tag != null) && (node.Tag.GetType().BaseType == typeof(Server)))
            {
                return node;
            }

            return GetServerNode(node.Parent);
        }

        /// <summary>
        /// Accepts a drop only when the data holds a valid OpcUrl, and then only as a copy.
        /// </summary>
        private void treeView_DragEnter(object sender, DragEventArgs e)
        {
            OpcUrl opcUrl = (OpcUrl)e.Data.GetData(typeof(OpcUrl));
            if (IsUrlValid(opcUrl))
            {
                e.Effect = DragDropEffects.Copy;
            }
        }

        /// <summary>
        /// A dropped URL is passed to Connect, which browses an existing server again or adds a new
        /// one.
        /// </summary>
        private void treeView_DragDrop(object sender, DragEventArgs e)
        {
            OpcUrl opcUrl = (OpcUrl)e.Data.GetData(typeof(OpcUrl));
            e.Effect = DragDropEffects.None;
            Connect(opcUrl);
        }

        #endregion

        #region server state changed handling

        /// <summary>
        /// Signature of RemoveChildren, so it can be queued with BeginInvoke.
        /// </summary>
        private delegate void CallbackDelegate(int clientHandle, ServerState state);

        /// <summary>
        /// Called from the server management object, possibly on a thread other than the UI thread.
        /// From another thread, BeginInvoke queues RemoveChildren on the tree view's thread, so tree
        /// nodes and menu items are only changed there, and the call does not wait for it to run.
        /// On the tree view's thread it runs at once, so a state left queued behind a later connect
        /// cannot close that connection.
        /// </summary>
        private void server_ServerStateChanged(int clientHandle, ServerState state)
        {
            CallbackDelegate function = new CallbackDelegate(RemoveChildren);
            if (treeView.InvokeRequired)
            {
                treeView.BeginInvoke(function, new object[]{clientHandle, state});
            }
            else
            {
                function(clientHandle, state);
            }
        }

        /// <summary>
        /// Applies a server state to its root node, found by client handle; unknown handles and
        /// non-server tags are ignored. RUNNING enables Disconnect. Any other state enables
        /// Connect, disconnects the server if it is still connected and clears its children.
        /// Finally the icon is set, with UA servers using UA icons and all other types DA icons.
        /// </summary>
        private void RemoveChildren(int clientHandle, ServerState state)
        {
            TreeNode node = m_ServerNodes[clientHandle] as TreeNode;
            if (node == null)
            {
                return;
            }

            Server serverNode = node.Tag as Server;
            if (serverNode == null)
            {
                return;
            }

            if (state == ServerState.RUNNING)
            {
                m_MenuItemConnect.Enabled = false;
                m_MenuItemDisconnect.Enabled = true;
            }
            else
            {
                m_MenuItemConnect.Enabled = true;
                m_MenuItemDisconnect.Enabled = false;

                TreeNodeBase nodeBase = node.Tag as TreeNodeBase;
                if (null != nodeBase)
                {
                    OpcUrl url = GetServer(nodeBase);

                    DaServerMgt serverMgt = m_Servers[url] as DaServerMgt;
                    if ((serverMgt != null) && serverMgt.IsConnected)
                    {
                        serverMgt.Disconnect();
                    }

                    nodeBase.ClearChildren(true);
                }
            }

            switch (serverNode.Url.Type)
            {
                case (OpcType.UA):
                    if (state == ServerState.RUNNING)
                    {
                        node.ImageIndex = GetIconIndex(OpcType.UA, ServerIcon.CONNECTED);
                        node.SelectedImageIndex = GetIconIndex(OpcType.UA, ServerIcon.CONNECTED);
                    }
                    else
                    {
                        node.ImageIndex = GetIconIndex(OpcType.UA, ServerIcon.DISCONNECTED);
                        node.SelectedImageIndex = GetIconIndex(OpcType.UA, ServerIcon.DISCONNECTED);
                    }
                    break;
            
                default:
                    if (state == ServerState.RUNNING)
                    {
                        node.ImageIndex = GetIconIndex(OpcType.DA, ServerIcon.CONNECTED);
                        node.SelectedImageIndex = GetIconIndex(OpcType.DA, ServerIcon.CONNECTED);
                    }
                    else
                    {
                        node.ImageIndex = GetIconIndex(OpcType.DA, ServerIcon.DISCONNECTED);
                        node.SelectedImageIndex = GetIconIndex(OpcType.DA, ServerIcon.DISCONNECTED);
                    }
                    break;
            }
        }

        #endregion

		#region Persistent storage
		// store and load the thumbprint of the certificate last used to connect with
		// store it in the application folder, the application data folder or the temp folder
		private void SaveThumbprint(byte[] thumbprint)
		{
			// Nothing is written when LoadThumbprint found no usable location.
			if (!m_SaveIsPossible)
			{
				return;
			}

			// A file deleted since loading is recreated with an empty element, which also rebuilds
			// m_PersistentDoc.
			if (!File.Exists(m_PersistentFile))
			{
				// regenerate persistent file
				CreateNewPersistentFile(m_PersistentFile);
			}

			XmlElement root = m_PersistentDoc.DocumentElement;
			XmlNode thumbprintNode = root.SelectSingleNode("CertificateThumbprint");
			// If the loaded document has no such element, there is nothing to replace and nothing
			// is written.
			if (null == thumbprintNode)
			{
				return;
			}

			root.RemoveChild(thumbprintNode);

			// The element is replaced rather than edited. BitConverter.ToString writes the bytes
			// as hyphen-separated hex pairs such as 1A-2B, the form the loader parses.
			XmlElement certThumbprint = m_PersistentDoc.CreateElement("CertificateThumbprint");
			// Create a string from the thumbprint
			String thumbprintString = BitConverter.ToString(CertificateConfiguration.ClientCertificateThumbprint);
			certThumbprint.SetAttribute("Data", thumbprintString);
			root.AppendChild(certThumbprint);
			// Overwrites the whole file as UTF-8.
			StreamWriter sw = new StreamWriter(m_PersistentFile, false, System.Text.Encoding.UTF8);
			m_PersistentDoc.Save(sw);
			sw.Close();
		}

		/// <summary>
		/// Tries the startup folder, then application data, then temp, and stops at the first that
		/// works. Each try changes m_PersistentFile, so it ends on the location used, or on the
		/// temp path when none works.
		/// </summary>
		private void LoadThumbprint(out byte[] thumbprint)
		{
			// if we have no thumbprint in the applications root folder
			// then try to use the common location
			m_PersistentFile = Path.Combine(Application.StartupPath, m_PersistentFileName);
			bool fileOk= LoadThumbprint(m_PersistentFile, out thumbprint);
			if (!fileOk)
			{
				// application folder is not readable
				// try the application data folder
				string persistentCfgLocation = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

				m_PersistentFile = Path.Combine(persistentCfgLocation, m_PersistentFileName);
				fileOk = LoadThumbprint(m_PersistentFile, out thumbprint);
			}

			if (!fileOk)
			{
				// still no thumbprint, try the temp directory
				string tempDir = Path.GetTempPath();
				m_PersistentFile = Path.Combine(tempDir, m_PersistentFileName);
				fileOk = LoadThumbprint(m_PersistentFile, out thumbprint);
			}

			// if neither file read nor write is possible, save and load of the certificate thumbprint is not possible
			m_SaveIsPossible = fileOk;
		}

		/// <summary>
		/// Returns true when the file was read and held a parseable thumbprint or none yet, or when
		/// a new empty file was created. In the last two cases thumbprint stays null. An existing
		/// file that cannot be opened for read/write, has no CertificateThumbprint element, or fails
		/// to parse gives false, so the caller moves on to the next location.
		/// </summary>
		private bool LoadThumbprint(string fileName, out byte[] thumbprint)
		{
			// For a missing file this is false, since opening fails, but the create branch below
			// sets it again.
			bool writeAccess = CheckAccessRights(fileName);
			thumbprint = null;
			if (File.Exists(fileName))
			{
				if (writeAccess)
				{
					try
					{
						// With no XmlResolver, the loader does not fetch external DTDs or entities
						// while loading.
						m_PersistentDoc.XmlResolver = null;
						m_PersistentDoc.Load(fileName);
						XmlElement root = m_PersistentDoc.DocumentElement;
						XmlNode thumbprintNode = root.SelectSingleNode("CertificateThumbprint");
						if (null == thumbprintNode)
						{
							writeAccess = false;
							return writeAccess;
						}

						XmlElement thumbprintElement = thumbprintNode as XmlElement;
						String hexString = thumbprintElement.GetAttribute("Data");
						// An empty Data attribute (a new file) holds no thumbprint yet.
						if (hexString.Length == 0)
						{
							return writeAccess;
						}

						// Parses the "1A-2B" form written by SaveThumbprint, one byte per
						// hyphen-separated part.
						string[] splitString = hexString.Split('-');
						thumbprint = new byte[splitString.Length];
						// Convert it to a hexbinary string
						for (int i = 0; i < splitString.Length; i++)
						{
							// Each part is read as base 16, so 1A-2B gives the bytes 0x1A and
							// 0x2B. A part that is not hex throws, and the catch turns the result
							// into false.
							thumbprint[i] = Convert.ToByte(splitString[i], 16);
						}
					}
					catch (Exception)
					{
						writeAccess = false;
					}
				}
			}
			else
			{
				// there is no thumbprint, create new config file
				try
				{
					CreateNewPersistentFile(fileName);
					writeAccess = true;
				}
				catch (Exception)
				{
					writeAccess = false;
				}
			}

			return writeAccess;
		}

		/// <summary>
		/// Opens the file for reading and writing, then closes it again. Any exception, including
		/// one for a missing file, gives false.
		/// </summary>
		bool CheckAccessRights(string fileName)
		{
			try
			{
				FileStream fs = File.Open(fileName, FileMode.Open, FileAccess.ReadWrite);
				fs.Close();
			}
			catch (UnauthorizedAccessException )
			{
				return false;
			}
			catch (IOException )
			{
				return false;
			}
			catch (System.Security.SecurityException )
			{
				return false;
			}
			catch (NotSupportedException )
			{
				return false;
			}
			catch (Exception )
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Writes an ItemBrowser root with an empty CertificateThumbprint element, so that
		/// SaveThumbprint later finds the element it replaces. The shared m_PersistentDoc is emptied
		/// and gets the new root, and an exception from the file write goes to the caller.
		/// </summary>
		private void CreateNewPersistentFile(string fileName)
		{
			m_PersistentDoc.RemoveAll();
			XmlElement root = m_PersistentDoc.CreateElement("ItemBrowser");
			m_PersistentDoc.AppendChild(root);
			XmlElement certThumbprint = m_PersistentDoc.CreateElement("CertificateThumbprint");
			root.AppendChild(certThumbprint);
			StreamWriter sw = new StreamWriter(fileName, false, System.Text.Encoding.UTF8);
			m_PersistentDoc.Save(sw);
			sw.Close();
		}

		#endregion
    }
}
