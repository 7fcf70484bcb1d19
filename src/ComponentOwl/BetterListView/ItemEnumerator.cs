using System.Collections;
using System.Collections.Generic;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Goes through items in tree pre-order (an item, then its child items, then its next sibling), starting at a
	/// given item; with a root item it stays within the root's descendants.
	/// </summary>
	internal sealed class ItemEnumerator : IEnumerator<BetterListViewItem>
	{
		private readonly BetterListViewItem first;
		private readonly BetterListViewItem root;
		private BetterListViewItem current;
		private bool started;

		/// <param name="first">The first item, or null for no items; the enumeration goes on to the end of the tree.</param>
		public ItemEnumerator(BetterListViewItem first)
			: this(first, null)
		{
		}

		/// <param name="first">The first item, or null for no items.</param>
		/// <param name="root">An ancestor of first whose subtree bounds the enumeration, or null for the whole tree.</param>
		public ItemEnumerator(BetterListViewItem first, BetterListViewItem root)
		{
			this.first = first;
			this.root = root;
		}

		public BetterListViewItem Current
		{
			get { return this.current; }
		}

		object IEnumerator.Current
		{
			get { return this.current; }
		}

		public bool MoveNext()
		{
			if (!this.started)
			{
				this.started = true;
				this.current = this.first;
			}
			else if (this.current != null)
			{
				this.current = GetNext(this.current);
			}

			return this.current != null;
		}

		public void Reset()
		{
			this.started = false;
			this.current = null;
		}

		public void Dispose()
		{
		}

		private BetterListViewItem GetNext(BetterListViewItem item)
		{
			if (item.ChildItems.Count != 0)
				return item.ChildItems[0];

			// Climb until an item with a next sibling; never past the root.
			for (BetterListViewItem current = item; current != null && !ReferenceEquals(current, this.root); current = current.ParentItem)
			{
				BetterListViewItemCollection siblings = current.OwnerCollection as BetterListViewItemCollection;

				if (siblings != null && current.Index + 1 < siblings.Count)
					return siblings[current.Index + 1];
			}

			return null;
		}
	}
}
