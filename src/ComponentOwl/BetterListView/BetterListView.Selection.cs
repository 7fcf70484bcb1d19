using System;
using System.Collections.Generic;
using ComponentOwl.BetterListView.Collections;

namespace ComponentOwl.BetterListView
{
	public partial class BetterListView
	{
		// Identifies this control in the item drag data, so a drop knows whether the items come from this control.
		private readonly string dragSourceID = Guid.NewGuid().ToString("N");

		/// <summary>
		/// Identifies this control as the source of dragged items (BetterListViewItemDragData.DragSourceID).
		/// </summary>
		internal string DragSourceID
		{
			get { return dragSourceID; }
		}

		/// <summary>
		/// Returns the groups whose selectable items are all among the given items: the group part of a
		/// selection snapshot. A group counts as selected when all its items are.
		/// </summary>
		internal List<BetterListViewGroup> GetSelectedGroups(IEnumerable<BetterListViewItem> items)
		{
			Set<BetterListViewItem> itemSet = items as Set<BetterListViewItem> ?? new Set<BetterListViewItem>(items);
			List<BetterListViewGroup> selectedGroups = new List<BetterListViewGroup>();

			if (itemSet.Count == 0)
			{
				return selectedGroups;
			}

			foreach (BetterListViewGroup group in groups)
			{
				bool hasItems = false;
				bool allSelected = true;

				foreach (BetterListViewItem item in group.GetItems(this))
				{
					if (!((IBetterListViewStateElement)item).IsSelectable)
					{
						continue;
					}

					hasItems = true;

					if (!itemSet.Contains(item))
					{
						allSelected = false;
						break;
					}
				}

				if (hasItems && allSelected)
				{
					selectedGroups.Add(group);
				}
			}

			return selectedGroups;
		}

		/// <summary>
		/// Returns the group the item is in: the group of its top-level item. Unless <paramref name="ownGroupOnly"/>
		/// is set, an item without a group, and any item while groups are not shown, is in the default group,
		/// where the layout places it; with it set, the item's own group, or null while groups are not shown.
		/// </summary>
		internal BetterListViewGroup GetGroup(BetterListViewItem item, bool ownGroupOnly)
		{
			BetterListViewItem topItem = item;

			while (topItem.ParentItem != null)
			{
				topItem = topItem.ParentItem;
			}

			BetterListViewGroup group = topItem.Group;

			if (ownGroupOnly)
			{
				return ShowGroups ? group : null;
			}

			return (group == null || !ShowGroups) ? defaultGroup : group;
		}
	}
}
