using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Kind of change in an element collection.
	/// </summary>
	public enum BetterListViewElementCollectionChangeType
	{
		/// <summary>Elements were added or inserted.</summary>
		Add = 0,
		/// <summary>Elements were removed.</summary>
		Remove = 1,
		/// <summary>One element replaced another at the same index.</summary>
		Set = 2,
		/// <summary>Elements changed their order.</summary>
		Sort = 3
	}

	/// <summary>
	/// Describes a change in an element collection: the kind of change and the elements concerned, each with an index.
	/// The index is the new index for Add and Set, the old index for Remove and Sort (the new one is the element's Index).
	/// A Set change holds the replaced element first and the new element second.
	/// </summary>
	public sealed class BetterListViewElementCollectionChangeInfo
	{
		private readonly BetterListViewElementCollectionChangeType changeType;
		private readonly Collections.ReadOnlyDictionary<BetterListViewElementBase, int> elements;

		public BetterListViewElementCollectionChangeInfo(BetterListViewElementCollectionChangeType changeType, IDictionary<BetterListViewElementBase, int> elements)
		{
			this.changeType = changeType;
			this.elements = new Collections.ReadOnlyDictionary<BetterListViewElementBase, int>(elements);
		}

		public BetterListViewElementCollectionChangeType ChangeType
		{
			get { return this.changeType; }
		}

		public Collections.ReadOnlyDictionary<BetterListViewElementBase, int> Elements
		{
			get { return this.elements; }
		}
	}

	internal delegate void CollectionChangedHandler(BetterListViewElementCollectionBase collection, BetterListViewElementCollectionChangeInfo changeInfo);

	internal delegate void ElementPropertyChangedHandler(BetterListViewElementCollectionBase collection, ElementPropertyKind elementPropertyType,
		BetterListViewElementBase element, object oldValue, EventArgs eventArgs);

	/// <summary>
	/// Base of the collections of elements. A collection that owns its elements sets their owner collection and index,
	/// and reports each change to its owner control.
	/// </summary>
	[Serializable]
	public abstract class BetterListViewElementCollectionBase
	{
		private readonly bool ownsElements;
		private readonly BetterListViewElementBase ownerElement;

		[NonSerialized]
		private BetterListViewBase ownerControl;

		/// <param name="ownsElements">True if the collection owns the elements put in it (sets their owner collection and index).</param>
		protected BetterListViewElementCollectionBase(bool ownsElements, BetterListViewElementBase ownerElement)
		{
			this.ownsElements = ownsElements;
			this.ownerElement = ownerElement;
		}

		/// <summary>
		/// The control that holds this collection: set on the control's own collections, otherwise taken from the owner element.
		/// </summary>
		public BetterListViewBase OwnerControl
		{
			get
			{
				if (this.ownerControl != null)
					return this.ownerControl;

				BetterListViewElementBase ownerElement = OwnerElement;

				return ownerElement != null && ownerElement.OwnerCollection != null ? ownerElement.OwnerCollection.OwnerControl : null;
			}
			internal set
			{
				this.ownerControl = value;
			}
		}

		/// <summary>
		/// True if the collection owns its elements.
		/// </summary>
		internal bool OwnsElements
		{
			get { return this.ownsElements; }
		}

		/// <summary>
		/// The element that holds this collection (the parent item of child items, the item of sub-items), if any.
		/// </summary>
		internal BetterListViewElementBase OwnerElement
		{
			get { return this.ownerElement; }
		}

		/// <summary>
		/// Reports a change of the collection to the owner control.
		/// </summary>
		internal void NotifyCollectionChanged(BetterListViewElementCollectionChangeType changeType, IDictionary<BetterListViewElementBase, int> elements)
		{
			// A sort that moves nothing is still reported: the sort list (and the sort glyphs) changed.
			if (!this.ownsElements || (elements.Count == 0 && changeType != BetterListViewElementCollectionChangeType.Sort))
				return;

			BetterListViewBase control = OwnerControl;

			if (control != null)
				control.OnCollectionChanged(this, new BetterListViewElementCollectionChangeInfo(changeType, elements));
		}

		/// <summary>
		/// Reports a property change of an element of this collection to the owner control.
		/// </summary>
		internal void NotifyElementPropertyChanged(ElementPropertyKind elementPropertyType, BetterListViewElementBase element, object oldValue, EventArgs eventArgs)
		{
			BetterListViewBase control = OwnerControl;

			if (control != null)
				control.OnElementPropertyChanged(this, elementPropertyType, element, oldValue, eventArgs);
		}
	}

	/// <summary>
	/// List of elements of one kind.
	/// </summary>
	[Serializable]
	public abstract class BetterListViewElementCollection<TElement> : BetterListViewElementCollectionBase, IList<TElement>, ICollection
		where TElement : BetterListViewElementBase
	{
		private readonly List<TElement> list = new List<TElement>();

		protected BetterListViewElementCollection(bool ownsElements)
			: base(ownsElements, null)
		{
		}

		/// <summary>
		/// Creates the owning collection held by an element (child items, sub-items).
		/// </summary>
		protected BetterListViewElementCollection(BetterListViewElementBase ownerElement)
			: base(true, ownerElement)
		{
		}

		protected BetterListViewElementCollection(IEnumerable<TElement> elements)
			: base(false, null)
		{
			if (elements == null)
				throw new ArgumentNullException("elements");

			this.list.AddRange(elements);
		}

		[NonSerialized]
		private int internalUpdateLevel;

		/// <summary>
		/// True while the control changes the collection itself (between BeginInternalUpdate and EndInternalUpdate,
		/// as data binding does): such changes are not written back to the data source.
		/// </summary>
		internal bool IsInternalUpdate
		{
			get { return this.internalUpdateLevel != 0; }
		}

		/// <summary>
		/// Marks the following changes as made by the control itself; pairs with EndInternalUpdate.
		/// </summary>
		internal void BeginInternalUpdate()
		{
			this.internalUpdateLevel++;
		}

		internal void EndInternalUpdate()
		{
			if (this.internalUpdateLevel != 0)
				this.internalUpdateLevel--;
		}

		public int Count
		{
			get { return this.list.Count; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public TElement this[int index]
		{
			get
			{
				return this.list[index];
			}
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");

				TElement elementOld = this.list[index];

				if (ReferenceEquals(elementOld, value))
					return;

				CheckFree(value);
				CheckChange(BetterListViewElementCollectionChangeType.Set);
				OnRemoving(elementOld);
				Detach(elementOld);

				this.list[index] = value;
				Attach(value, index);
				OnInserted(value);

				var elements = new Dictionary<BetterListViewElementBase, int>();
				elements.Add(elementOld, index);
				elements.Add(value, index);

				NotifyCollectionChanged(BetterListViewElementCollectionChangeType.Set, elements);
			}
		}

		public void Add(TElement element)
		{
			Insert(this.list.Count, element);
		}

		public void AddRange(IEnumerable<TElement> elements)
		{
			InsertRange(this.list.Count, elements);
		}

		public void Insert(int index, TElement element)
		{
			InsertRange(index, new TElement[] { element });
		}

		public void InsertRange(int index, IEnumerable<TElement> elements)
		{
			if (elements == null)
				throw new ArgumentNullException("elements");

			if (index < 0 || index > this.list.Count)
				throw new ArgumentOutOfRangeException("index");

			// A copy, so a range taken from this very collection can be inserted.
			var added = new List<TElement>(elements);

			if (added.Count == 0)
				return;

			if (OwnsElements)
			{
				var seen = new HashSet<TElement>();

				foreach (TElement element in added)
				{
					if (element == null)
						throw new ArgumentNullException("elements");

					CheckFree(element);

					if (!seen.Add(element))
						throw new ArgumentException("The same element is given more than once.", "elements");
				}
			}
			else if (added.Contains(null))
			{
				throw new ArgumentNullException("elements");
			}

			CheckChange(BetterListViewElementCollectionChangeType.Add);
			this.list.InsertRange(index, added);
			UpdateIndices(index);

			var changed = new Dictionary<BetterListViewElementBase, int>();

			for (int i = 0; i < added.Count; i++)
			{
				OnInserted(added[i]);

				if (OwnsElements)
					changed.Add(added[i], index + i);
			}

			NotifyCollectionChanged(BetterListViewElementCollectionChangeType.Add, changed);
		}

		public bool Remove(TElement element)
		{
			int index = IndexOf(element);

			if (index == -1)
				return false;

			RemoveAt(index);

			return true;
		}

		public void RemoveAt(int index)
		{
			if (index < 0 || index >= this.list.Count)
				throw new ArgumentOutOfRangeException("index");

			RemoveIndices(new int[] { index });
		}

		/// <summary>
		/// Removes the given elements; elements not in the collection are skipped.
		/// </summary>
		public void RemoveRange(IEnumerable<TElement> elements)
		{
			if (elements == null)
				throw new ArgumentNullException("elements");

			var indices = new HashSet<int>();

			foreach (TElement element in elements)
			{
				int index = IndexOf(element);

				if (index != -1)
					indices.Add(index);
			}

			RemoveIndices(new List<int>(indices));
		}

		public void Clear()
		{
			var indices = new List<int>(this.list.Count);

			for (int i = 0; i < this.list.Count; i++)
				indices.Add(i);

			RemoveIndices(indices);
		}

		public bool Contains(TElement element)
		{
			return IndexOf(element) != -1;
		}

		public int IndexOf(TElement element)
		{
			if (element == null)
				return -1;

			// An owned element knows its own index.
			if (OwnsElements)
				return ReferenceEquals(element.OwnerCollection, this) ? element.Index : -1;

			return this.list.IndexOf(element);
		}

		/// <summary>
		/// Copies count elements starting at index into a new list.
		/// </summary>
		public List<TElement> GetRange(int index, int count)
		{
			return this.list.GetRange(index, count);
		}

		/// <summary>
		/// Orders the elements by the comparer; equal elements keep their order.
		/// </summary>
		public void Sort(IComparer<TElement> comparer)
		{
			if (comparer == null)
				throw new ArgumentNullException("comparer");

			if (this.list.Count < 2)
				return;

			var order = new KeyValuePair<TElement, int>[this.list.Count];

			for (int i = 0; i < this.list.Count; i++)
				order[i] = new KeyValuePair<TElement, int>(this.list[i], i);

			// Array.Sort is not stable, so ties fall back to the old position.
			Array.Sort(order, (x, y) =>
			{
				int result = comparer.Compare(x.Key, y.Key);

				return result != 0 ? result : x.Value.CompareTo(y.Value);
			});

			var moved = new Dictionary<BetterListViewElementBase, int>();

			for (int i = 0; i < order.Length; i++)
			{
				this.list[i] = order[i].Key;

				if (OwnsElements && order[i].Value != i)
					moved.Add(order[i].Key, order[i].Value);
			}

			UpdateIndices(0);
			NotifyCollectionChanged(BetterListViewElementCollectionChangeType.Sort, moved);
		}

		public void CopyTo(TElement[] array, int arrayIndex)
		{
			this.list.CopyTo(array, arrayIndex);
		}

		void ICollection.CopyTo(Array array, int index)
		{
			((ICollection)this.list).CopyTo(array, index);
		}

		bool ICollection.IsSynchronized
		{
			get { return ((ICollection)this.list).IsSynchronized; }
		}

		object ICollection.SyncRoot
		{
			get { return ((ICollection)this.list).SyncRoot; }
		}

		/// <summary>
		/// Lists the elements, one a line when multiline is set, otherwise separated by commas.
		/// </summary>
		public string ToString(bool multiline)
		{
			return Collections.Set<TElement>.Join(this, multiline);
		}

		public IEnumerator<TElement> GetEnumerator()
		{
			return this.list.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Called before an element is added or set; throws to refuse the change.
		/// </summary>
		internal virtual void CheckChange(BetterListViewElementCollectionChangeType changeType)
		{
		}

		/// <summary>
		/// Called after an element has come into the collection.
		/// </summary>
		protected virtual void OnInserted(TElement element)
		{
		}

		/// <summary>
		/// Called before an element leaves the collection.
		/// </summary>
		protected virtual void OnRemoving(TElement element)
		{
		}

		// Elements do not serialize their owner collection, so an owning collection claims its elements again.
		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			UpdateIndices(0);
		}

		/// <summary>
		/// Adds an element without calling the hooks or reporting the change (the element is not owned).
		/// </summary>
		internal void AddSilent(TElement element)
		{
			this.list.Add(element);
		}

		/// <summary>
		/// Removes an element without calling the hooks or reporting the change (the element is not owned).
		/// </summary>
		internal bool RemoveSilent(TElement element)
		{
			return this.list.Remove(element);
		}

		private void RemoveIndices(IList<int> indices)
		{
			if (indices.Count == 0)
				return;

			var sorted = new List<int>(indices);
			sorted.Sort();

			var removed = new Dictionary<BetterListViewElementBase, int>();

			foreach (int index in sorted)
			{
				TElement element = this.list[index];

				OnRemoving(element);

				if (OwnsElements)
					removed.Add(element, index);
			}

			// From the highest index down, so earlier removals do not shift later ones.
			for (int i = sorted.Count - 1; i >= 0; i--)
			{
				TElement element = this.list[sorted[i]];

				this.list.RemoveAt(sorted[i]);
				Detach(element);
			}

			UpdateIndices(sorted[0]);
			NotifyCollectionChanged(BetterListViewElementCollectionChangeType.Remove, removed);
		}

		private void CheckFree(TElement element)
		{
			if (OwnsElements && element.OwnerCollection != null)
				throw new ArgumentException("The element is already contained in a collection; remove it first.", "element");
		}

		private void Attach(TElement element, int index)
		{
			if (!OwnsElements)
				return;

			element.OwnerCollection = this;
			element.Index = index;
		}

		private void Detach(TElement element)
		{
			if (!OwnsElements || !ReferenceEquals(element.OwnerCollection, this))
				return;

			element.OwnerCollection = null;
			element.Index = -1;
		}

		private void UpdateIndices(int start)
		{
			if (!OwnsElements)
				return;

			for (int i = start; i < this.list.Count; i++)
				Attach(this.list[i], i);
		}
	}

	/// <summary>
	/// Items of the control, or child items of an item (the collection's Owner).
	/// </summary>
	[Serializable]
	public class BetterListViewItemCollection : BetterListViewElementCollection<BetterListViewItem>
	{
		/// <summary>
		/// The group whose items these are (set only on a group's item collection).
		/// </summary>
		internal BetterListViewGroup _group;

		/// <summary>
		/// Creates a collection that holds items without owning them.
		/// </summary>
		public BetterListViewItemCollection()
			: base(false)
		{
		}

		public BetterListViewItemCollection(bool ownsElements)
			: base(ownsElements)
		{
		}

		/// <summary>
		/// Creates a collection that holds the given items without owning them.
		/// </summary>
		public BetterListViewItemCollection(IEnumerable<BetterListViewItem> items)
			: base(items)
		{
		}

		/// <summary>
		/// Creates the child item collection of an item.
		/// </summary>
		internal BetterListViewItemCollection(BetterListViewItem owner)
			: base(owner)
		{
		}

		/// <summary>
		/// The parent item of these items, or null for the control's top-level items.
		/// </summary>
		public BetterListViewItem Owner
		{
			get { return (BetterListViewItem)OwnerElement; }
		}

		// The control's top-level items follow a bound data source, which takes no added or set items: they are
		// refused before the list changes, so the list stays as the source is (changes of the control's own are let through).
		internal override void CheckChange(BetterListViewElementCollectionChangeType changeType)
		{
			BetterListView listView = OwnerControl as BetterListView;

			if (listView != null && OwnsElements && Owner == null && !IsInternalUpdate)
				listView.CheckItemChangeToData(changeType);
		}
	}

	/// <summary>
	/// Items of a group. The items stay owned by their own collections; putting an item here (or taking it out) sets
	/// its Group.
	/// </summary>
	[Serializable]
	public class GroupItemCollection : BetterListViewItemCollection
	{
		/// <summary>
		/// When true, adding or removing an item here sets the item's Group.
		/// </summary>
		internal bool _initManualCallback = true;

		[NonSerialized]
		private BetterListViewItem itemInCallback;

		internal GroupItemCollection(BetterListViewGroup group)
			: base(false)
		{
			this._group = group;
		}

		/// <summary>
		/// Puts the item in the list; called by the item when its Group changes to this group.
		/// </summary>
		internal void AttachItem(BetterListViewItem item)
		{
			if (!ReferenceEquals(item, this.itemInCallback))
				AddSilent(item);
		}

		/// <summary>
		/// Takes the item out of the list; called by the item when its Group changes from this group.
		/// </summary>
		internal void DetachItem(BetterListViewItem item)
		{
			if (!ReferenceEquals(item, this.itemInCallback))
				RemoveSilent(item);
		}

		protected override void OnInserted(BetterListViewItem element)
		{
			if (!this._initManualCallback || ReferenceEquals(element.Group, this._group))
				return;

			// The item leaves its former group and, through AttachItem (skipped for this item), joins this one.
			SetGroup(element, this._group);
		}

		protected override void OnRemoving(BetterListViewItem element)
		{
			if (this._initManualCallback && ReferenceEquals(element.Group, this._group))
				SetGroup(element, null);
		}

		private void SetGroup(BetterListViewItem item, BetterListViewGroup group)
		{
			this.itemInCallback = item;

			try
			{
				item.Group = group;
			}
			finally
			{
				this.itemInCallback = null;
			}
		}
	}

	/// <summary>
	/// Sub-items of an item; the first one holds the item's own text.
	/// </summary>
	[Serializable]
	public class BetterListViewSubItemCollection : BetterListViewElementCollection<BetterListViewSubItem>
	{
		internal BetterListViewSubItemCollection(BetterListViewItem item)
			: base(item)
		{
		}

		/// <summary>
		/// The item that holds these sub-items.
		/// </summary>
		public BetterListViewItem Item
		{
			get { return (BetterListViewItem)OwnerElement; }
		}
	}

	/// <summary>
	/// Groups of the control.
	/// </summary>
	[Serializable]
	public class BetterListViewGroupCollection : BetterListViewElementCollection<BetterListViewGroup>
	{
		public BetterListViewGroupCollection(bool ownsElements)
			: base(ownsElements)
		{
		}
	}

	/// <summary>
	/// Column headers of the control.
	/// </summary>
	[Serializable]
	public class BetterListViewColumnHeaderCollection : BetterListViewElementCollection<BetterListViewColumnHeader>
	{
		private bool sortGlyphsVisible = true;

		/// <summary>
		/// Creates a collection that holds column headers without owning them.
		/// </summary>
		public BetterListViewColumnHeaderCollection()
			: base(false)
		{
		}

		public BetterListViewColumnHeaderCollection(bool ownsElements)
			: base(ownsElements)
		{
		}

		/// <summary>
		/// Whether the headers of sorted columns show a sort glyph.
		/// </summary>
		public bool SortGlyphsVisible
		{
			get
			{
				return this.sortGlyphsVisible;
			}
			set
			{
				if (this.sortGlyphsVisible == value)
					return;

				this.sortGlyphsVisible = value;

				// The glyph takes room in the header, so every column is measured again.
				foreach (BetterListViewColumnHeader column in this)
					NotifyElementPropertyChanged(ElementPropertyKind.MeasureChanged, column, null, EventArgs.Empty);
			}
		}
	}
}
