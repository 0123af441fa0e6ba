/*
 * A tree node for an OPC DA browse entry that keeps its name in step with an OpcDaItem and caches
 * the item's properties in a Hashtable. The cache is filled lazily through the DAServerAPI on the
 * first read of Properties. When items are hidden, both property display flags read back as false.
 * A rebrowse empties the cache first, so the next read fetches the properties again.
 */
using System;
using System.Collections;
using System.Diagnostics;
using Fenvovo.ClientAce.OpcCmn;

namespace Fenvovo.ClientAce.BrowseControls
{
	internal class DAChild : TreeNodeBase, IDABrowsable
	{
		private OpcDaItem				m_OpcItem				= new OpcDaItem();
		private bool					m_ShowItemsInTree		= true;
		private bool					m_IsItem				= false;
		private bool					m_IsBranch				= false;
		private bool					m_ShowPropertiesInTree	= false;
		private bool					m_ShowPropertiesInBrackets = false;
		private Hashtable				m_Properties			= new Hashtable();




		/// <summary>
		/// Hides the base Name so that setting it also renames Item; a write made through a
		/// TreeNodeBase reference runs only the base setter and leaves Item's name unchanged.
		/// </summary>
		public new string Name
		{
			get
			{
				return base.Name;
			}

			set
			{
				base.Name = value;
				Item.Name = value;
			}
		}

		public Hashtable Properties
		{
			get
			{
				// An empty table counts as not yet loaded, so a node with no properties asks the
				// API again on every read. API must be a DAServerAPI or the cast throws.
				if (m_Properties.Count == 0 && API != null)
				{
					((DAServerAPI)API).GetAllProperties(this);
				}

				return m_Properties;
			}

			set
			{
				m_Properties = value;
			}
		}

		public bool IsItem
		{
			get
			{
				return m_IsItem;
			}

			set
			{
				m_IsItem = value;
			}
		}

		public bool IsBranch
		{
			get {return m_IsBranch;}
			set {m_IsBranch = value;}
		}

		public OpcDaItem Item
		{
			get {return m_OpcItem;}
			set {m_OpcItem = value;}
		}
		
		public bool ShowPropertiesInTree
		{
			get
			{
				// Reading with items hidden clears the stored flag, so turning items back on later
				// does not restore it.
				if(!m_ShowItemsInTree)
					m_ShowPropertiesInTree = false;

				return m_ShowPropertiesInTree;
			}

			set
			{
				m_ShowPropertiesInTree = value;
			}
		}

		public bool ShowPropertiesInBrackets
		{
			get
			{
				if(!m_ShowItemsInTree)
					m_ShowPropertiesInBrackets = false;

				return m_ShowPropertiesInBrackets;
			}

			set
			{
				m_ShowPropertiesInBrackets = value;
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


		public DAChild(TreeNodeBase parent, string name, int imageIndex, bool hasChildren, bool isRebrowsable, DAServerAPI api) : base(parent, name, imageIndex, hasChildren, isRebrowsable, api)
		{
			CustomTrace.GetInstance().TraceCodeEntry(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"DAChild::DAChild",
				"treeNodeBase: {0}, name: {1}, imageIndex: {2}, hasChildren: {3}, isRebrowsable: {4}",
				new object[] { parent == null ? "" : parent.Name, name, imageIndex.ToString(), hasChildren.ToString(), isRebrowsable.ToString() });

			this.Item.Name = name;

			CustomTrace.GetInstance().TraceCodeExit(
				CustomTrace.BrowseControls,
				TraceEventType.Verbose,
				CustomTrace.NoEventId,
				"DAChild::DAChild");
		}

		public override void  menuItemHandlerRebrowse(object sender, EventArgs args)
		{
			// A fresh, empty table makes the next Properties read fetch again.
			Properties = new Hashtable();
			base.menuItemHandlerRebrowse(sender, args);
		}
	}
}
