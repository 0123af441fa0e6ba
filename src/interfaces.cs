/*
 * Declares internal contracts for the browse controls: the browse interface that
 * RecentlyUsedServersAPI implements, display options for DA browsing, and typed collection, list
 * and enumerator interfaces for TreeNodeBase and MenuItem.
 */
using System.Windows.Forms;

namespace Fenvovo.ClientAce.BrowseControls
{
	internal interface IBrowseAPI
	{
		/// <summary>
		/// Fills the parent's children from the implementing source; RecentlyUsedServersAPI
		/// rebuilds them from its XML list.
		/// </summary>
		void GetChildren(TreeNodeBase parent);
	}

	internal interface IDABrowsable
	{
		bool ShowPropertiesInBrackets
		{
			get;
			set;
		}
		bool ShowPropertiesInTree
		{
			get;
			set;

		}
		bool ShowItemsInTree
		{
			get;
			set;

		}
	}

	#region interface ITreeNodeChildrenCollection
	/**
	 * @interface ITreeNodeChildrenCollection Interface
	 * @brief Interface that has to be implemented by any native collection implementation.
	 **/
	internal interface ITreeNodeBaseCollection
	{
		int Count			{ get; } 
		bool IsSynchronized { get; }
		object SyncRoot		{ get; }
		void CopyTo(TreeNodeBase[] array, int arrayIndex);
		ITreeNodeBaseEnumerator GetEnumerator();
	}
	#endregion

	#region interface ITreeNodeChildrenList	
	/// <summary>
	/// Together with the collection and enumerator interfaces, this list mirrors the members of
	/// ICollection, IList and IEnumerator from System.Collections, typed to TreeNodeBase instead of
	/// object, without inheriting them.
	/// </summary>
	internal interface ITreeNodeBaseList: ITreeNodeBaseCollection
	{
		bool IsFixedSize	{ get; }
		bool IsReadOnly		{ get; }
		TreeNodeBase this[int index] { get; set; }
		int Add(TreeNodeBase value);
		void Clear();
		bool Contains(TreeNodeBase value);
		int IndexOf(TreeNodeBase value);
		void Insert(int index,TreeNodeBase value);
		void Remove(TreeNodeBase value);
		void RemoveAt(int index);
	}
	#endregion

	#region interface ITreeNodeChildrenEnumerator
	internal interface ITreeNodeBaseEnumerator
	{
		TreeNodeBase Current { get; } 
		bool MoveNext ();
		void Reset();
	}
	#endregion

	/// <summary>
	/// The same typed pattern, for Windows Forms MenuItem objects.
	/// </summary>
	internal interface IMenuItemCollection
	{
		int Count			{ get; } 
		bool IsSynchronized { get; }
		object SyncRoot		{ get; }
		void CopyTo(MenuItem[] array, int arrayIndex);
		IMenuItemEnumerator GetEnumerator();
	}

	internal interface IMenuItemList : IMenuItemCollection
	{
		bool IsFixedSize	{ get; }
		bool IsReadOnly		{ get; }
		MenuItem this[int index] { get; set; }
		int Add(MenuItem value);
		void Clear();
		bool Contains(MenuItem value);
		int IndexOf(MenuItem value);
		void Insert(int index,MenuItem value);
		void Remove(MenuItem value);
		void RemoveAt(int index);
	}

	internal interface IMenuItemEnumerator
	{
		MenuItem Current { get; } 
		bool MoveNext ();
		void Reset();
	}
}
