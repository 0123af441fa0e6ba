/*
 * Keeps a list of webservice URLs in an XML document, under ServerBrowser/Webservices, and shows
 * each URL as a server node beneath one parent tree node. GetChildren builds those nodes from the
 * document and adds a placeholder node for entering a new URL. AddWebservice and RemoveWebservice
 * change the document and the tree together, and write the file only when saving was requested.
 * Each server node's ServerRemoved event leads back into RemoveWebservice. The shared m_Parent is
 * set by GetChildren or SetParent, and must be set before AddWebservice or RemoveWebservice is
 * called, since both use it without a null check.
 */
using System.Xml;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Fenvovo.ClientAce.BrowseControls
{
	internal class WebservicesAPI : IBrowseAPI
	{

		#region Constructor
		public WebservicesAPI(
			XmlDocument document,
			string fileName,
			bool saveChanges)
		{
			// The document is used here before anything else, so a null document throws at this
			// point. For an XmlDocument, Name is always "#document", not the file name.
			CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "WebservicesAPI::WebservicesAPI", "xmlDocument: {0}, fileName: {1}, saveChanges: {2}",
				document.Name,
                fileName,
				saveChanges.ToString());
			m_Document = document;
            m_FileName = fileName;
            m_SaveChanges = saveChanges;
			CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "WebservicesAPI::WebservicesAPI");
		}
		#endregion

		#region Public Methods

		public void GetChildren(TreeNodeBase parent)
		{
            CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "WebservicesAPI::GetChildren", "Parent: {0}", parent.Name);
			parent.ClearChildren(false);
			// Remembering the parent here lets later Add and Remove calls work on the same tree
			// level.
			m_Parent = parent;

			// find new configuration elements.
            XmlNodeList nodelist = m_Document.SelectNodes(WebserviceAbsolut);
            if (nodelist != null)
            {
                foreach (System.Xml.XmlElement element in nodelist)
                {
                    string url = element.GetAttribute(UrlAttribute);
                    XMLDAServer xmlNode = new XMLDAServer(
                        parent,
                        new OpcUrl(url),
                        Resources.ICON_XMLSERVER,
                        false,
                        true,
                        false,
                        true,
                        true,
                        new DAServerAPI(url));
                    parent.AddChild(xmlNode, true);
                    // Removing a server node this way also deletes its URL from the configuration,
                    // through xmlNode_ServerRemoved.
                    xmlNode.ServerRemoved += new Server.RemovedServer(xmlNode_ServerRemoved);
                    // Server nodes carry their server object as Tag, while the placeholder carries
                    // its text, so handlers can tell the two apart by the Tag's type.
                    xmlNode.TreeNode.Tag = xmlNode;
                }
            }

			// add element to add new webservices.
			TreeNode treeNode = new TreeNode(AddWebserviceText, Resources.ICON_NEW_XMLSERVER, Resources.ICON_NEW_XMLSERVER);
			treeNode.Tag = AddWebserviceText;
			parent.TreeNode.Nodes.Add(treeNode);

			parent.ChildrenBrowsed = true;
			CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "WebservicesAPI::GetChildren");
		}

		public void SetParent(TreeNodeBase parent)
		{
			CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "WebservicesAPI::SetParent", "Parent: {0}", parent.Name);
			m_Parent = parent;
			CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "WebservicesAPI::SetParent");
		}

		public bool AddWebservice(string url)
		{
			CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "WebservicesAPI::AddWebservice", "url: {0}", url);

			// find or create webservices element..
            System.Xml.XmlNode webservicesElement = m_Document.SelectSingleNode(WebservicesNodeAbsolut);

            if (webservicesElement == null)
            {
                // The new element is appended to the document's root element when one exists.
                webservicesElement = m_Document.CreateElement(WebservicesNodeRelativ);
                if(m_Document.DocumentElement != null)
                    m_Document.DocumentElement.AppendChild(webservicesElement);
            }

			// check for duplicates.
			bool newWebservice = true;

			foreach (System.Xml.XmlElement element in webservicesElement.ChildNodes)
			{
				if (url == element.GetAttribute(UrlAttribute))
				{
                    newWebservice = false;
				}
			}

			// update configuration.
			if (newWebservice)
			{

				System.Xml.XmlElement element = m_Document.CreateElement(WebserviceRelativ);

				webservicesElement.AppendChild(element);

                element.SetAttribute(UrlAttribute, url);

                XMLDAServer xmlNode = new XMLDAServer(
                    m_Parent,
                    new OpcUrl(url),
                    Resources.ICON_XMLSERVER,
                    false,
                    true,
                    false,
                    true,
                    true,
                    new DAServerAPI(url));

                m_Parent.AddChild(xmlNode, m_Parent.Children.Count);
                xmlNode.ServerRemoved += new Server.RemovedServer(xmlNode_ServerRemoved);
                xmlNode.TreeNode.Tag = xmlNode;

                // Without the flag, changes exist only in the in-memory document.
                if (m_SaveChanges)
                    m_Document.Save(m_FileName);
			}
			CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "WebservicesAPI::AddWebservice");
			// A duplicate returns false and leaves the document, the tree and the file unchanged.
			return newWebservice;
		}

		public void RemoveWebservice(string url)
		{
			CustomTrace.GetInstance().TraceCodeEntry(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "WebservicesAPI::RemoveWebservice", "url: {0}", url);
			// find webservices element.
			System.Xml.XmlNode webservicesElement = m_Document.SelectSingleNode(WebservicesNodeAbsolut);

			if (webservicesElement != null)
			{
				// delete configuration element.
				foreach (System.Xml.XmlElement element in webservicesElement)
				{
					// Only the first matching entry is removed. The break ends the loop at once,
					// so enumeration does not go on over a collection that has just changed.
					if (url == element.GetAttribute(UrlAttribute))
					{
						element.ParentNode.RemoveChild(element);
						break;
					}
				}

				// delete items in browse tree.
				foreach (TreeNodeBase child in m_Parent.Children)
				{
					// The tree child is matched by its Name against the URL string, not by its Url
					// property.
					if (url == child.Name)
					{
						m_Parent.Children.Remove(child);
						child.TreeNode.Remove();
						break;
					}
				}

				// The file is saved whenever the Webservices element exists, even if no URL
				// matched.
				if (m_SaveChanges)
				{
					m_Document.Save(m_FileName);
				}
			}
			CustomTrace.GetInstance().TraceCodeExit(CustomTrace.BrowseControls, TraceEventType.Verbose, CustomTrace.NoEventId, "WebservicesAPI::RemoveWebservice");
		}
		#endregion
		#region Private Methods

		private void xmlNode_ServerRemoved(object sender, System.EventArgs args)
		{
			((Server)sender).ServerRemoved -= new Server.RemovedServer(xmlNode_ServerRemoved);
			RemoveWebservice(((XMLDAServer)sender).Url.Url);
		}
		#endregion

		#region Public Properties
		public string[] Webservices
		{
			get
			{
				System.Xml.XmlNodeList nodelist = m_Document.SelectNodes(WebserviceAbsolut);
                if (nodelist != null)
                {
                    string[] urls = new string[nodelist.Count];
                    for (int ii = 0; ii < nodelist.Count; ii++)
                    {
                        // Elements with no Url attribute give an empty string, because
                        // GetAttribute returns an empty string for a missing attribute.
                        urls[ii] = ((System.Xml.XmlElement)nodelist[ii]).GetAttribute(UrlAttribute);
                    }

                    return urls;
                }

                return null;
			}
			// When no Webservices element exists, nothing is cleared, including the tree.
			// AddWebservice then creates the element. A null value throws in the foreach.
			set
			{
				System.Xml.XmlNode node = m_Document.SelectSingleNode(WebservicesNodeAbsolut);
				if (node != null)
				{
					// Clearing the parent's children also removes the add-webservice placeholder,
					// so it is added again; the new servers go before it.
					node.RemoveAll();
					if (m_Parent != null)
					{
						// The child list and the visible tree nodes are kept in parallel, so both
						// are cleared.
						m_Parent.Children.RemoveRange(0, m_Parent.Children.Count);
						m_Parent.TreeNode.Nodes.Clear();
						TreeNode treeNode = new TreeNode(AddWebserviceText, Resources.ICON_NEW_XMLSERVER, Resources.ICON_NEW_XMLSERVER);
						treeNode.Tag = AddWebserviceText;
						m_Parent.TreeNode.Nodes.Add(treeNode);
					}
				}
				// Duplicates in the value are dropped by AddWebservice. With saving on, the file
				// is written once for each URL that is added.
				foreach (string url in value)
				{
					AddWebservice(url);
				}
			}
		}
		#endregion

		#region Public Constants
		/// <summary>
		/// The absolute paths are evaluated from the document node, so they match only when the
		/// root element is ServerBrowser. The relative names are used when new elements are
		/// created.
		/// </summary>
		public const string WebservicesNodeAbsolut = "ServerBrowser/Webservices";
		public const string WebservicesNodeRelativ = "Webservices";
		public const string WebserviceAbsolut = "ServerBrowser/Webservices/Webservice";
		public const string WebserviceRelativ = "Webservice";
		public const string UrlAttribute = "Url";
		public const string AddWebserviceText = "<Select to add webservice (press F2 to edit)>";
		#endregion
		#region Private Members

		private readonly System.Xml.XmlDocument m_Document;

        private readonly string m_FileName;

        private TreeNodeBase m_Parent;

		private readonly bool m_SaveChanges = true;
		#endregion
	}
}
