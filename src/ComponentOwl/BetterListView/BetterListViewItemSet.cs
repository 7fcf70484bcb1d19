using System.Collections.Generic;
using ComponentOwl.BetterListView.Collections;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Set of items, used to build and compare selections.
	/// </summary>
	public class BetterListViewItemSet : Set<BetterListViewItem>
	{
		public BetterListViewItemSet()
		{
		}

		public BetterListViewItemSet(IEnumerable<BetterListViewItem> items)
			: base(items)
		{
		}

		public void AddRange(IEnumerable<BetterListViewItem> items)
		{
			UnionWith(items);
		}

		public void RemoveRange(IEnumerable<BetterListViewItem> items)
		{
			ExceptWith(items);
		}
	}

	/// <summary>
	/// Set of items that cannot be changed once made.
	/// </summary>
	public class BetterListViewReadOnlyItemSet : ReadOnlySet<BetterListViewItem>
	{
		public BetterListViewReadOnlyItemSet()
		{
		}

		public BetterListViewReadOnlyItemSet(IEnumerable<BetterListViewItem> items)
			: base(items)
		{
		}
	}
}
