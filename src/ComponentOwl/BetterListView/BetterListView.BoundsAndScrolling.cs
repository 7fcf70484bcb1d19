/*
 * Maps list elements to client-area rectangles, hit-tests points against the laid-out items, and
 * tracks which columns, items and groups are on screen as the view scrolls. The public Get*Rect
 * methods check their indices and then call the matching Get*Bounds method. That method returns
 * the element's layout bounds moved by ContentOffset, or null when no bounds apply. Scroll bar
 * events lead to ApplyScrollState, which first calls UpdateLayoutCache and then finishes label
 * editing or extends a drag selection, redraws and refreshes. UpdateLayoutCache recomputes each
 * visible range, using the previous range as a starting anchor, measures newly shown items, and
 * rebuilds the range of selectable items. ContentOffset and ContentToClientOffset are opposite
 * translations between layout coordinates and client coordinates.
 */
namespace ComponentOwl.BetterListView
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Collections.ObjectModel;
    using System.ComponentModel.Design;
    using System.Windows.Forms;
    using System.Collections;

    public partial class BetterListView : BetterListViewBase, IEnumerable<BetterListViewItem>, IEnumerable
    {
        #region BetterListView Methods
        #region Usage
        /// <summary>
        /// Throws when there are no columns or the index is outside 0..Count-1. Returns the
        /// header's outer bounds, or Rectangle.Empty when GetColumnHeaderBounds gives null.
        /// </summary>
        public Rectangle GetColumnHeaderRect(int indexColumn)
        {
            ArgumentGuard.Assert(Columns.Count != 0, ResourceStrings.Get(19833));
            ArgumentGuard.Range(indexColumn, 0, Columns.Count - 1, ResourceStrings.Get(12937));
            var columnHeaderBounds = GetColumnHeaderBounds(Columns[indexColumn]);
            return columnHeaderBounds != null ? columnHeaderBounds.BoundsOuter : Rectangle.Empty;
        }

        /// <summary>
        /// Returns null while the control is updating, when group headers are hidden, when the
        /// group belongs to no list, or when the group is neither waiting for layout nor displayed.
        /// A group owned by another BetterListView is passed to that control, so its own
        /// ContentOffset is used.
        /// </summary>
        public BetterListViewGroupBounds GetGroupBounds(BetterListViewGroup group)
        {
            ArgumentGuard.NotNull(group, ResourceStrings.Get(28251));
            if (IsUpdating)
                return null;
            if (!ShowGroupHeaders)
                return null;
            var listView = group.ListView;
            if (listView == null)
                return null;
            if (!object.ReferenceEquals(listView, this))
                return listView.GetGroupBounds(group);
            ElementState stateGroup = ((IBetterListViewStateElement)group).State;
            if (stateGroup != ElementState.NeedsLayout && stateGroup != ElementState.Displayed)
                return null;
            // The offset is applied to the clone, not to the group's stored LayoutBounds. The
            // stored value stays in layout coordinates.
            var bounds = (BetterListViewGroupBounds)((IBetterListViewLayoutElementDisplayable)group).LayoutBounds.Clone();
            // Example: ScrollPosition (0,50), inner client rectangle at (2,2) and column header
            // height 24 give an offset of (2,-24). A group laid out at y=100 is then reported at
            // y=76.
            bounds.Offset(ContentOffset);
            return bounds;
        }

        /// <summary>
        /// Works like GetColumnHeaderRect, but for groups. Null group bounds, for example while
        /// updating or with headers hidden, become Rectangle.Empty.
        /// </summary>
        public Rectangle GetGroupRect(int indexGroup)
        {
            ArgumentGuard.Assert(Groups.Count != 0, ResourceStrings.Get(12925));
            ArgumentGuard.Range(indexGroup, 0, Groups.Count - 1, ResourceStrings.Get(12911));
            var groupBounds = GetGroupBounds(Groups[indexGroup]);
            return groupBounds != null ? groupBounds.BoundsOuter : Rectangle.Empty;
        }

        /// <summary>
        /// Uses the same guards and cross-control delegation as GetGroupBounds, but checks
        /// ShowItems. Only items in the Displayed or NeedsLayout state have usable layout bounds;
        /// any other state gives null.
        /// </summary>
        public BetterListViewItemBounds GetItemBounds(BetterListViewItem item)
        {
            ArgumentGuard.NotNull(item, ResourceStrings.Get(31407));
            if (IsUpdating)
                return null;
            if (!ShowItems)
                return null;
            var listView = item.ListView;
            if (listView == null)
                return null;
            if (!object.ReferenceEquals(listView, this))
                return listView.GetItemBounds(item);
            ElementState stateItem = ((IBetterListViewStateElement)item).State;
            switch (stateItem)
            {
                case ElementState.Displayed:
                case ElementState.NeedsLayout:
                    var bounds = (BetterListViewItemBounds)((IBetterListViewLayoutElementDisplayable)item).LayoutBounds.Clone();
                    bounds.Offset(ContentOffset);
                    return bounds;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the extended outer bounds, the same rectangle that HitTestItem uses to classify
        /// hit parts.
        /// </summary>
        public Rectangle GetItemRect(int indexItem)
        {
            ArgumentGuard.Assert(Items.Count != 0, ResourceStrings.Get(20100));
            ArgumentGuard.Range(indexItem, 0, Items.Count - 1, ResourceStrings.Get(12882));
            var itemBounds = GetItemBounds(Items[indexItem]);
            return itemBounds != null ? itemBounds.BoundsOuterExtended : Rectangle.Empty;
        }
        /// <summary>
        /// Icon, Label, ItemOnly and CheckBox are read from the first sub-item's bounds, which is
        /// column 0. Entire, Selection and ExpandButton come from the item-level bounds. An enum
        /// value outside these cases throws ApplicationException.
        /// </summary>
        public Rectangle GetItemRect(int indexItem, BetterListViewItemBoundsPortion itemBoundsPortion)
        {
            ArgumentGuard.Assert(Items.Count != 0, ResourceStrings.Get(20100));
            ArgumentGuard.Range(indexItem, 0, Items.Count - 1, ResourceStrings.Get(12882));
            var itemBounds = GetItemBounds(Items[indexItem]);
            if (itemBounds == null)
                return Rectangle.Empty;
            switch (itemBoundsPortion)
            {
                case BetterListViewItemBoundsPortion.Entire:
                    return itemBounds.BoundsOuterExtended;
                case BetterListViewItemBoundsPortion.Icon:
                    return itemBounds.SubItemBounds[0].BoundsImage;
                case BetterListViewItemBoundsPortion.Label:
                    return itemBounds.SubItemBounds[0].BoundsText;
                case BetterListViewItemBoundsPortion.ItemOnly:
                    return itemBounds.SubItemBounds[0].BoundsOuter;
                case BetterListViewItemBoundsPortion.Selection:
                    return itemBounds.BoundsSelection;
                case BetterListViewItemBoundsPortion.ExpandButton:
                    return itemBounds.BoundsExpandButton;
                case BetterListViewItemBoundsPortion.CheckBox:
                    return itemBounds.SubItemBounds[0].BoundsCheckBox;
                default:
                    throw new ApplicationException(string.Format(ResourceStrings.Get(22433), itemBoundsPortion));
            }
        }
        /// <summary>
        /// Sub-item bounds come from the owning item's bounds and are picked by sub-item index. If
        /// the item was measured with fewer sub-item bounds than the index needs, the result is
        /// null. For example, three measured bounds and Index 4 give null.
        /// </summary>
        public BetterListViewSubItemBounds GetSubItemBounds(BetterListViewSubItem subItem)
        {
            ArgumentGuard.NotNull(subItem, ResourceStrings.Get(27693));
            if (IsUpdating)
                return null;
            if (!ShowItems)
                return null;
            var listView = subItem.ListView;
            if (listView == null)
                return null;
            if (!object.ReferenceEquals(listView, this))
                return listView.GetSubItemBounds(subItem);
            BetterListViewItemBounds itemBounds = GetItemBounds(subItem.Item);
            return itemBounds != null && subItem.Index < itemBounds.SubItemBounds.Count ? itemBounds.SubItemBounds[subItem.Index] : null;
        }
        /// <summary>
        /// Both indices are checked against Items and Columns. The column index is then used
        /// directly as the index into the item's SubItems.
        /// </summary>
        public Rectangle GetSubItemRect(int indexItem, int indexColumn)
        {
            ArgumentGuard.Assert(Items.Count != 0, ResourceStrings.Get(20100));
            ArgumentGuard.Range(indexItem, 0, Items.Count - 1, ResourceStrings.Get(12882));
            ArgumentGuard.Assert(Columns.Count != 0, ResourceStrings.Get(19833));
            ArgumentGuard.Range(indexColumn, 0, Columns.Count - 1, ResourceStrings.Get(12937));
            var itemBounds = GetSubItemBounds(Items[indexItem].SubItems[indexColumn]);
            return itemBounds != null ? itemBounds.BoundsOuter : Rectangle.Empty;
        }
        #endregion
        #region Helper
        /// <summary>
        /// Finds the item at a client point and says which part of its rectangle was hit.
        /// selectableOnly searches only selectable items. enhancedHitTest uses GetItemNear over the
        /// whole list instead of GetItemAt over the current visible range.
        /// </summary>
        private void HitTestItem(Point location, bool selectableOnly, bool enhancedHitTest, out BetterListViewItem item, out BetterListViewHitPart hitPart)
        {
            // With items hidden, or with the range being searched empty, there is nothing on
            // screen to hit.
            if (!ShowItems || selectableOnly && selectableItemRange.IsEmpty || !selectableOnly && itemRange.IsEmpty)
            {
                item = null;
                hitPart = BetterListViewHitPart.Undefined;
            }
            else
            {
                // Points outside BoundsContent, such as over column headers or scroll bars, never
                // hit an item.
                if (!BoundsContent.Contains(location))
                {
                    item = null;
                    hitPart = BetterListViewHitPart.Undefined;
                }
                else
                {
                    BetterListViewLayoutItems layoutItems = LayoutItemsCurrent;
                    Point offset = ContentToClientOffset;
                    // Adding ContentToClientOffset turns the client point into layout coordinates.
                    // This is the space in which the item layout stores bounds.
                    Point locationRelative = new Point(location.X + offset.X, location.Y + offset.Y);
                    // Selectable hit tests search selectableItems within selectableItemRange, which holds
                    // selection indices. Other hit tests search visibleItems within itemRange,
                    // which holds layout indices.
                    if (selectableOnly)
                    {
                        if (enhancedHitTest)
                            item = layoutItems.GetItemNear(selectableItems, locationRelative);
                        else
                            item = layoutItems.GetItemAt(selectableItems, locationRelative, selectableItemRange.Start, selectableItemRange.End);
                    }
                    else
                    {
                        if (enhancedHitTest)
                            item = layoutItems.GetItemNear(visibleItems, locationRelative);
                        else
                            item = layoutItems.GetItemAt(visibleItems, locationRelative, itemRange.Start, itemRange.End);
                        // When the hit item does not allow its child items to be selected, the
                        // search runs again over layout indices from that item to its last visible
                        // descendant. The end is clamped to the last index of visibleItems.
                        if (item != null && !item.AllowSelectChildItems)
                        {
                            BetterListViewItem lastVisibleDescendant = item.LastVisibleDescendant;
                            if (lastVisibleDescendant != null)
                            {
                                int visibleItemRangeMin = ((IBetterListViewLayoutElementDisplayable)item).LayoutIndex;
                                int visibleItemRangeMax = Math.Min(((IBetterListViewLayoutElementDisplayable)lastVisibleDescendant).LayoutIndex, visibleItems.Count - 1);
                                if (enhancedHitTest)
                                    item = layoutItems.GetItemNear(visibleItems, locationRelative, visibleItemRangeMin, visibleItemRangeMax);
                                else
                                    item = layoutItems.GetItemAt(visibleItems, locationRelative, visibleItemRangeMin, visibleItemRangeMax);
                            }
                        }
                    }
                    // hitPart starts as Other and gains flags from the item's extended bounds
                    // moved into client coordinates. Bottom and Right are set at or past the
                    // midpoint. VCenter and HCenter are set inside the middle third. Example: top
                    // 100 and height 30 give midpoint 115 and a middle third of 110..119. y=112
                    // gives Other|VCenter, and y=118 gives Other|Bottom|VCenter.
                    if (item != null)
                    {
                        BetterListViewItemBounds itemBounds = (BetterListViewItemBounds)((IBetterListViewLayoutElementDisplayable)item).LayoutBounds;
                        Point offsetDisplay = ContentOffset;
                        Rectangle rect = new Rectangle(itemBounds.BoundsOuterExtended.X + offsetDisplay.X, itemBounds.BoundsOuterExtended.Y + offsetDisplay.Y, itemBounds.BoundsOuterExtended.Width, itemBounds.BoundsOuterExtended.Height);
                        hitPart = BetterListViewHitPart.Other;
                        if (location.Y >= (rect.Top + rect.Bottom) >> 1)
                            hitPart |= BetterListViewHitPart.Bottom;
                        if (location.X >= (rect.Left + rect.Right) >> 1)
                            hitPart |= BetterListViewHitPart.Right;
                        if (location.Y >= rect.Top + rect.Height / 3 && location.Y < rect.Top + (rect.Height * 2) / 3)
                            hitPart |= BetterListViewHitPart.VCenter;
                        if (location.X >= rect.Left + rect.Width / 3 && location.X < rect.Left + (rect.Width * 2) / 3)
                            hitPart |= BetterListViewHitPart.HCenter;
                    }
                    else
                        hitPart = BetterListViewHitPart.Undefined;
                }
            }
        }
        /// <summary>
        /// Returns false only while layoutMetrics is suspended; in every other case it returns
        /// true, even when there is nothing to lay out. Columns are laid out first because the item
        /// and group layouts receive the first column header's bounds, or null when there are no
        /// columns.
        /// </summary>
        private bool RecalculateLayout()
        {
            if (layoutMetrics.IsSuspended)
                return false;
            if (columnHeaders.Count != 0)
                layoutColumns.Update(columnHeaders, 0, columnHeaders.Count - 1);
            // When groups are shown, the group layout is updated and is given the item layout, so
            // items are placed through the groups.
            if (ShowGroups && groups.Count != 0)
            {
                LayoutGroupsCurrent.Update(groups, visibleItems, columnHeaders.Count != 0 ? (BetterListViewColumnHeaderBounds)((IBetterListViewLayoutElementDisplayable)columnHeaders[0]).LayoutBounds : null, layoutMetrics.ItemHeight, LayoutItemsCurrent);
                return true;
            }
            if (visibleItems.Count == 0)
                return true;
            ((IBetterListViewLayoutElementDisplayable)groups[0]).LayoutBounds.Reset();
            // Without groups, every visible item from index 0 to Count-1 is laid out in a single
            // pass.
            LayoutItemsCurrent.Update(visibleItems, columnHeaders.Count != 0 ? (BetterListViewColumnHeaderBounds)((IBetterListViewLayoutElementDisplayable)columnHeaders[0]).LayoutBounds : null, 0, visibleItems.Count - 1, layoutMetrics.ItemHeight, Size.Empty);
            return true;
        }
        #endregion
        #endregion
        #region Layout areas
        /// <summary>
        /// Empty when columns are hidden or there are none. The height is the first header's outer
        /// height, capped at the inner client height. The width leaves out the vertical scroll bar
        /// while it is visible.
        /// </summary>
        internal Rectangle ColumnsArea
        {
            get
            {
                if (!ColumnsVisible)
                    return Rectangle.Empty;
                if (columnHeaders.Count == 0)
                    return Rectangle.Empty;
                Rectangle clientRectInner = ClientRectangleInner;
                int columnHeaderHeight = Math.Min(clientRectInner.Height, ((IBetterListViewLayoutElementDisplayable)columnHeaders[0]).LayoutBounds.BoundsOuter.Height);
                return new Rectangle(clientRectInner.Left, clientRectInner.Top, clientRectInner.Width - (VScrollBarVisible ? VScrollBar.Width : 0), columnHeaderHeight);
            }
        }
        internal ReadOnlyCollection<BetterListViewColumnHeader> ColumnHeaderList
        {
            get
            {
                return columnHeaders;
            }
        }
        internal ReadOnlyCollection<BetterListViewGroup> GroupList
        {
            get
            {
                return groups;
            }
        }
        /// <summary>
        /// Returns visibleItems, which is indexed by layout index rather than by position in Items.
        /// </summary>
        internal ReadOnlyCollection<BetterListViewItem> ItemList
        {
            get
            {
                return visibleItems;
            }
        }
        /// <summary>
        /// The horizontal scroll position shifts the origin only when the item layout is vertical;
        /// other orientations use the inner client corner as it is.
        /// </summary>
        internal Point ItemsOrigin
        {
            get
            {
                Rectangle clientRect = ClientRectangleInner;
                int offsetHorizontal = LayoutItemsCurrent.OrientationVertical ? -HorizontalScrollOffset.X : 0;
                return new Point(offsetHorizontal + clientRect.Left, clientRect.Top);
            }
        }
        internal Point HorizontalScrollOffset 
            => new Point(ScrollPositionHorizontal, 0);
        /// <summary>
        /// This is exactly the negation of ItemsOrigin. Adding the two always gives (0,0).
        /// </summary>
        internal Point ClientToContentOffset
        {
            get
            {
                Rectangle clientRect = ClientRectangleInner;
                int offsetHorizontal = LayoutItemsCurrent.OrientationVertical ? HorizontalScrollOffset.X : 0;
                return new Point(offsetHorizontal - clientRect.Left, -clientRect.Top);
            }
        }
        #endregion
        #region Content offsets
        /// <summary>
        /// Unlike ItemsOrigin, this applies both scroll axes in every orientation and moves content
        /// down by the column header extent.
        /// </summary>
        internal Point ContentOffset
        {
            get
            {
                Point scrollOffset = ScrollOffset;
                Rectangle clientRect = ClientRectangleInner;
                return new Point(-scrollOffset.X + clientRect.Left, columnsExtent.Height - scrollOffset.Y + clientRect.Top);
            }
        }
        internal Point ScrollOffset
            => ScrollPosition;
        /// <summary>
        /// This is exactly the negation of ContentOffset. Adding it to a client point gives the
        /// layout point, as HitTestItem does.
        /// </summary>
        internal Point ContentToClientOffset
        {
            get
            {
                Point scrollOffset = ScrollOffset;
                Rectangle clientRect = ClientRectangleInner;
                return new Point(scrollOffset.X - clientRect.Left, -columnsExtent.Height + scrollOffset.Y - clientRect.Top);
            }
        }
        /// <summary>
        /// Only the left and top group layout padding is used, and it is zero when groups are not
        /// shown. It is passed to MeasureItem for each newly measured item.
        /// </summary>
        private Size GroupLayoutPadding
        {
            get
            {
                return this.ShowGroups ? new Size(this.LayoutGroupsCurrent.LayoutPadding.Left, this.LayoutGroupsCurrent.LayoutPadding.Top) : Size.Empty;
            }
        }
        #endregion
        #region Scroll bar events
        protected override void OnScrollBarScroll(object sender, ScrollEventArgs e)
        {
            // isThumbTracking is true only while the thumb is being dragged. At EndScroll it is
            // cleared, and without smooth scrolling the deferred layout is applied once here.
            if (e.Type == ScrollEventType.EndScroll)
            {
                isThumbTracking = false;
                if (!SmoothScroll)
                    ApplyScrollState();
            }
            else
                isThumbTracking = e.Type == ScrollEventType.ThumbTrack;
            // The base handler runs after the tracking flag is updated, whatever the scroll type.
            base.OnScrollBarScroll(sender, e);
        }
        /// <summary>
        /// With smooth scrolling, or when the thumb is not being dragged, each value change is
        /// applied at once. During a thumb drag without smooth scrolling, the change waits until
        /// EndScroll in OnScrollBarScroll.
        /// </summary>
        protected override void OnScrollBarValueChanged(object sender, EventArgs e)
        {
            if (SmoothScroll || !isThumbTracking)
                ApplyScrollState();
            base.OnScrollBarValueChanged(sender, e);
        }
        #endregion
        #region Scrolling and visible ranges
        /// <summary>
        /// The visible ranges are recomputed first, so the label edit, drag selection and hit test
        /// below see the new scroll position.
        /// </summary>
        private void ApplyScrollState()
        {
            UpdateLayoutCache();
            if (SelectionState.State == BetterListViewState.LabelEdit)
            {
                // FinishLabelEdit runs inside BeginUpdate/EndUpdate, and the finally block makes
                // sure EndUpdate(true) runs even if finishing the edit throws.
                try
                {
                    BeginUpdate();
                    FinishLabelEdit(true);
                }
                finally
                {
                    EndUpdate(true);
                }
            }
            else if (SelectionState.State == BetterListViewState.ItemSelection)
            {
                // During a drag selection, the selection is rebuilt from the current mouse
                // position. Scrolling under a held mouse therefore extends the drag rectangle over
                // the newly shown content.
                SelectionSnapshot selection = CurrentSelection;
                SelectByDragRectangle(SelectionState.DragSelection, PointToClient(System.Windows.Forms.Control.MousePosition), ref selection);
                SetSelection(selection, BetterListViewSelectionChangeMode.MouseDragSelection);
            }
            Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
            UpdateHitTest(HitTest());
            RefreshView();
        }
        /// <summary>
        /// Each of the three ranges (columns, items, groups) is recomputed the same way. The
        /// previous range is clamped to the current count and used as an anchor for
        /// GetVisibleRange. An empty previous range starts from index 0.
        /// </summary>
        private void UpdateLayoutCache()
        {
            if (columnHeaders.Count == 0)
            {
                columnRange = AnchorState.Empty;
            }
            else
            {
                int columnFirst;
                int columnLast;
                if (columnRange.IsEmpty)
                {
                    columnFirst = 0;
                    columnLast = 0;
                }
                else
                {
                    // Clamping keeps stale anchors valid after elements are removed. For example,
                    // a previous range 8..12 with five columns becomes 4..4.
                    columnFirst = Math.Min(Math.Max(columnRange.Start, 0), columnHeaders.Count - 1);
                    columnLast = Math.Min(Math.Max(columnRange.End, 0), columnHeaders.Count - 1);
                    // If clamping leaves first after last, both collapse to the midpoint. Start 3
                    // and End -2 clamp to 3 and 0, which gives (3+0)>>1 = 1.
                    if (columnFirst > columnLast)
                    {
                        int columnMiddle = (columnFirst + columnLast) >> 1;
                        columnFirst = columnMiddle;
                        columnLast = columnMiddle;
                    }
                    columnRange = new AnchorState(columnFirst, columnLast);
                }
                columnRange = layoutColumns.GetVisibleRange(columnHeaders, ColumnsArea, ItemsOrigin, columnFirst, columnLast);
            }

            // Items are processed only when the item layout is not suspended and there is at least
            // one visible item; otherwise both item ranges are set to empty.
            if (!itemLayout.IsSuspended && visibleItems.Count != 0)
            {
                int itemFirst;
                int itemLast;
                if (itemRange.IsEmpty)
                {
                    itemFirst = 0;
                    itemLast = 0;
                }
                else
                {
                    itemFirst = Math.Min(Math.Max(itemRange.Start, 0), visibleItems.Count - 1);
                    itemLast = Math.Min(Math.Max(itemRange.End, 0), visibleItems.Count - 1);
                    // Every item in the clamped previous range is set to Hide before the new range
                    // is found. Items that scrolled away do not keep a displayed state, and those
                    // still on screen are handled again in the loop below. When first is after
                    // last, this loop does not run.
                    for (int indexItem = itemFirst; indexItem <= itemLast; indexItem++)
                        ((IBetterListViewStateElement)visibleItems[indexItem]).SetState(BetterListViewElementState.Hide);
                    if (itemFirst > itemLast)
                    {
                        int itemMiddle = (itemFirst + itemLast) >> 1;
                        itemFirst = itemMiddle;
                        itemLast = itemMiddle;
                    }
                }
                itemRange = new AnchorState(itemFirst, itemLast);
                BetterListViewLayoutItems layoutItems = LayoutItemsCurrent;
                // The item range is found in layout indices against BoundsContent, with the same
                // ContentOffset that GetItemBounds applies.
                itemRange = layoutItems.GetVisibleRange(visibleItems, BoundsContent, ContentOffset, itemFirst, itemLast);
                if (!itemRange.IsEmpty)
                {
                    Graphics graphics = CachedGraphics;
                    ImageList imageList = ImageListCurrent;
                    // The selectable range is built from selection indices, not layout indices,
                    // because HitTestItem searches selectableItems with it. For example, visible
                    // items whose selectable entries have selection indices 7, 8 and 10 give the
                    // range 7..10.
                    int selectableMin = int.MaxValue;
                    int selectableMax = int.MinValue;
                    bool selectableFound = false;
                    for (int indexItem = itemRange.Start; indexItem <= itemRange.End; indexItem++)
                    {
                        BetterListViewItem item = visibleItems[indexItem];
                        // Items are measured lazily, only once they enter the visible range, and
                        // then move on to the Measure state.
                        if (((IBetterListViewStateElement)item).State == ElementState.NeedsMeasure)
                        {
                            bool showCheckBox = item.CheckBoxAppearance != BetterListViewCheckBoxAppearance.Hide;
                            // The expand flags both need ShowItemExpandButtons. The first also
                            // needs expandButtonsEnabled, and the second also needs
                            // AllowShowExpandButton and at least one child item. Both check-box
                            // flags need CheckBoxesVisible, and the first accepts CheckBoxesAlign
                            // in place of a non-hidden check-box appearance.
                            layoutItems.MeasureItem(item, graphics, imageList, columnHeaders, FullRowSelect, expandButtonsEnabled && ShowItemExpandButtons, ShowItemExpandButtons && item.AllowShowExpandButton && item.ChildItems.Count != 0, CheckBoxesVisible && (CheckBoxesAlign || showCheckBox), CheckBoxesVisible && showCheckBox, GroupLayoutPadding, itemLayout, levelOffsets);
                            ((IBetterListViewStateElement)item).SetState(BetterListViewElementState.Measure);
                        }
                        // An item waiting for layout becomes Display once it is inside the visible
                        // range, which lets GetItemBounds return its bounds.
                        if (((IBetterListViewStateElement)item).State == ElementState.NeedsLayout)
                            ((IBetterListViewStateElement)item).SetState(BetterListViewElementState.Display);
                        if (item.IsSelectable)
                        {
                            int selectionIndex = ((IBetterListViewLayoutElementSelectable)item).SelectionIndex;
                            selectableMin = Math.Min(selectableMin, selectionIndex);
                            selectableMax = Math.Max(selectableMax, selectionIndex);
                            selectableFound = true;
                        }
                    }
                    // If no item in the visible range is selectable, the range is empty, and
                    // selectable-only hit tests then return no item.
                    selectableItemRange = selectableFound ? new AnchorState(selectableMin, selectableMax) : AnchorState.Empty;
                }
                else
                    selectableItemRange = AnchorState.Empty;
            }
            else
            {
                itemRange = AnchorState.Empty;
                selectableItemRange = AnchorState.Empty;
            }

            // Groups follow the same anchor, clamp and hide steps as items. They are never
            // measured here; a visible group only moves from NeedsLayout to Display.
            if (groups.Count != 0)
            {
                int groupFirst;
                int groupLast;
                if (groupRange.IsEmpty)
                {
                    groupFirst = 0;
                    groupLast = 0;
                }
                else
                {
                    groupFirst = Math.Min(Math.Max(groupRange.Start, 0), groups.Count - 1);
                    groupLast = Math.Min(Math.Max(groupRange.End, 0), groups.Count - 1);
                    for (int indexGroup = groupFirst; indexGroup <= groupLast; indexGroup++)
                        ((IBetterListViewStateElement)groups[indexGroup]).SetState(BetterListViewElementState.Hide);
                    if (groupFirst > groupLast)
                    {
                        int groupMiddle = (groupFirst + groupLast) >> 1;
                        groupFirst = groupMiddle;
                        groupLast = groupMiddle;
                    }
                }
                groupRange = new AnchorState(groupFirst, groupLast);
                groupRange = LayoutGroupsCurrent.GetVisibleRange(groups, BoundsContent, ContentOffset, groupFirst, groupLast);
                if (!groupRange.IsEmpty)
                {
                    for (int indexGroup = groupRange.Start; indexGroup <= groupRange.End; indexGroup++)
                    {
                        BetterListViewGroup group = groups[indexGroup];
                        if (((IBetterListViewStateElement)group).State == ElementState.NeedsLayout)
                            ((IBetterListViewStateElement)group).SetState(BetterListViewElementState.Display);
                    }
                }
            }
            else
                groupRange = AnchorState.Empty;

            // The cached element lists are dropped after the ranges change, so they do not reflect
            // the old ranges.
            cachedColumnHeaders = null;
            cachedGroups = null;
            cachedItems = null;
            // The hit test is refreshed last, because the element under the mouse may have changed
            // with the new ranges.
            UpdateHitTest(HitTest());
        }
        #endregion
    }
}
