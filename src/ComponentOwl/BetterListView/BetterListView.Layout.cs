using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;

namespace ComponentOwl.BetterListView
{
	public partial class BetterListView
	{
		// Layouts made by InitializeLayouts; the item layouts per view are in layoutItemsByView.
		private BetterListViewLayoutColumns layoutColumns;
		private BetterListViewLayoutGroupsHorizontal layoutGroupsHorizontal;
		private BetterListViewLayoutGroupsVertical layoutGroupsVertical;

		/// <summary>
		/// Area of the client rectangle that shows groups and items: the inner client area without the column headers
		/// and the visible scroll bars.
		/// </summary>
		internal Rectangle BoundsContent
		{
			get { return GetContentBounds(HScrollBarVisible, VScrollBarVisible); }
		}

		/// <summary>
		/// Builds the lists of laid out elements: the shown column headers, the groups in display order, the items they
		/// show (with expanded child items in Details view) and the selectable ones among them; sets the layout and
		/// selection indices of the elements and the item ranges of the groups.
		/// </summary>
		private void RebuildLayout()
		{
			// Indices of elements that are no longer laid out must not point into the new lists.
			List<BetterListViewItem> itemsLaidOut = new List<BetterListViewItem>();

			foreach (BetterListViewItem item in this)
			{
				if (((IBetterListViewLayoutElementDisplayable)item).LayoutIndex != -1)
				{
					itemsLaidOut.Add(item);
				}

				((IBetterListViewLayoutElementDisplayable)item).LayoutIndex = -1;
				((IBetterListViewLayoutElementSelectable)item).SelectionIndex = -1;
			}

			#region Columns

			List<BetterListViewColumnHeader> columnList = new List<BetterListViewColumnHeader>();

			foreach (BetterListViewColumnHeader columnHeader in Columns)
			{
				((IBetterListViewLayoutElementDisplayable)columnHeader).LayoutIndex = -1;
			}

			if (ColumnsVisible)
			{
				foreach (BetterListViewColumnHeader columnHeader in Columns)
				{
					// Hidden columns are not shown headers: visible indices (ReorderColumns) count without them.
					if (!columnHeader.Visible)
					{
						continue;
					}

					((IBetterListViewLayoutElementDisplayable)columnHeader).LayoutIndex = columnList.Count;
					columnList.Add(columnHeader);
				}
			}

			columnHeaders = columnList.AsReadOnly();

			#endregion

			#region Groups

			bool showGroups = ShowGroups && Groups.Count != 0;
			bool hierarchy = View == BetterListViewView.Details;
			BetterListViewLayoutGroups layoutGroups = LayoutGroupsCurrent;
			bool expandable = layoutGroups == null || layoutGroups.AllowsExpandableGroups;
			List<BetterListViewGroup> groupList = new List<BetterListViewGroup>();

			defaultGroup.ResetItems();
			((IBetterListViewLayoutElementDisplayable)defaultGroup).LayoutIndex = -1;

			foreach (BetterListViewGroup group in Groups)
			{
				group.ResetItems();
				((IBetterListViewLayoutElementDisplayable)group).LayoutIndex = -1;
				((IBetterListViewLayoutElementSelectable)group).SelectionIndex = -1;
			}

			if (showGroups)
			{
				// Items without a group of this control go to the default group, which comes first.
				if (defaultGroup.GetFilteredItems(this).Count != 0)
				{
					groupList.Add(defaultGroup);
				}

				foreach (BetterListViewGroup group in Groups)
				{
					if (ShowEmptyGroups || group.GetFilteredItems(this).Count != 0)
					{
						groupList.Add(group);
					}
				}
			}
			else
			{
				groupList.Add(defaultGroup);
			}

			#endregion

			#region Items

			List<BetterListViewItem> itemList = new List<BetterListViewItem>();
			List<BetterListViewItem> selectableList = new List<BetterListViewItem>();
			bool childItemsFound = false;

			for (int indexGroup = 0; indexGroup < groupList.Count; indexGroup++)
			{
				BetterListViewGroup group = groupList[indexGroup];
				((IBetterListViewLayoutElementDisplayable)group).LayoutIndex = indexGroup;
				((IBetterListViewLayoutElementSelectable)group).SelectionIndex = indexGroup;
				group.ItemsExtent = LayoutExtent.Empty;

				int displayFirst = itemList.Count;
				int selectionFirst = selectableList.Count;

				// Without shown groups every item is in the default group, whatever its own group.
				IEnumerable<BetterListViewItem> groupItems = showGroups ? (IEnumerable<BetterListViewItem>)group.GetFilteredItems(this) : Items;

				foreach (BetterListViewItem item in groupItems)
				{
					childItemsFound |= item.ChildItems.Count != 0;

					// Items of a collapsed group are not shown.
					if (showGroups && expandable && !group.IsExpanded)
					{
						continue;
					}

					AddLayoutItem(item, hierarchy, itemList, selectableList);
				}

				bool hasItems = itemList.Count != displayFirst;
				bool hasSelectable = selectableList.Count != selectionFirst;

				group.DisplayIndexFirst = hasItems ? displayFirst : -1;
				group.DisplayIndexLast = hasItems ? itemList.Count - 1 : -1;
				group.SelectionIndexFirst = hasSelectable ? selectionFirst : -1;
				group.SelectionIndexLast = hasSelectable ? selectableList.Count - 1 : -1;
			}

			groups = groupList.AsReadOnly();
			visibleItems = itemList.AsReadOnly();
			selectableItems = selectableList.AsReadOnly();

			// Expand buttons take space only in Details view and only when some item has child items.
			bool expandButtons = hierarchy && childItemsFound;

			// Items are measured with or without the expand button space: when it comes or goes (such as when an
			// item gets its first child item), every item is measured again.
			if (expandButtons != expandButtonsEnabled)
			{
				foreach (BetterListViewItem item in this)
				{
					((IBetterListViewStateElement)item).SetState(BetterListViewElementState.ClearDirty);
				}
			}

			expandButtonsEnabled = expandButtons;

			#endregion

			// Items that left the layout (collapsed parent or group) lose their bounds until they are shown again.
			foreach (BetterListViewItem item in itemsLaidOut)
			{
				if (((IBetterListViewLayoutElementDisplayable)item).LayoutIndex == -1)
				{
					((IBetterListViewStateElement)item).SetState(BetterListViewElementState.ClearDirty);
				}
			}

			cachedColumnHeaders = null;
			cachedGroups = null;
			cachedItems = null;
		}

		/// <summary>Adds an item and, in a hierarchy, the shown child items of an expanded item.</summary>
		private static void AddLayoutItem(BetterListViewItem item, bool hierarchy, List<BetterListViewItem> itemList, List<BetterListViewItem> selectableList)
		{
			((IBetterListViewLayoutElementDisplayable)item).LayoutIndex = itemList.Count;
			itemList.Add(item);

			if (item.IsSelectable)
			{
				((IBetterListViewLayoutElementSelectable)item).SelectionIndex = selectableList.Count;
				selectableList.Add(item);
			}

			if (hierarchy && item.IsExpanded)
			{
				foreach (BetterListViewItem childItem in item.ChildItems)
				{
					AddLayoutItem(childItem, hierarchy, itemList, selectableList);
				}
			}
		}
	}
}
