/*
 * Fills a Windows Forms browse tree from an OPC DA server, turning server status, the item address
 * space and item properties into child nodes. The public GetChildren is the entry point: it routes
 * a server node through the connect-and-browse path and a DAChild node through BrowseItems and
 * ShowPropertiesInTree. All server calls go through one lazily created or caller-supplied
 * DaServerMgt, so a connection opened for one node is reused when later nodes are expanded.
 * Failures are logged and then turned into a single error child by HandleBrowseException,
 * HandleException and HandleError. Resources holds the image indices used for every node.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections;

using Fenvovo.ClientAce;
using Fenvovo.ClientAce.OpcDaClient;

namespace Fenvovo.ClientAce.BrowseControls
{
	/// <summary>
	/// Holds per-instance state shared by every call: the server manager, the three sub-root nodes
	/// chosen for the last server browse, and the client handle used on connect. Nodes created with
	/// this instance as their API can call back into it when they are expanded later.
	/// </summary>
	internal class DAServerAPI : IBrowseAPI
	{
		/// <summary>
		/// Null until first read through DaServerMgt, unless the two-argument constructor supplied
		/// a shared instance.
		/// </summary>
		Fenvovo.ClientAce.OpcDaClient.DaServerMgt m_Server = null;
		/// <summary>
		/// Target nodes for status, capabilities and items; either dedicated sub-nodes or all
		/// pointing at the server node itself, as decided in GetChildren(Server).
		/// </summary>
		TreeNodeBase m_NodeStatus = null;
		TreeNodeBase m_NodeCapabilities = null;
		TreeNodeBase m_NodeChildren = null;
		/// <summary>
		/// Passed unchanged to Connect; it takes effect only on the next connect, not on an
		/// existing connection.
		/// </summary>
		int m_ClientHandle = 0;

		/// <summary>
		/// Creates a manager on first use, so later browse and property calls reuse the same
		/// instance and its connection state.
		/// </summary>
		Fenvovo.ClientAce.OpcDaClient.DaServerMgt DaServerMgt
		{
			get 
			{ 
				if (m_Server == null)
				{
					m_Server = new Fenvovo.ClientAce.OpcDaClient.DaServerMgt();			
				}
				return m_Server;
			}

		}

		
		
		public int ClientHandle
		{
			get
			{
				return m_ClientHandle;
			}
			set
			{
				m_ClientHandle = value;
			}
		}

		/// <summary>
		/// Endpoint passed to Connect; security and user identity settings are taken from the
		/// server node's Url object instead.
		/// </summary>
		readonly string m_Url = string.Empty;
		
        public DAServerAPI(string url)
			:base()
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls, 
				System.Diagnostics.TraceEventType.Verbose, 
				CustomTrace.NoEventId, 
				"DAServerAPI::DAServerAPI", 
				"Url: {0}", 
				url);
			m_Url = url;
			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				System.Diagnostics.TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"DAServerAPI: DAServerAPI");
		}

		/// <summary>
		/// Lets several browse APIs share one manager, so an existing connection is used rather
		/// than a new one being opened.
		/// </summary>
		public DAServerAPI(Fenvovo.ClientAce.OpcDaClient.DaServerMgt server, string url)
			:base()
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls, 
				System.Diagnostics.TraceEventType.Verbose, 
				CustomTrace.NoEventId, 
				"DAServerAPI::DAServerAPI", 
				"Url: {0}", 
				url);
			m_Server = server;
			m_Url = url;
			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				System.Diagnostics.TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"DAServerAPI::DAServerAPI");
		}

		/// <summary>
		/// Clears the node's current children first, so every expansion rebuilds them from the
		/// server.
		/// </summary>
		public void GetChildren(TreeNodeBase parent)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls, 
				System.Diagnostics.TraceEventType.Verbose, 
				CustomTrace.NoEventId, 
				"DAServerAPI::GetChildren", 
				"Parent: {0}", 
				parent.Name);
			parent.ClearChildren(false);
            try
            {
                // Matches only types whose direct base is Server, not Server itself or deeper
                // subclasses; DAChild must match its exact type.
                if (parent.GetType().BaseType == typeof(Server))
                {
                    GetChildren((Server)parent);
                }
                else if (parent.GetType() == typeof(DAChild))
                {
                    DAChild child = (DAChild)parent;
                    // Branch children are browsed first because BrowseItems clears the node; the
                    // property nodes added next then come after the browsed children.
                    if (child.IsBranch)
                    {
                        BrowseItems(child, child.Item.ItemPath, child.Item.ItemName);
                    }
                    if (child.ShowPropertiesInTree)
                    {
                        ShowPropertiesInTree(child);
                    }
                }
            }
            catch (Exception exc)
            {
                CustomTrace.GetInstance().TraceCode(
                    CustomTrace.BrowseControls,
                    System.Diagnostics.TraceEventType.Error,
                    CustomTrace.NoEventId,
                    "DAServerAPI::GetChildren",
                    "{0} ex.Message : {1} , ex.StackTrace : {2} , InnerException {3} InnerException.Message : {4} , InnerException.StackTrace : {5}",
                    exc.GetType().Name,
                    exc.Message,
                    exc.StackTrace,
                    exc.InnerException == null ? "" : exc.InnerException.GetType().Name,
                    exc.InnerException == null ? "" : exc.InnerException.Message,
                    exc.InnerException == null ? "" : exc.InnerException.StackTrace);
                // Replaces whatever was built so far with a single error child under the node that
                // was being expanded.
                HandleException(parent, exc);
			}
			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				System.Diagnostics.TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"DAServerAPI: GetChildren");
		}

		/// <summary>
		/// Builds the server's sub-roots, connects when needed, fills them, and disconnects unless
		/// item browsing needs the connection kept open.
		/// </summary>
		void GetChildren(Server server)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls, 
				System.Diagnostics.TraceEventType.Verbose, 
				CustomTrace.NoEventId, 
				"DAServerAPI::GetChildren", 
				"Server: {0}", 
				server.Name);
			// With several sub-roots, each enabled category gets its own node; Items is a DAChild
			// that uses this instance so it can be browsed on expansion and inherits the server's
			// display flags.
			if (server.HasMultipleSubRoots)
			{
				if (server.BrowseStatus)
				{
					m_NodeStatus = new GenericNode(server, "Status", 
						Resources.ICON_BRANCH, 
						false, 
						false, 
						null);
					server.AddChild(m_NodeStatus, true);
				}
				if (server.BrowseCapabilities)
				{
					m_NodeCapabilities = new GenericNode(server, "Capabilities", 
						Resources.ICON_BRANCH, 
						false, 
						false, 
						null);
					server.AddChild(m_NodeCapabilities, true);
				}
				if (server.BrowseChildren)
				{
					m_NodeChildren = new DAChild(server, "Items", 
						Resources.ICON_BRANCH, 
						true, 
						true, 
						this);
					((DAChild)m_NodeChildren).IsBranch = true;
					((DAChild)m_NodeChildren).ShowItemsInTree = server.ShowItemsInTree;
					((DAChild)m_NodeChildren).ShowPropertiesInTree = server.ShowPropertiesInTree;
					((DAChild)m_NodeChildren).ShowPropertiesInBrackets = server.ShowPropertiesInBrackets;
					server.AddChild(m_NodeChildren, true);
				}
			}
			else
			{
				// With a single sub-root, all results land directly under the server node.
				m_NodeStatus = m_NodeCapabilities = m_NodeChildren = server;	
			}

			try 
			{
				// The connection stays open only when items are browsed, because expanding DAChild
				// nodes later calls Browse on the same manager.
				bool leaveConnected = server.BrowseChildren;
		
				// Connects only once; when the manager is already connected, the stored
				// ConnectInfo and credentials are not read again.
				if (!DaServerMgt.IsConnected)
				{
					bool isServerActive=false;
					ConnectInfo connectInfo = new ConnectInfo("en", false, false, 10000);
					connectInfo.SecurityPolicyUri           = server.Url.SecurityPolicyUri;
					connectInfo.MessageSecurityMode         = server.Url.MessageSecurityMode;
					connectInfo.ServerCertificate           = server.Url.ServerCertificate;
					connectInfo.ClientCertificate           = server.Url.ClientCertificate;
					connectInfo.ClientPrivateKey            = server.Url.ClientPrivateKey;
					connectInfo.CertificateStoreLocation    = server.Url.CertificateStoreLocation;
					connectInfo.CertificateStoreName        = server.Url.CertificateStoreName;
					
					if (server.Url.UserIdentity != null)
					{
						// For user-name tokens, a dialog is shown pre-filled with the stored
						// credentials. On OK the edited values are written back into the same
						// token object taken from the server's Url. On cancel the old values are
						// kept and still used to connect.
						if (server.Url.UserIdentity.TokenType == UserTokenType.UserName)
						{
							UserIdentityTokenUserPassword userIdentityTokenUserPassword=server.Url.UserIdentity as UserIdentityTokenUserPassword;
							UserNameDlg  view = new UserNameDlg();
							view.Username = userIdentityTokenUserPassword.UserName;
							view.Password = userIdentityTokenUserPassword.Password;
							DialogResult result = view.ShowDialog();
							if (result == DialogResult.OK)
							{
								userIdentityTokenUserPassword.UserName = view.Username;
								userIdentityTokenUserPassword.Password = view.Password;
							}
							view.Dispose();
							connectInfo.UserIdentity = userIdentityTokenUserPassword;
						}
						else
						{
							connectInfo.UserIdentity = server.Url.UserIdentity;
						}
					}
					

                    // Uses m_Url as the endpoint but the security settings copied from server.Url
                    // above.
                    DaServerMgt.Connect(m_Url, m_ClientHandle, ref connectInfo, out isServerActive);
				}

				if (server.BrowseStatus)
				{
					BrowseStatus(m_NodeStatus);
				}

				if (server.BrowseCapabilities)
				{
					BrowseCapabilities(m_NodeCapabilities);
				}

				if (server.BrowseChildren)
				{
					BrowseItems(m_NodeChildren, "", "");
					// Expands the Items node so its first level of browsed children is visible
					// right away.
					m_NodeChildren.TreeNode.Expand();
				}

				// Status-only or capabilities-only browsing leaves no open connection behind.
				if (!leaveConnected)
				{
					if (DaServerMgt.IsConnected)
					{
						DaServerMgt.Disconnect();
					}
				}
			}
			catch (Exception exc)
			{
				CustomTrace.GetInstance().TraceCode(
                    CustomTrace.BrowseControls,
                    System.Diagnostics.TraceEventType.Error,
                    CustomTrace.NoEventId,
                    "DAServerAPI::GetChildren",
                    "{0} ex.Message : {1} , ex.StackTrace : {2} , InnerException {3} InnerException.Message : {4} , InnerException.StackTrace : {5}",
                    exc.GetType().Name,
                    exc.Message,
                    exc.StackTrace,
                    exc.InnerException == null ? "" : exc.InnerException.GetType().Name,
                    exc.InnerException == null ? "" : exc.InnerException.Message,
                    exc.InnerException == null ? "" : exc.InnerException.StackTrace);
				// For any message security mode above None, a message box is shown before the
				// error node, since a rejected client certificate is a likely cause.
				if (server.Url.MessageSecurityMode > MessageSecurityMode.None)
				{
					MessageBox.Show(
						"Can't connect to " + server.Url + ".\r\n"
						+ "Security is turned on. Please check your server configuration to accept the client certificate.",
						"DAServerAPI",
						MessageBoxButtons.OK,
						MessageBoxIcon.Error);
				}
				HandleException(server, exc);
			}
			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				System.Diagnostics.TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"DAServerAPI: GetChildren");
		}

		/// <summary>
		/// Replaces the parent's children with one node per element returned for the given item
		/// path and name; the root is browsed with both empty. The parent must implement
		/// IDABrowsable, because its display flags are read through that cast for every element.
		/// </summary>
		public void BrowseItems(TreeNodeBase parent, string itemPath, string itemName)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls, 
				System.Diagnostics.TraceEventType.Verbose, 
				CustomTrace.NoEventId, 
				"DAServerAPI: BrowseItems", 
				"Parent: {0}, ItemPath: {1}, ItemName: {2}", 
				parent == null? "" : parent.Name,
				itemPath, 
				itemName);
			parent.ClearChildren(false);

			Fenvovo.ClientAce.OpcDaClient.BrowseElement[] elements = null;
			try 
			{				
				#region Requested properties

				// Asks for these two properties with every element so the data type and access
				// rights can be shown without a separate GetProperties call.
				int[] propertyIDs = new int[2];
				propertyIDs[0] = 1;	// data type
				propertyIDs[1] = 5;	// access rights

				#endregion

				#region normal browsing

				string continuationPoint = "";

				bool hasMoreElements;

				// The continuation point starts empty. When the server returns a non-empty one,
				// more pages are pending.
				DaServerMgt.Browse(itemName, itemPath, ref continuationPoint, 0, Fenvovo.ClientAce.OpcDaClient.BrowseFilter.ALL, propertyIDs, false, true, out elements, out hasMoreElements);

				// fetch each element.	
				if (!string.IsNullOrEmpty(continuationPoint))
				{
					// Gathers every page into one list. The loop adds the current page, stops once
					// the continuation point is empty, and otherwise requests the next page.
					// elements is cleared before each further call so a throwing call leaves it
					// null.
					System.Collections.ArrayList list = new System.Collections.ArrayList();
					while (true)
					{
						foreach (Fenvovo.ClientAce.OpcDaClient.BrowseElement element in elements)
						{
							list.Add(element);
						}
						elements = null;
						if (string.IsNullOrEmpty(continuationPoint))
						{
							break;
						}
						DaServerMgt.Browse(itemName, itemPath, ref continuationPoint, 0, Fenvovo.ClientAce.OpcDaClient.BrowseFilter.ALL, propertyIDs, false, true, out elements, out hasMoreElements);
					}

					elements = (Fenvovo.ClientAce.OpcDaClient.BrowseElement[])list.ToArray(typeof(Fenvovo.ClientAce.OpcDaClient.BrowseElement));

					// Once paging completes, an error icon left by an earlier failed browse is
					// reset to the branch icon.
					if (parent.TreeNode.ImageIndex == Resources.ICON_BRANCHERROR)
					{
						parent.TreeNode.ImageIndex = Resources.ICON_BRANCH;
					}
				}
				#endregion
			}
			catch (Exception exc)
			{
				CustomTrace.GetInstance().TraceCode(
                    CustomTrace.BrowseControls,
                    System.Diagnostics.TraceEventType.Error,
                    CustomTrace.NoEventId,
                    "DAServerAPI::BrowseItems",
                    "{0} ex.Message : {1} , ex.StackTrace : {2} , InnerException {3} InnerException.Message : {4} , InnerException.StackTrace : {5}",
                    exc.GetType().Name,
                    exc.Message,
                    exc.StackTrace,
                    exc.InnerException == null ? "" : exc.InnerException.GetType().Name,
                    exc.InnerException == null ? "" : exc.InnerException.Message,
                    exc.InnerException == null ? "" : exc.InnerException.StackTrace);
				// If either Browse call threw, elements is null, so the block below adds nothing
				// and the parent keeps only the error child.
				HandleBrowseException(parent, exc);
			}

			if (elements != null)
			{
				DAChild child;
				foreach(Fenvovo.ClientAce.OpcDaClient.BrowseElement element in elements)
				{
					child = null;
					if (element.IsItem)
					{
						CustomTrace.GetInstance().TraceCode(
							CustomTrace.BrowseControls,
							System.Diagnostics.TraceEventType.Information,
							CustomTrace.NoEventId,
							"DAServerAPI::BrowseItems",
							"Element {0} is an item.", element.Name);

						// An item with an empty path and name cannot be read, so it gets a hint
						// icon, no API and no expand option.
						if (element.ItemPath.Length == 0 && element.ItemName.Length == 0)
						{
							child = new DAChild(
								parent,
								element.Name,
								Resources.ICON_HINT,
								false,
								false,
								null);
						}
						else
						{
							// An item that came back without the requested properties is shown as
							// a hint as well.
							if (element.ItemProperties.RequestedItemProperties.Count == 0)
							{
								child = new DAChild(
									parent,
									element.Name,
									Resources.ICON_HINT,
									false,
									false,
									null);
							}
							else
							{
								// A readable item gets this instance as its API so it can load
								// properties later. It is expandable only when properties are
								// shown in the tree.
								bool showProperties = ((IDABrowsable)parent).ShowPropertiesInTree;
								bool showPropertiesInBrackets = ((IDABrowsable)parent).ShowPropertiesInBrackets;

								child = new DAChild(
									parent,
									element.Name,
									Resources.ICON_ITEM,
									showProperties,
									showProperties,
									this);
								child.IsItem = element.IsItem;
								child.Item.ItemPath = element.ItemPath;
								child.Item.ItemName = element.ItemName;

								// Builds the bracket text. Example: a data type of System.Int32
								// with access rights "3" gives "   [ RW, Int32 ]". An unrecognized
								// access value leaves the letters out, giving "   [ , Int32 ]".
								System.Text.StringBuilder propertiesList = new System.Text.StringBuilder();

								if (element.ItemProperties != null
									&& element.ItemProperties.RequestedItemProperties != null)
								{
									propertiesList.Append("   [ ");

									if (element.ItemProperties.RequestedItemProperties.Count > 0 
										&& element.ItemProperties.RequestedItemProperties[0].Value != null)
									{
										Type type = element.ItemProperties.RequestedItemProperties[0].Value as Type;
									
										// A non-Type value falls back to typeof(object). When the
										// value is null, DataType keeps whatever it already had.
										child.Item.DataType = type != null ? type : typeof(object);
									}

									if (element.ItemProperties.RequestedItemProperties.Count > 1
										&& element.ItemProperties.RequestedItemProperties[1].Value != null)
									{
										// Compared as text, so numeric values of any integer type
										// map the same way: 1 read, 2 write, 3 read-write.
										string accessRights = element.ItemProperties.RequestedItemProperties[1].Value.ToString();

										if (accessRights == "1")
										{
											child.Item.AccessRights = AccessRights.READONLY;
											propertiesList.Append("R");
										}
										else if (accessRights == "2")
										{
											child.Item.AccessRights = AccessRights.WRITEONLY;
											propertiesList.Append("W");
										}
										else if (accessRights == "3")
										{
											child.Item.AccessRights = AccessRights.READWRITE;
											propertiesList.Append("RW");
										}
									}
									
									propertiesList.Append(", ");

									// With DataType null, the text reads "not defined"; "System."
									// is stripped from type names to keep labels short.
									if (child.Item.DataType != null)
									{
										propertiesList.Append(child.Item.DataType.ToString().Replace("System.", string.Empty));
									}
									else
									{
										propertiesList.Append("not defined");
									}

									propertiesList.Append(" ]");
								}

								if (showPropertiesInBrackets)
								{
									child.TreeNode.Text += propertiesList.ToString();
								}
							}
						}
					}
					// An element can be both an item and a branch. A node already created for it
					// is reused and marked as having children, so one node serves both roles.
					if (element.HasChildren)
					{
						CustomTrace.GetInstance().TraceCode(
							CustomTrace.BrowseControls,
							System.Diagnostics.TraceEventType.Information,
							CustomTrace.NoEventId,
							"DAServerAPI::BrowseItems",
							"Element {0} is a branch with children.", element.Name);
						// A pure branch gets this instance as its API and keeps its path and name
						// so BrowseItems can descend into it later.
						if (child == null)
						{
							child = new DAChild(
								parent,
								element.Name,
								Resources.ICON_BRANCH,
								true,
								true,
								this);
							child.Item.ItemPath = element.ItemPath;
							child.Item.ItemName = element.ItemName;
						}
						else if (!element.IsItem
							|| element.ItemPath.Length != 0
							|| element.ItemName.Length != 0)
						{
							child.HasChildren = true;
							child.ImageIndex = Resources.ICON_BRANCH;
						}
						child.IsBranch = true;
					}
					// An element that is neither an item nor has children still gets a
					// non-expandable node with the branch icon and no API.
					if (!element.IsItem && !element.HasChildren)
					{
						CustomTrace.GetInstance().TraceCode(
							CustomTrace.BrowseControls,
							System.Diagnostics.TraceEventType.Information,
							CustomTrace.NoEventId,
							"DAServerAPI::BrowseItems",
							"Element {0} is an item.", element.Name);
						child = new DAChild(
							parent,
							element.Name,
							Resources.ICON_BRANCH,
							false,
							false,
							null);
					}

					// Passes true for elements with children, or for all elements when the parent
					// shows items in the tree; otherwise leaf items are added with false.
					if (element.HasChildren || ((IDABrowsable)parent).ShowItemsInTree)
					{
						parent.AddChild(child, true);
					}
					else
					{
						parent.AddChild(child, false);
					}

					// Each child inherits the parent's display flags, so settings chosen on the
					// server node propagate down every level.
					if (child != null)
					{
                        child.ShowItemsInTree = ((IDABrowsable)parent).ShowItemsInTree;
						child.ShowPropertiesInTree = ((IDABrowsable)parent).ShowPropertiesInTree;
						child.ShowPropertiesInBrackets = ((IDABrowsable)parent).ShowPropertiesInBrackets;
					}

				}

				DAChild parentAsDAChild = parent as DAChild;

				// A successful browse resets a branch node's error icon, including its
				// selected-state icon.
				if (parentAsDAChild != null && parentAsDAChild.IsBranch)
				{
					parentAsDAChild.TreeNode.ImageIndex = Resources.ICON_BRANCH;
					parentAsDAChild.TreeNode.SelectedImageIndex = Resources.ICON_BRANCH;
				}

				// Set only when a result was obtained; on failure HandleError sets it instead.
				parent.ChildrenBrowsed = true;
			}

			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				System.Diagnostics.TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"DAServerAPI::BrowseItems");
		}

		/// <summary>
		/// Loads every property of one item into a Hashtable keyed by description and stores it on
		/// the node. On failure the node gets an error child and an empty table.
		/// </summary>
		public void GetAllProperties(DAChild parent)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls, 
				System.Diagnostics.TraceEventType.Verbose, 
				CustomTrace.NoEventId, 
				"DAServerAPI::GetAllProperties");
			Hashtable properties = new Hashtable();

			Fenvovo.ClientAce.OpcDaClient.ItemIdentifier[] itemIDs = 
				new Fenvovo.ClientAce.OpcDaClient.ItemIdentifier[1];

			// The identifier takes the item name and path, then ItemPath is assigned again
			// explicitly.
			itemIDs[0] = new Fenvovo.ClientAce.OpcDaClient.ItemIdentifier(
				parent.Item.ItemName,
				parent.Item.ItemPath);

			itemIDs[0].ItemPath = parent.Item.ItemPath;

			Fenvovo.ClientAce.OpcDaClient.ItemProperties[] itemProperties=null;
			// An empty property ID array is passed here, unlike the two fixed IDs used while
			// browsing.
			int[] propertyIDs = new int[0];
			try 
			{
				// fetch properties.
                DaServerMgt.GetProperties(ref itemIDs, ref propertyIDs, true, true, out itemProperties);
			}
			catch (Exception exc)
			{
				CustomTrace.GetInstance().TraceCode(
                    CustomTrace.BrowseControls,
                    System.Diagnostics.TraceEventType.Error,
                    CustomTrace.NoEventId,
                    "DAServerAPI::GetAllProperties",
                    "{0} ex.Message : {1} , ex.StackTrace : {2} , InnerException {3} InnerException.Message : {4} , InnerException.StackTrace : {5}",
                    exc.GetType().Name,
                    exc.Message,
                    exc.StackTrace,
                    exc.InnerException == null ? "" : exc.InnerException.GetType().Name,
                    exc.InnerException == null ? "" : exc.InnerException.Message,
                    exc.InnerException == null ? "" : exc.InnerException.StackTrace);
				HandleException(parent, exc);
			}
			if (itemProperties != null && itemProperties.Length > 0)
			{
				Fenvovo.ClientAce.OpcDaClient.ItemProperties pp = itemProperties[0];
				
				#region Add properties
				// Shared by all duplicates. Example: two "Item Value" entries then two "Scan Rate"
				// entries produce keys "Item Value", "Item Value_1", "Scan Rate", "Scan Rate_2".
				int sameKeyOccurrence = 1;
				foreach(Fenvovo.ClientAce.OpcDaClient.ItemProperty property in pp.RequestedItemProperties)
				{
					object val = property.Value;
					if(val != null)
					{
						// Arrays are flattened to text. Example: an int array {1, 2, 3} becomes "{
						// 1 | 2 | 3 }", and an empty array becomes "{  }".
						if(property.Value.GetType().BaseType == typeof(System.Array))
						{
							// convert value to string
							System.Text.StringBuilder strBuilder = new System.Text.StringBuilder(); 
							strBuilder.Append("{ ");
							// The enumerator walks every element of any rank; a null one shows empty.
							int j = 0;
							foreach(object element in (System.Array)val)
							{
								strBuilder.Append(Convert.ToString(element));
								if(++j<((System.Array)val).Length)
									strBuilder.Append(" | ");
							}
							strBuilder.Append(" }");
							val = strBuilder.ToString();
						}
						else if(property.PropertyID == 5)	// accessRights
						{
							string accessRights = val.ToString();
							if(accessRights == "1")	
								val = "readable";
							else if(accessRights == "2")	
								val = "writeable";
							else if(accessRights == "3")	
								val = "readWriteable";
							else					
								val = string.Empty;
						}
					}
					string desc = property.Description;
					// For a failed property, the value is replaced by the result name. A missing
					// description is filled from IDs 2, 3 and 4, or otherwise "Property ID: " plus
					// the number.
					if(!property.ResultID.Succeeded)
					{
						if(desc.Length == 0)
						{
							if(property.PropertyID==2)
								desc  = "Item Value";
							else if(property.PropertyID==3)
								desc  = "Item Quality";
							else if(property.PropertyID==4)
								desc  = "Item Timestamp";
							else
								desc = "Property ID: " + property.PropertyID;									
						}
						val = property.ResultID.Name;
					}
					if(properties.ContainsKey(desc))
					{	
						// cannot add same key twice, so add different key with same property description
						desc = desc + "_" + (sameKeyOccurrence++);
					}
					properties.Add(desc, val);
				}
				#endregion
			}
			// add properties to the tree browser.
			parent.Properties = properties;
			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				System.Diagnostics.TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"DAServerAPI::GetAllProperties");
		}

		/// <summary>
		/// Adds each stored property as a plain TreeNode with its value as a sub-node; a null value
		/// gives a key node with no sub-node. Properties must already be loaded, for example by
		/// GetAllProperties, and the order follows Hashtable enumeration, not insertion order.
		/// </summary>
		static void ShowPropertiesInTree(DAChild parent)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls, 
				System.Diagnostics.TraceEventType.Verbose, 
				CustomTrace.NoEventId, 
				"DAServerAPI::ShowPropertiesInTree", 
				"Parent: {0}", 
				parent.Name);
			System.Collections.ICollection keys = parent.Properties.Keys;
			foreach(string key in keys)
			{
				TreeNode node = new TreeNode(key,
					Resources.ICON_PROPERTY,
					Resources.ICON_PROPERTY);
				if(parent.Properties[key]!=null)
				{
					TreeNode valuenode = new TreeNode(parent.Properties[key].ToString(),
						Resources.ICON_PROPERTY,
						Resources.ICON_PROPERTY);
					node.Nodes.Add(valuenode);
				}
				parent.TreeNode.Nodes.Add(node);
			}
			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				System.Diagnostics.TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"DAServerAPI::ShowPropertiesInTree");
		}

		/// <summary>
		/// Adds one property-icon leaf per status element returned. A null result becomes one fixed
		/// error leaf. It does not clear children itself; GetChildren has done that before.
		/// </summary>
		public void BrowseStatus(TreeNodeBase parent)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls, 
				System.Diagnostics.TraceEventType.Verbose, 
				CustomTrace.NoEventId, 
				"DAServerAPI::BrowseStatus", 
				"Parent: {0}", 
				parent.Name);
			try 
			{
                string continuationPoint = "";
                bool hasMoreElements;
                BrowseElement[] elements;
                // Browses a fixed name and path rather than the item address space, with no
                // property IDs requested.
                DaServerMgt.Browse("{C61808A5-ABCF-4fce-9A76-5E5F512F45C2}", "ValidateServer.Status", ref continuationPoint, 0, Fenvovo.ClientAce.OpcDaClient.BrowseFilter.ALL, null, false, false, out elements, out hasMoreElements);
                if (elements != null)
				{
					foreach(BrowseElement element in elements)
					{	
						GenericNode child = new GenericNode(
							parent,
							element.Name,
							Resources.ICON_PROPERTY,
							false,
							false,
							null);

						parent.AddChild(child, true);
					}
				}
				else
				{
					GenericNode child = new GenericNode(
						parent,
						"Error fetching status data.",
						Resources.ICON_PROPERTY,
						false,
						false,
						null);

					parent.AddChild(child, true);
				}
			}
			catch (Exception exc) 
			{
				CustomTrace.GetInstance().TraceCode(
                    CustomTrace.BrowseControls,
                    System.Diagnostics.TraceEventType.Error,
                    CustomTrace.NoEventId,
                    "DAServerAPI::BrowseStatus",
                    "{0} ex.Message : {1} , ex.StackTrace : {2} , InnerException {3} InnerException.Message : {4} , InnerException.StackTrace : {5}",
                    exc.GetType().Name,
                    exc.Message,
                    exc.StackTrace,
                    exc.InnerException == null ? "" : exc.InnerException.GetType().Name,
                    exc.InnerException == null ? "" : exc.InnerException.Message,
                    exc.InnerException == null ? "" : exc.InnerException.StackTrace);
				HandleException(parent, exc);
			}
			finally
			{
				// Runs on both success and failure, so either the status leaves or the error child
				// are visible.
				parent.TreeNode.Expand();
			}
			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				System.Diagnostics.TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"DAServerAPI::BrowseStatus");
		}

		public void BrowseCapabilities(TreeNodeBase parent)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls, 
				System.Diagnostics.TraceEventType.Verbose, 
				CustomTrace.NoEventId, 
				"DAServerAPI::BrowseCapabilities", 
				"Parent: {0}", 
				parent.Name);
			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				System.Diagnostics.TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"DAServerAPI::BrowseCapabilities");
		}
		
		/// <summary>
		/// Marks the node with the error icon in both normal and selected state, then adds the
		/// error child. A later successful BrowseItems resets the icon.
		/// </summary>
		static void HandleBrowseException(TreeNodeBase parent, Exception exc)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls, 
				System.Diagnostics.TraceEventType.Verbose, 
				CustomTrace.NoEventId, 
				"DAServerAPI::HandleBrowseException", 
				"Parent: {0}, Exception: {1}", 
				parent == null ? "" : parent.Name,
				exc.Message);
			parent.TreeNode.ImageIndex = Resources.ICON_BRANCHERROR;
			parent.TreeNode.SelectedImageIndex = Resources.ICON_BRANCHERROR;
			
			HandleException(parent, exc);
			
			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				System.Diagnostics.TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"DAServerAPI::HandleBrowseException");
		}

		/// <summary>
		/// Builds a one-line message. For OPC exceptions it uses the result description, else the
		/// result name, else "HRESULT: " with the code. For other exceptions it uses the message
		/// with CRLFs turned into spaces.
		/// </summary>
		static void HandleException(TreeNodeBase parent, Exception exc)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls, 
				System.Diagnostics.TraceEventType.Verbose, 
				CustomTrace.NoEventId, 
				"DAServerAPI::HandleException", 
				"Parent: {0}, Exception: {1}", 
				parent == null ? "" : parent.Name, 
				exc.Message);
			OPCException opcException = exc as OPCException;
			if (opcException != null)
			{
				string errorMsg;
				if (!string.IsNullOrEmpty(opcException.ResultID.Description))
				{
					errorMsg = opcException.ResultID.Description;
				}
				else if (!string.IsNullOrEmpty(opcException.ResultID.Name))
				{
					errorMsg = opcException.ResultID.Name;
				}
				else
				{
					errorMsg = string.Format("HRESULT: {0}", opcException.ResultID.Code);
				}
				HandleError(parent, errorMsg);
			}
			else
			{
				HandleError(parent, exc.Message.Replace("\r\n", " "));
			}
			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				System.Diagnostics.TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"DAServerAPI::HandleException");
		}
		
		/// <summary>
		/// Leaves exactly one error child under the node and marks it browsed, the same way a
		/// successful BrowseItems does.
		/// </summary>
		static void HandleError(TreeNodeBase parent, string error)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls, 
				System.Diagnostics.TraceEventType.Verbose, 
				CustomTrace.NoEventId, 
				"DAServerAPI::HandleError", 
				"Parent: {0}, Error: {1}", 
				parent == null ? "" : parent.Name, 
				error);
			// Clears first, so any partially built children from before the failure are removed.
			parent.ClearChildren(false);
			GenericNode child = new GenericNode(
				parent,
				error,
				Resources.ICON_ERROR,	
				false,
				false,
				null);

			parent.AddChild(child, true);
			parent.ChildrenBrowsed = true;
			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				System.Diagnostics.TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"DAServerAPI::HandleError");
		}
	}

	/// <summary>
	/// Index constants used as ImageIndex and SelectedImageIndex on tree nodes, so each value has
	/// to match the position of its image in the tree's image list.
	/// </summary>
	class Resources
	{
		public const int ICON_NETWORKROOT	=0;
		public const int ICON_NETWHOLE		=1;
		public const int ICON_NET			=2;
		public const int ICON_DOMAIN		=3;
		public const int ICON_NODE			=4;
		public const int ICON_NODEERROR		=5;
		public const int ICON_NEW_NODE		=6;
		public const int ICON_TIME			=7;
		public const int ICON_RECENTLY		=8;
		public const int ICON_HINT			=9;
		public const int ICON_ERROR			=10;
		public const int ICON_BRANCH		=11;
		public const int ICON_BRANCHERROR	=12;
		public const int ICON_ITEM			=13;
		public const int ICON_PROPERTY		=14;
		public const int ICON_NEW_SERVER	=15;
		public const int ICON_DASERVER		=16;
		public const int ICON_DASERVERERROR	=17;
		public const int ICON_DASERVERDISCONNECTED	=18;
		public const int ICON_AESERVER		=19;
		public const int ICON_AESERVERERROR	=20;
		public const int ICON_AESERVERDISCONNECTED	=21;
		public const int ICON_DXSERVER		=22;
		public const int ICON_DXSERVERERROR	=23;
		public const int ICON_DXSERVERDISCONNECTED	=24;
		public const int ICON_XMLSERVER		=25;
		public const int ICON_XMLSERVERERROR	=26;
		public const int ICON_NEW_XMLSERVER	=27;
		public const int ICON_HDASERVER	=28;
		public const int ICON_HDASERVERERROR	=29;
		public const int ICON_HDASERVERDISCONNECTED	=30;
		public const int ICON_CUSTOMMACHINE =31;
		
		/// <summary>
		/// The UA server indices continue the sequence after 31.
		/// </summary>
		public const int ICON_UASERVER=32;
		public const int ICON_UASERVERERROR=33;
		public const int ICON_UASERVERDISCONNECTED=34;

		public Resources()
		{
		}

	}
}
