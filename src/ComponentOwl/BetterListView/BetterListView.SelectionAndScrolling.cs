using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;
using ComponentOwl.BetterListView.Collections;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Ultimate ListView control replacement
	/// </summary>
	public partial class BetterListView : BetterListViewBase, IEnumerable<BetterListViewItem>
	{

		#region Methods

		/// <summary>
		/// Returns represented item in specific direction or null
		/// </summary>
		public BetterListViewItem FindNearestItem(BetterListViewItem item, SearchDirectionHint searchDirection)
		{
			#region Validate arguments

			global::ArgumentGuard.NotNull(item, global::ResourceStrings.Get(31407));
			global::ArgumentGuard.NotNullProperty(item.ListView, global::ResourceStrings.Get(13174), global::ResourceStrings.Get(22657));

			#endregion

			// Check if this instance represent target
			if (object.ReferenceEquals(item.ListView, this))
			{
				// Check if item is valid
				if (!((IBetterListViewStateElement)item).IsAlive)
				{
					return (null);
				}

				// Check search direction
				bool layoutVertical = LayoutItemsCurrent.OrientationVertical;
				bool layoutHorizontal = !layoutVertical;
				BetterListViewGroup group = GetGroup(item, false);

				// Left and right in horizontal layout skip the edge checks
				bool checkEdges = !((layoutHorizontal == true) && ((searchDirection == SearchDirectionHint.Left) || (searchDirection == SearchDirectionHint.Right)));

				if (checkEdges == true)
				{
					// The edge checks treat LayoutIndex as a cell in a grid of LineLength cells per
					// line, which starts at the group's DisplayIndexFirst. Example: with LineLength
					// 4, a group starting at index 8 and an item at 10, 10 - 4 = 6 is below 8, so
					// the item is in the first row and Up yields null.
					if (((layoutVertical == true) && (searchDirection == SearchDirectionHint.Up)) ||
						((layoutHorizontal == true) && (searchDirection == SearchDirectionHint.Left)))
					{
						// Check item index
						if (((IBetterListViewLayoutElementDisplayable)item).LayoutIndex - group.ItemsExtent.LineLength < group.DisplayIndexFirst)
						{
							// Item in first row
							return (null);
						}
					}
					else if (((layoutVertical == true) && (searchDirection == SearchDirectionHint.Down)) ||
						((layoutHorizontal == true) && (searchDirection == SearchDirectionHint.Right)))
					{
						// Check item index
						if (((IBetterListViewLayoutElementDisplayable)item).LayoutIndex + group.ItemsExtent.LineLength > group.DisplayIndexLast)
						{
							// Item in last row
							return (null);
						}
					}
					else if (((layoutVertical == true) && (searchDirection == SearchDirectionHint.Left)) ||
						((layoutHorizontal == true) && (searchDirection == SearchDirectionHint.Up)))
					{
						// Check item index
						if ((((IBetterListViewLayoutElementDisplayable)item).LayoutIndex - group.DisplayIndexFirst) % group.ItemsExtent.LineLength == 0)
						{
							// Item in first column
							return (null);
						}
					}
					else if (((layoutVertical == true) && (searchDirection == SearchDirectionHint.Right)) ||
						((layoutHorizontal == true) && (searchDirection == SearchDirectionHint.Down)))
					{
						// Check item index
						if ((((IBetterListViewLayoutElementDisplayable)item).LayoutIndex - group.DisplayIndexFirst + 1) % group.ItemsExtent.LineLength == 0)
						{
							// Item in last column
							return (null);
						}
					}
				}

				// Get target index using item
				BetterListViewTargetElement targetElement;
				switch (searchDirection)
				{
					case SearchDirectionHint.Up:
						targetElement = BetterListViewTargetElement.Up;
						break;
					case SearchDirectionHint.Down:
						targetElement = BetterListViewTargetElement.Down;
						break;
					case SearchDirectionHint.Left:
						targetElement = BetterListViewTargetElement.Left;
						break;
					case SearchDirectionHint.Right:
						targetElement = BetterListViewTargetElement.Right;
						break;
					default:
						// Only the four directions are accepted; any other hint throws.
						throw (new ApplicationException(string.Format(global::ResourceStrings.Get(13156), searchDirection)));
				}
				SelectionTarget targetState = GetNavigationTarget(new SelectionTarget(item, 0), targetElement);
				// Navigation may land on a group or stay on the same item. Both count as having no
				// neighbour.
				if ((targetState.Element is BetterListViewItem) && (!object.ReferenceEquals(item, targetState.Element)))
				{
					return ((BetterListViewItem)targetState.Element);
				}
				else
				{
					return (null);
				}
			}
			else
			{
				// An item of another view is answered by that view, so its own layout applies.
				return (item.ListView.FindNearestItem(item, searchDirection));
			}
		}

		/// <summary>
		/// Applies a selection change on the specified element and refreshes the view
		/// </summary>
		internal void SelectElement(BetterListViewElementBase element, SelectionFlags flags, BetterListViewSelectionChangeMode changeMode)
		{
			#region Validate arguments

			global::ArgumentGuard.NotNull(element, global::ResourceStrings.Get(13125));

			#endregion

			// Focus and selection are changed on local copies and committed afterwards, focus
			// first, followed by a single refresh.
			SelectionTarget focus = CurrentFocus;
			SelectionSnapshot selection = CurrentSelection;

			ApplySelectionChange(element, flags, changeMode, ref selection, ref focus);

			SetFocusedElement(focus, changeMode);
			SetSelection(selection, changeMode);

			RefreshView();
		}

		/// <summary>
		/// Returns whether the specified element is selected and whether there is any selection of its kind
		/// </summary>
		private static void GetSelectionStatus(SelectionSnapshot selection, BetterListViewElementBase element, out bool isSelected, out bool hasSelection)
		{
			// A null element, such as a missing anchor, reports not selected, and hasSelection is
			// taken from the items.
			if (element == null)
			{
				isSelected = false;
				hasSelection = (selection.Items.Count != 0);
				return;
			}

			// Items and groups are tracked apart, so hasSelection answers only for the element's
			// own kind.
			BetterListViewItem item = element as BetterListViewItem;
			if (item != null)
			{
				isSelected = selection.Items.Keys.Contains(item);
				hasSelection = (selection.Items.Count != 0);
				return;
			}

			BetterListViewGroup group = element as BetterListViewGroup;
			if (group != null)
			{
				isSelected = selection.Groups.Contains(group);
				hasSelection = (selection.Groups.Count != 0);
				return;
			}

			throw (new ApplicationException(string.Format(global::ResourceStrings.Get(13108), element.GetType().FullName)));
		}

		/// <summary>
		/// Returns the surrounding selection
		/// </summary>
		private Rectangle GetSelectionRectangle(Point point)
		{
			global::SelectionState dragState = SelectionState.DragSelection;
			Rectangle target = BoundsContent;
			Point offset = ScrollOffset;

			int currentX = Math.Min(Math.Max(point.X, target.Left), target.Right - 1);
			int currentY = Math.Min(Math.Max(point.Y, target.Top), target.Bottom - 1);
			// The drag start is stored with the scroll offset of that moment, and adding the
			// change in offset keeps it fixed to the content. Example: start Y 50 at offset 0, now
			// at offset 30, gives 20.
			int startX = dragState.StartLocation.X + (dragState.StartScrollOffset.X - offset.X);
			// currentX and currentY hold the current point, which is clamped to the content area, and
			// startX and startY hold the unclamped start. Min and Abs put them in order, and +1 counts
			// both corners, so a drag that has not moved gives a 1 by 1 rectangle.
			int startY = dragState.StartLocation.Y + (dragState.StartScrollOffset.Y - offset.Y);

			// Return selection rectangle
			return (new Rectangle(Math.Min(currentX, startX), Math.Min(currentY, startY), Math.Abs(currentX - startX) + 1, Math.Abs(currentY - startY) + 1));
		}

		/// <summary>
		/// Completes selection flags out of toggle and extend state and applies the change
		/// </summary>
		private void UpdateSelection(BetterListViewElementBase element, bool toggle, bool extend, SelectionFlags flags, BetterListViewSelectionChangeMode changeMode, ref SelectionSnapshot selection, ref SelectionTarget focus)
		{
			// A plain click replaces the selection with the element and makes it the anchor.
			if ((toggle == false) && (extend == false))
			{
				// New selection
				flags |= SelectionFlags.Replace | SelectionFlags.SetAnchor;
			}
			else if (extend == true)
			{
				// Extend selects the range from the anchor, and the anchor itself does not move.
				flags |= SelectionFlags.Range;

				if (toggle == true)
				{
					bool anchorSelected;
					bool anySelected;

					GetSelectionStatus(selection, selection.Anchor, out anchorSelected, out anySelected);

					// With both toggle and extend, the anchor's own state decides: the range is
					// added when the anchor is selected and removed otherwise. In single selection
					// with an existing selection, the range replaces it instead.
					if (anchorSelected)
					{
						flags |= SelectionFlags.Add;
					}
					else if ((MultiSelect == false) && anySelected)
					{
						flags |= SelectionFlags.Replace;
					}
					else
					{
						flags |= SelectionFlags.Remove;
					}
				}
				else
				{
					flags |= SelectionFlags.Replace;
				}
			}
			else
			{
				bool isSelected;
				bool anySelected;

				GetSelectionStatus(selection, element, out isSelected, out anySelected);

				if (isSelected)
				{
					// Toggle alone flips the element; the caller's flags (focus, search reset) are
					// kept.
					flags |= SelectionFlags.Remove;
				}
				else if ((MultiSelect == false) && anySelected)
				{
					flags |= SelectionFlags.Replace;
				}
				else
				{
					flags |= SelectionFlags.Add;
				}

				flags |= SelectionFlags.SetAnchor;
			}

			ApplySelectionChange(element, flags, changeMode, ref selection, ref focus);
		}

		/// <summary>
		/// Calculates new selection out of <paramref name="element" /> and <paramref name="flags" /> and updates <paramref name="selection" /> and <paramref name="focus" />
		/// </summary>
		private void ApplySelectionChange(BetterListViewElementBase element, SelectionFlags flags, BetterListViewSelectionChangeMode changeMode, ref SelectionSnapshot selection, ref SelectionTarget focus)
		{
			bool updateFocus = (flags & SelectionFlags.UpdateFocus) == SelectionFlags.UpdateFocus;
			bool replace = (flags & SelectionFlags.Replace) == SelectionFlags.Replace;
			bool range = (flags & SelectionFlags.Range) == SelectionFlags.Range;
			bool add = (flags & SelectionFlags.Add) == SelectionFlags.Add;
			bool remove = (flags & SelectionFlags.Remove) == SelectionFlags.Remove;
			bool setAnchor = (flags & SelectionFlags.SetAnchor) == SelectionFlags.SetAnchor;
			bool resetSearch = (flags & SelectionFlags.ResetSearch) == SelectionFlags.ResetSearch;

			global::ArgumentGuard.FailIf(add & remove, global::ResourceStrings.Get(13076)); // Both flags should not occur at the same time
			// Add, Remove and Replace are mutually exclusive, and any pair of them fails here.
			global::ArgumentGuard.FailIf(add & replace, global::ResourceStrings.Get(13561));
			global::ArgumentGuard.FailIf(remove & replace, global::ResourceStrings.Get(13516));

			// Create new selection
			BetterListViewItemSet items = new BetterListViewItemSet();

			// Create valid anchor
			BetterListViewElementBase anchor = selection.Anchor;
			// Without a stored anchor, the focused element is used, else the first group when
			// groups are shown, else the first item. This fallback is stored in the new snapshot
			// even without SetAnchor, so later ranges start from it.
			if (anchor == null)
			{
				if (focus.IsEmpty)
				{
					anchor = ShowGroups && (groups.Count != 0) ? groups[0] : null;
					if (anchor == null)
					{
						anchor = selectableItems[0];
					}
				}
				else
				{
					anchor = focus.Element;
				}
			}

			if (range == true)
			{
				if (replace == true)
				{
					// Single selection reduces a range to the target element alone, and only when
					// that element is an item.
					if (MultiSelect == true)
					{
						ReadOnlyCollection<BetterListViewItem> operationRange = GetItemsBetween(anchor, element);
						if (add == true)
						{
							items.AddRange(operationRange);
						}
						else if (remove == false)
						{
							items.AddRange(operationRange);
						}
					}
					else if (remove == false)
					{
						BetterListViewItem item = element as BetterListViewItem;
						if (item != null)
						{
							items.Add(item);
						}
					}
				}
				else if (MultiSelect == true)
				{
					// Without Replace, the range is merged into or cut from the current selection.
					// With neither Add nor Remove it stands alone.
					ReadOnlyCollection<BetterListViewItem> operationRange = GetItemsBetween(anchor, element);
					if (add == true)
					{
						items.AddRange(selection.Items.Keys);
						items.AddRange(operationRange);
					}
					else if (remove == true)
					{
						items.AddRange(selection.Items.Keys);
						items.RemoveRange(operationRange);
					}
					else
					{
						items.AddRange(operationRange);
					}
				}
				else if (remove == false)
				{
					BetterListViewItem item = element as BetterListViewItem;
					if (item != null)
					{
						items.Add(item);
					}
				}
			}
			else if (replace == true)
			{
				BetterListViewItem item = element as BetterListViewItem;
				if (item != null)
				{
					items.Add(item);
				}
				// A group stands for all its items only with MultiSelect. Otherwise a group target
				// leaves the result empty under Replace and unchanged under Add or Remove.
				if (MultiSelect == true)
				{
					BetterListViewGroup group = element as BetterListViewGroup;
					if (group != null)
					{
						items.AddRange(group.GetItems(this));
					}
				}
			}
			else if (add == true)
			{
				// Add old selection
				items.AddRange(selection.Items.Keys);

				BetterListViewItem item = element as BetterListViewItem;
				if (item != null)
				{
					items.Add(item);
				}
				if (MultiSelect == true)
				{
					BetterListViewGroup group = element as BetterListViewGroup;
					if (group != null)
					{
						items.AddRange(group.GetItems(this));
					}
				}
			}
			else if (remove == true)
			{
				// Add old selection
				items.AddRange(selection.Items.Keys);

				BetterListViewItem item = element as BetterListViewItem;
				if (item != null)
				{
					items.Remove(item);
				}
				if (MultiSelect == true)
				{
					BetterListViewGroup group = element as BetterListViewGroup;
					if (group != null)
					{
						items.RemoveRange(group.GetItems(this));
					}
				}
			}

			// Correct anchor
			if ((setAnchor == true) && (element is BetterListViewItem))
			{
				// The anchor only ever moves to an item, never to a group.
				anchor = element;
			}

			// Update focused element
			if ((updateFocus == true) && (object.ReferenceEquals(element, focus.Element) == false))
			{
				// Set focus to this element
				if (element is BetterListViewItem)
				{
					focus = new SelectionTarget((BetterListViewItem)element, 0);
				}
				else
				{
					focus = new SelectionTarget((BetterListViewGroup)element);
				}

				if (changeMode == BetterListViewSelectionChangeMode.Keyboard)
				{
					// Keyboard changes switch the focus rectangle on. Nothing in this method
					// switches it off.
					FocusRectangleDisplay = true;
				}
			}

			if (resetSearch == true)
			{
				ResetSearchText();
			}

			// Test if selection result has changed 
			if (!items.EqualsContent(new Set<BetterListViewItem>(selection.Items.Keys)))
			{
				// This comparison only decides the focus rectangle. A new snapshot is built
				// whether or not the content changed.
				if (changeMode == BetterListViewSelectionChangeMode.Keyboard)
				{
					FocusRectangleDisplay = true;
				}
			}

			// Get new selection state
			selection = new SelectionSnapshot(GetSelectedGroups(items), items, anchor);
		}

		/// <summary>
		/// Scrolls the requested element, items or bounds into view
		/// </summary>
		private void ScrollIntoView(BoundsRequest request, bool suppressRefresh)
		{
			Rectangle displayBounds = BoundsContent;

			#region Validate arguments

			// A view with no area has nothing to scroll to. This return comes before BeginUpdate,
			// and every later return passes through the finally block and so reaches EndUpdate.
			if ((displayBounds.Width <= 0) || (displayBounds.Height <= 0))
			{
				return;
			}

			#endregion

			try
			{
				// Begin update
				BeginUpdate();

				Rectangle targetBounds = Rectangle.Empty;
				int deltaHorizontal;
				int deltaVertical;

				if (request.Element != null)
				{
					BetterListViewItem item = request.Element as BetterListViewItem;
					BetterListViewGroup group = request.Element as BetterListViewGroup;
					BetterListViewSubItem subItem = request.Element as BetterListViewSubItem;

					if ((item == null) && (group == null) && (subItem == null))
					{
						throw (new ArgumentException(string.Format(global::ResourceStrings.Get(13458), request.Element.GetType().FullName)));
					}

					// Check that element belongs to this view
					if (((item != null) && !object.ReferenceEquals(item.ListView, this)) ||
						((group != null) && !object.ReferenceEquals(group.ListView, this)) ||
						((subItem != null) && !object.ReferenceEquals(subItem.ListView, this)))
					{
						// Elements of another view are ignored without error, as are sub-items
						// below with no item or no laid-out cell.
						return;
					}

					if (item != null)
					{
						Rectangle boundsItem = ((IBetterListViewLayoutElementDisplayable)item).LayoutBounds.BoundsOuterExtended;

						// Get top-level item
						BetterListViewItem itemRoot = item;
						while (itemRoot.ParentItem != null)
						{
							itemRoot = itemRoot.ParentItem;
						}

						if (object.ReferenceEquals(item, itemRoot))
						{
							targetBounds = ((IBetterListViewLayoutElementDisplayable)item).LayoutBounds.BoundsOuterExtended;
						}
						else
						{
							// For a child item, the horizontal extent is widened to cover the
							// top-level item as well, while the child's own top and height are
							// kept.
							Rectangle boundsRoot = ((IBetterListViewLayoutElementDisplayable)itemRoot).LayoutBounds.BoundsOuterExtended;
							int left = Math.Min(boundsRoot.Left, boundsItem.Left);
							int right = Math.Max(boundsRoot.Right, boundsItem.Right);

							targetBounds = new Rectangle(left, boundsItem.Top, right - left, boundsItem.Height);
						}
					}
					else if (group != null)
					{
						targetBounds = ((BetterListViewGroupBounds)((IBetterListViewLayoutElementDisplayable)group).LayoutBounds).BoundsSelection;
					}
					else
					{
						BetterListViewItem parentItem = subItem.Item;
						if (parentItem == null)
						{
							return;
						}

						BetterListViewItemBounds itemBounds = (BetterListViewItemBounds)((IBetterListViewLayoutElementDisplayable)parentItem).LayoutBounds;
						if (subItem.Index >= itemBounds.SubItemBounds.Count)
						{
							return;
						}

						targetBounds = itemBounds.SubItemBounds[subItem.Index].BoundsOuter;
					}

					// Layout bounds are shifted into the client coordinates of BoundsContent
					// before the comparison.
					targetBounds.Offset(ContentOffset);
				}
				else if (request.Items != null)
				{
					// Check that all items belong to this view
					foreach (BetterListViewItem item in request.Items)
					{
						// A single item from another view cancels the whole request.
						if (!object.ReferenceEquals(item.ListView, this))
						{
							return;
						}
					}

					int minIndex = int.MaxValue;
					int maxIndex = int.MinValue;
					foreach (BetterListViewItem item in request.Items)
					{
						if (item != null)
						{
							// Get item index
							int itemIndex = ((IBetterListViewLayoutElementDisplayable)item).LayoutIndex;

							// Keep index if item is valid
							if (((IBetterListViewStateElement)item).IsAlive)
							{
								if (itemIndex < minIndex)
								{
									minIndex = itemIndex;
								}
								if (itemIndex > maxIndex)
								{
									maxIndex = itemIndex;
								}
							}
						}
					}

					// Check if any point is valid
					if ((minIndex == int.MaxValue) && (maxIndex == int.MinValue))
					{
						return;
					}

					// Check if any range item is valid
					if (minIndex == int.MaxValue)
					{
						minIndex = maxIndex;
					}

					// Check if any range item is valid
					if (maxIndex == int.MinValue)
					{
						maxIndex = minIndex;
					}

					// Get item range bounds
					Point offset = ContentOffset;
					// visibleItems is indexed by the LayoutIndex collected above.
					BetterListViewItemBounds itemBoundsStart = (BetterListViewItemBounds)((IBetterListViewLayoutElementDisplayable)visibleItems[minIndex]).LayoutBounds;
					Rectangle boundsOfItem = new Rectangle(itemBoundsStart.BoundsOuterExtended.X + offset.X, itemBoundsStart.BoundsOuterExtended.Y + offset.Y, itemBoundsStart.BoundsOuterExtended.Width, itemBoundsStart.BoundsOuterExtended.Height);

					// Stretch first item
					int xdeltaStart = GetScrollDelta(boundsOfItem.Left, boundsOfItem.Right, displayBounds.Left, displayBounds.Right - 1);
					int ydeltaStart = GetScrollDelta(boundsOfItem.Top, boundsOfItem.Bottom, displayBounds.Top, displayBounds.Bottom - 1);
					// With several items, when the first item needs no forward shift, the view may
					// move further to reveal the last item, but never past the point where the
					// first item's leading edge meets the view edge. Example: first item at 10..30
					// and last at 150..170 in clip 0..99 give max(min(0, -71), -10) = -10, so the
					// view scrolls by 10 and the last item stays partly hidden.
					if (minIndex == maxIndex)
					{
						deltaHorizontal = xdeltaStart;
						deltaVertical = ydeltaStart;
					}
					else
					{
						// Get bounds of last item
						BetterListViewItemBounds itemBoundsEnd = (BetterListViewItemBounds)((IBetterListViewLayoutElementDisplayable)visibleItems[maxIndex]).LayoutBounds;
						Rectangle boundsOfItemEnd = new Rectangle(itemBoundsEnd.BoundsOuterExtended.Left + offset.X, itemBoundsEnd.BoundsOuterExtended.Top + offset.Y, itemBoundsEnd.BoundsOuterExtended.Width, itemBoundsEnd.BoundsOuterExtended.Height);

						// Check if first item is out of range
						if (xdeltaStart <= 0)
						{
							// Check if last item is out of range
							int xdeltaEnd = GetScrollDelta(boundsOfItemEnd.Left, boundsOfItemEnd.Right, displayBounds.Left, displayBounds.Right - 1);

							// Scroll to best matching item
							deltaHorizontal = Math.Max(Math.Min(xdeltaStart, xdeltaEnd), displayBounds.Left - boundsOfItem.Left);
						}
						else
						{
							// Set output values
							deltaHorizontal = xdeltaStart;
						}

						// Check if first item is out of range
						if (ydeltaStart <= 0)
						{
							// Check if last item is out of range
							int ydeltaEnd = GetScrollDelta(boundsOfItemEnd.Top, boundsOfItemEnd.Bottom, displayBounds.Top, displayBounds.Bottom - 1);

							// Scroll to best matching item
							deltaVertical = Math.Max(Math.Min(ydeltaStart, ydeltaEnd), displayBounds.Top - boundsOfItem.Top);
						}
						else
						{
							// Set output values
							deltaVertical = ydeltaStart;
						}
					}

					// Scroll to specific item
					if (deltaHorizontal != 0)
					{
						// Subtracting the delta turns a content shift into a scroll position.
						// Clamping to the scroll bar range means a target beyond the scrollable
						// area is only partly revealed.
						ScrollPositionHorizontal = Math.Min(Math.Max(ScrollPositionHorizontal - deltaHorizontal, HScrollBar.Minimum), HScrollBar.Maximum);
					}

					if (deltaVertical != 0)
					{
						ScrollPositionVertical = Math.Min(Math.Max(ScrollPositionVertical - deltaVertical, VScrollBar.Minimum), VScrollBar.Maximum);
					}
					if ((deltaHorizontal != 0) || (deltaVertical != 0))
					{
						// Redraw complete view
						Invalidate(BetterListViewInvalidationLevel.Scroll, BetterListViewInvalidationFlags.Draw);
					}
					else
					{
						// Nothing moved, but a draw is still requested.
						Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
					}
				}
				else
				{
					// Explicit bounds are used as client coordinates, with no ContentOffset
					// applied.
					targetBounds = request.Bounds;
				}

				// In the items branch targetBounds stays empty, so this pass runs only for an
				// element or explicit bounds.
				if (!targetBounds.IsEmpty)
				{
					deltaHorizontal = GetScrollDelta(targetBounds.Left, targetBounds.Right, displayBounds.Left, displayBounds.Right - 1);
					deltaVertical = GetScrollDelta(targetBounds.Top, targetBounds.Bottom, displayBounds.Top, displayBounds.Bottom - 1);
					bool modifyHorizontal = deltaHorizontal != 0;
					bool modifyVertical = deltaVertical != 0;

					// Scroll to specific item
					if (modifyHorizontal == true)
					{
						ScrollPositionHorizontal = Math.Min(Math.Max(ScrollPositionHorizontal - deltaHorizontal, HScrollBar.Minimum), HScrollBar.Maximum);
					}
					if (modifyVertical == true)
					{
						ScrollPositionVertical = Math.Min(Math.Max(ScrollPositionVertical - deltaVertical, VScrollBar.Minimum), VScrollBar.Maximum);
					}
					if ((modifyHorizontal == true) || (modifyVertical == true))
					{
						// Redraw complete view
						Invalidate(BetterListViewInvalidationLevel.Scroll, BetterListViewInvalidationFlags.Draw);
					}
				}
			}
			finally
			{
				// EndUpdate and draw changes
				EndUpdate(suppressRefresh);
			}
		}

		/// <summary>
		/// Creates selected and checked index and item collections
		/// </summary>
		private void CreateSelectionCollections()
		{
			// Build ListViewSelectedIndexCollection and ListViewSelectedItemCollection
			selectedIndices = new BetterListViewSelectedIndexCollection(this);
			selectedItems = new BetterListViewSelectedItemCollection(this);

			// Build ListViewCheckedIndexCollection and ListViewCheckedItemCollection
			checkedIndices = new BetterListViewCheckedIndexCollection(this);
			checkedItems = new BetterListViewCheckedItemCollection(this);
		}

		/// <summary>
		/// Returns the range distance between borders.
		/// </summary>
		private static int GetScrollDelta(int left, int right, int clipLeft, int clipRight)
		{
			int deltaTarget = right - left;
			int deltaClip = clipRight - clipLeft;

			if (deltaTarget < deltaClip)
			{
				// Scroll to best position
				if (left < clipLeft)
				{
					return (clipLeft - left);
				}
				else if (right > clipRight)
				{
					return (clipRight - right);
				}
			}
			else
			{
				// Target is larger than clip area
				// A span at least as wide as the clip is moved only when it lies wholly outside
				// the clip. It is then aligned to clipLeft, so its leading edge shows rather than
				// its end.
				if ((right < clipLeft) || (left > clipRight))
				{
					return (clipLeft - left);
				}
			}

			// Nothing to scroll
			return (0);
		}

		/// <summary>
		/// Returns items between two elements, including them
		/// </summary>
		private ReadOnlyCollection<BetterListViewItem> GetItemsBetween(BetterListViewElementBase elementFrom, BetterListViewElementBase elementTo)
		{
			BetterListViewItem itemFrom = elementFrom as BetterListViewItem;
			BetterListViewGroup groupFrom = elementFrom as BetterListViewGroup;
			bool fromIsItem = (itemFrom != null);

			BetterListViewItem itemTo = elementTo as BetterListViewItem;
			BetterListViewGroup groupTo = elementTo as BetterListViewGroup;
			bool toIsItem = (itemTo != null);

			BetterListViewItem itemFirst;
			BetterListViewItem itemLast;

			// Endpoints are ordered by SelectionIndex. A group endpoint stands for its first or
			// last item, whichever widens the range. Both ends are included.
			if (fromIsItem)
			{
				if (toIsItem)
				{
					if (((IBetterListViewLayoutElementSelectable)itemTo).SelectionIndex > ((IBetterListViewLayoutElementSelectable)itemFrom).SelectionIndex)
					{
						itemFirst = itemFrom;
						itemLast = itemTo;
					}
					else
					{
						itemFirst = itemTo;
						itemLast = itemFrom;
					}
				}
				else
				{
					ReadOnlyCollection<BetterListViewItem> groupItems = groupTo.GetItems(this);

					if (((IBetterListViewLayoutElementSelectable)groupTo).SelectionIndex > ((IBetterListViewLayoutElementSelectable)GetGroup(itemFrom, false)).SelectionIndex)
					{
						itemFirst = itemFrom;
						itemLast = groupItems[groupItems.Count - 1];
					}
					else
					{
						itemFirst = groupItems[0];
						itemLast = itemFrom;
					}
				}
			}
			else if (toIsItem)
			{
				ReadOnlyCollection<BetterListViewItem> groupItems = groupFrom.GetItems(this);

				if (((IBetterListViewLayoutElementSelectable)GetGroup(itemTo, false)).SelectionIndex >= ((IBetterListViewLayoutElementSelectable)groupFrom).SelectionIndex)
				{
					itemFirst = groupItems[0];
					itemLast = itemTo;
				}
				else
				{
					itemFirst = itemTo;
					itemLast = groupItems[groupItems.Count - 1];
				}
			}
			else
			{
				ReadOnlyCollection<BetterListViewItem> groupItemsTo = groupTo.GetItems(this);
				ReadOnlyCollection<BetterListViewItem> groupItemsFrom = groupFrom.GetItems(this);

				if (((IBetterListViewLayoutElementSelectable)groupTo).SelectionIndex >= ((IBetterListViewLayoutElementSelectable)groupFrom).SelectionIndex)
				{
					itemFirst = groupItemsFrom[0];
					itemLast = groupItemsTo[groupItemsTo.Count - 1];
				}
				else
				{
					itemFirst = groupItemsTo[0];
					itemLast = groupItemsFrom[groupItemsFrom.Count - 1];
				}
			}

			List<BetterListViewItem> items = new List<BetterListViewItem>();

			if (ShowGroups)
			{
				bool expandableGroups = LayoutGroupsCurrent.AllowsExpandableGroups;

				// Groups are walked from the first item's group to the last item's group, and
				// groups is indexed by a group's SelectionIndex.
				for (int indexGroup = ((IBetterListViewLayoutElementSelectable)GetGroup(itemFirst, false)).SelectionIndex; indexGroup <= ((IBetterListViewLayoutElementSelectable)GetGroup(itemLast, false)).SelectionIndex; indexGroup++)
				{
					BetterListViewGroup group = groups[indexGroup];

					// Collapsed or empty groups contribute all their items
					if (expandableGroups)
					{
						// A group with SelectionIndexFirst -1 has no index range to clip against,
						// so all of its items are taken.
						if (!group.IsExpanded || (group.SelectionIndexFirst == -1))
						{
							items.AddRange(group.GetItems(this));
							continue;
						}
					}

					int indexFirst = ((IBetterListViewLayoutElementSelectable)itemFirst).SelectionIndex;
					int indexLast = ((IBetterListViewLayoutElementSelectable)itemLast).SelectionIndex;

					// Each group clips the range: end groups are cut at the end items, and middle
					// groups are taken whole. Example: first item at 5 in a group spanning 3..7
					// and last item at 12 in one spanning 8..14 give 5..7, then 8..12.
					int indexStart = ((indexFirst >= group.SelectionIndexFirst) && (indexFirst <= group.SelectionIndexLast)) ? indexFirst : group.SelectionIndexFirst;
					int indexEnd = ((indexLast >= group.SelectionIndexFirst) && (indexLast <= group.SelectionIndexLast)) ? indexLast : group.SelectionIndexLast;

					for (int indexItem = indexStart; indexItem <= indexEnd; indexItem++)
					{
						items.Add(selectableItems[indexItem]);
					}
				}
			}
			else
			{
				// Without groups the range is contiguous, with SelectionIndex used directly as the
				// index into selectableItems.
				for (int indexItem = ((IBetterListViewLayoutElementSelectable)itemFirst).SelectionIndex; indexItem <= ((IBetterListViewLayoutElementSelectable)itemLast).SelectionIndex; indexItem++)
				{
					items.Add(selectableItems[indexItem]);
				}
			}

			return (items.AsReadOnly());
		}

		#endregion
	}
}
