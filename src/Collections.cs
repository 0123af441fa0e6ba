/*
 * Both lists keep their items in one generic list that the base class wraps and forwards every
 * operation to. Each subclass adds only the enumerator type its interface requires. Enumerators
 * read the live list by index, starting before the first element.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Fenvovo.ClientAce.BrowseControls
{
	/// <summary>
	/// The list behind the typed lists TreeNodeBases and MenuItems.
	/// </summary>
	internal abstract class TypedList<T>
	{
		protected readonly List<T> m_List = new List<T>();

		public int Count				{ get { return m_List.Count; } }
		public bool IsSynchronized		{ get { return false; } }
		public object SyncRoot			{ get { return this; } }
		public bool IsFixedSize			{ get { return false; } }
		public bool IsReadOnly			{ get { return false; } }

		public T this[int index]
		{
			get { return m_List[index]; }
			set { m_List[index] = value; }
		}

		public void CopyTo(T[] array, int arrayIndex)	{ m_List.CopyTo(array, arrayIndex); }
		/// <summary>
		/// Returns the index of the appended item, which is the count minus one. For example,
		/// adding to a list of 3 items returns 3.
		/// </summary>
		public int Add(T value)							{ m_List.Add(value); return m_List.Count - 1; }
		public void Clear()								{ m_List.Clear(); }
		public bool Contains(T value)					{ return m_List.Contains(value); }
		public int IndexOf(T value)						{ return m_List.IndexOf(value); }
		public void Insert(int index, T value)			{ m_List.Insert(index, value); }
		public void Remove(T value)						{ m_List.Remove(value); }
		public void RemoveAt(int index)					{ m_List.RemoveAt(index); }
		public void RemoveRange(int index, int count)	{ m_List.RemoveRange(index, count); }
		public T[] ToArray()							{ return m_List.ToArray(); }

		protected class Enumerator
		{
			private readonly List<T> m_Items;
			/// <summary>
			/// At -1 the cursor stands before the first item, so the first MoveNext moves it to
			/// index 0. Reading Current before that makes the List indexer throw
			/// ArgumentOutOfRangeException.
			/// </summary>
			private int m_Index = -1;

			public Enumerator(List<T> items)	{ m_Items = items; }
			public T Current					{ get { return m_Items[m_Index]; } }
			/// <summary>
			/// The index is increased before the comparison, so on an empty list the first call
			/// already returns false.
			/// </summary>
			public bool MoveNext()				{ return ++m_Index < m_Items.Count; }
			public void Reset()					{ m_Index = -1; }
		}
	}

	/// <summary>
	/// The children of a tree node.
	/// </summary>
	internal class TreeNodeBases : TypedList<TreeNodeBase>, ITreeNodeBaseList
	{
		/// <summary>
		/// Every call gives a new enumerator over the same live list, not over a copy.
		/// </summary>
		public ITreeNodeBaseEnumerator GetEnumerator()	{ return new NodeEnumerator(m_List); }

		public TreeNodeBases Clone()
		{
			// This is a shallow copy: the clone holds the same node objects. Adding or removing in
			// one list leaves the other as it was, but a change made to a node shows through both.
			TreeNodeBases clone = new TreeNodeBases();
			clone.m_List.AddRange(m_List);
			return clone;
		}

		private class NodeEnumerator : Enumerator, ITreeNodeBaseEnumerator
		{
			public NodeEnumerator(List<TreeNodeBase> items) : base(items) { }
		}
	}

	/// <summary>
	/// The context menu items of a tree node or of a node type.
	/// </summary>
	internal class MenuItems : TypedList<MenuItem>, IMenuItemList
	{
		public IMenuItemEnumerator GetEnumerator()	{ return new MenuItemEnumerator(m_List); }

		private class MenuItemEnumerator : Enumerator, IMenuItemEnumerator
		{
			public MenuItemEnumerator(List<MenuItem> items) : base(items) { }
		}
	}
}
