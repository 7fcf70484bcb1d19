/*
 * Adds clearing, sorting, checkbox toggling and keyboard handling to the list view control. The
 * public Sort overloads and the column-toggle helper go through ApplySort, which raises a
 * cancelable before-sort event, edits the shared sortList and then calls RebuildSort. RebuildSort
 * loads that list into the shared itemComparer and then either only re-measures (virtual sort or
 * no items) or sorts nested collections depth first and then the top level. Keyboard checking
 * happens in two phases: Space on key down only records a pending toggle in the interaction state,
 * and the matching key up applies it through ChangeCheckState.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
    public partial class BetterListView : BetterListViewBase, IEnumerable<BetterListViewItem>
    {
        #region Publics
        #region Methods
        /// <summary>
        /// <para>Removes all items and columns from the control.</para>
        /// </summary>
        /// <remarks>
        /// Calling this method is equivalent to calling the <see cref="Clear(bool)"/> method with false
        /// for <paramref name="itemsOnly"/>.
        /// </remarks>
        public void Clear()
        {
            Clear(false);
        }

        /// <summary>
        /// <para>Removes all items and, optionally, all columns from the control.</para>
        /// </summary>
        /// <param name="itemsOnly">
        /// true to only remove all items from the control; false to remove all items and columns from the control.
        /// </param>
        public void Clear(bool itemsOnly)
        {
            // The try/finally keeps BeginUpdate and EndUpdate paired, so updating resumes even if
            // one of the collection Clear calls throws.
            try
            {
                BeginUpdate();

                // Columns and groups are cleared before the items; with itemsOnly true both are
                // kept and only the item collection is emptied.
                if (!itemsOnly)
                {
                    Columns.Clear();
                    Groups.Clear();
                }

                Items.Clear();
            }
            finally
            {
                EndUpdate();
            }
        }

        /// <overloads>
        /// <para>Sorts the items of the control.</para>
        /// </overloads>
        /// <summary>
        /// <para>Sorts the items of the control using the specified sort criteria.</para>
        /// </summary>
        public void Sort()
        {
            // Re-applies the current sortList without changing it; forceUpdate true is passed to
            // the comparer's SetSortList, and the after-sort event reports columnClicked as false.
            RebuildSort(false, true);
        }

        /// <summary>
        /// <para>Sorts the items of the control by the specified column.</para>
        /// </summary>
        /// <param name="columnIndex">The zero based index of the column by which items are sorted.</param>
        public void Sort(int columnIndex)
        {
            // Both guards run before Columns is indexed; an empty Columns collection fails the
            // first assert instead of reaching a range check of 0 to -1.
            ArgumentGuard.Assert(Columns.Count != 0, ResourceStrings.Get(12786));
            ArgumentGuard.Range(columnIndex, 0, Columns.Count - 1, ResourceStrings.Get(27860));

            // The direction comes from the column's current SortOrder: any value other than
            // Descending gives ascending, so only a descending column stays descending.
            // ToggleSortColumn uses the opposite test and flips the direction instead.
            var ascendingOrder = Columns[columnIndex].SortOrder != BetterListViewSortOrder.Descending;
            // With no options ApplySort goes through sortList.Set for this column. It returns
            // early if a BeforeItemSort handler cancels, but RefreshView runs either way.
            ApplySort(columnIndex, BetterListViewSortOptions.None, ascendingOrder);
            RefreshView();
        }

        /// <summary>
        /// <para>Sorts the items of the control by the specified column using the specified sort order.</para>
        /// </summary>
        /// <param name="columnIndex">The zero based index of the column by which items are sorted.</param>
        /// <param name="ascendingOrder">True to if column should be sorted ascending, otherwise false.</param>
        public void Sort(int columnIndex, bool ascendingOrder)
        {
            ArgumentGuard.Assert(Columns.Count != 0, ResourceStrings.Get(12786));

            ArgumentGuard.Range(columnIndex, 0, Columns.Count - 1, ResourceStrings.Get(27860));
            // Same path as the one-argument overload, except that the caller chooses the direction
            // instead of it being derived from the column's SortOrder.
            ApplySort(columnIndex, BetterListViewSortOptions.None, ascendingOrder);
            RefreshView();
        }

        /// <summary>
        /// <para>Resets a previously made sort order.</para>
        /// </summary>
        public void Unsort()
        {
            // Only the sort criteria are cleared, the headers (sort glyphs) measured again and a
            // redraw requested. RebuildSort is not called.
            sortList.Clear();
            Invalidate(BetterListViewInvalidationLevel.MeasureElements, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
            RefreshView();
        }
        #endregion
        #endregion

        #region Overrides
        #region Methods
        /// <summary>
        /// Raises ItemActivate with the Accessibility source; the guards reject a null item or one
        /// whose ListView is another control before any event is raised.
        /// </summary>
        protected internal void DoDefaultAction(BetterListViewItem item)
        {
            ArgumentGuard.NotNull(item, ResourceStrings.Get(31407));
            ArgumentGuard.Assert(object.ReferenceEquals(item.ListView, this), ResourceStrings.Get(12778));

            OnItemActivate(new BetterListViewItemActivateEventArgs(item, BetterListViewItemActivationSource.Accessibility));
        }
        #endregion
        #endregion

        #region Privates
        #region Methods
        /// <summary>
        /// A group header takes keyboard focus only when groups are shown, GroupHeaderBehavior
        /// includes KeyboardFocus, and the group is not the default group while its header is
        /// hidden. The first failing check returns false.
        /// </summary>
        private bool IsGroupHeaderFocusable(BetterListViewGroup group)
        {
            if (!ShowGroups)
            {
                return false;
            }

            // Bitwise test, because GroupHeaderBehavior can combine several flags and
            // KeyboardFocus must be among them.
            if ((GroupHeaderBehavior & BetterListViewGroupHeaderBehavior.KeyboardFocus) != BetterListViewGroupHeaderBehavior.KeyboardFocus)
            {
                return false;
            }

            if (object.ReferenceEquals(group, defaultGroup) && !ShowDefaultGroupHeader)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gives the state that one toggle moves to. With canBeIndeterminate the cycle runs Checked
        /// to Indeterminate to Unchecked to Checked. Without it, Checked becomes Unchecked and
        /// anything else, Indeterminate included, becomes Checked.
        /// </summary>
        private static CheckState GetNextCheckState(CheckState checkState, bool canBeIndeterminate)
        {
            if (canBeIndeterminate)
            {
                switch (checkState)
                {
                    case CheckState.Checked:
                        return CheckState.Indeterminate;

                    case CheckState.Indeterminate:
                        return CheckState.Unchecked;

                    case CheckState.Unchecked:
                        return CheckState.Checked;
                }
            }
            else if (checkState == CheckState.Checked)
            {
                return CheckState.Unchecked;
            }

            // Reached in two-state mode for any state other than Checked, and in three-state mode
            // only for a value outside the three named states.
            return CheckState.Checked;
        }

        /// <summary>
        /// Sorts depth first: each item's children are sorted before the collection that holds
        /// them. Recursion enters only items that allow child sorting and have children, so
        /// AllowSortChildItems false leaves that item's whole subtree unsorted.
        /// </summary>
        private static void SortChildItems(BetterListViewItemCollection items, BetterListViewItemComparer comparer)
        {
            foreach (BetterListViewItem item in items)
            {
                if (item.AllowSortChildItems && item.ChildItems.Count != 0)
                {
                    SortChildItems(item.ChildItems, comparer);
                }
            }

            // Only collections with an Owner are sorted here; RebuildSort sorts its top-level
            // Items itself after this call returns.
            if (items.Owner != null)
            {
                items.Sort(comparer);
            }
        }

        /// <summary>
        /// Performs one user check action. A sender with a non-zero index is a sub-item checkbox,
        /// and only its item is affected; index zero means the item checkbox, applied to the
        /// checkable items in itemsEnumerable. Raises the cancelable ItemCheck, applies the new
        /// state, then raises CheckedItemsChanged.
        /// </summary>
        private void ChangeCheckState(BetterListViewSubItem sender, IEnumerable<BetterListViewItem> itemsEnumerable, BetterListViewCheckStateChangeMode mode)
        {
            BetterListViewItem actionItem = sender.Item;

            var senderIsSubItem = sender.Index != 0;

            BetterListViewItemCollection items = new BetterListViewItemCollection();

            if (senderIsSubItem)
            {
                items.Add(actionItem);
            }
            else
            {
                foreach (BetterListViewItem item in itemsEnumerable)
                {
                    // Items without a checkbox, or with checking disabled, are filtered out; if
                    // none remain the action ends without raising any event.
                    if (item.CheckBoxAppearance != BetterListViewCheckBoxAppearance.None && item.CheckEnabled)
                    {
                        items.Add(item);
                    }
                }

                if (items.Count == 0)
                {
                    return;
                }
            }

            // Sort items to comply with the desired step order
            items.Sort(ItemComparers.Default);

            // Compute user checkbox action (CheckState)
            CheckState sourceCheckState, newCheckState;
            BetterListViewCheckBoxAppearance sourceCheckBoxAppearance;

            if (senderIsSubItem)
            {
                sourceCheckState = sender.CheckState;
                sourceCheckBoxAppearance = sender.CheckBoxAppearance;
            }
            else
            {
                sourceCheckState = actionItem.CheckState;
                sourceCheckBoxAppearance = actionItem.CheckBoxAppearance;
            }

            // Every target gets one new state, derived from the sender's state rather than each
            // item's own. Three-state cycling applies only in ThreeState mode with a real CheckBox
            // appearance: a Checked item then becomes Indeterminate, while in two-state mode it
            // becomes Unchecked.
            newCheckState = GetNextCheckState(sourceCheckState, CheckBoxes == BetterListViewCheckBoxes.ThreeState && sourceCheckBoxAppearance == BetterListViewCheckBoxAppearance.CheckBox);

            // Determine the next check state for each item being operated on
            List<CheckState> originalCheckState = new List<CheckState>();    // BetterListViewItemCheckEventArgs.CurrentValue

            // For an item checkbox under GroupItemCheck this holds one state per item, in the
            // sorted order of items. Otherwise it holds only the sender's state, even when items
            // has several entries.
            if (!senderIsSubItem && GroupItemCheck)
            {
                foreach (BetterListViewItem item in items)
                {
                    originalCheckState.Add(item.CheckState);
                }
            }
            else
            {
                originalCheckState.Add(sourceCheckState);
            }

            BetterListViewItemCheckEventArgs e = new BetterListViewItemCheckEventArgs(actionItem, sender, items, originalCheckState.AsReadOnly(), newCheckState, mode);
            OnItemCheck(e);

            // A cancelling handler stops the action before any state changes, so
            // CheckedItemsChanged is not raised either.
            if (e.Cancel)
            {
                return;
            }

            try
            {
                // Suspends Draw
                BeginUpdate();

                // Without GroupItemCheck only actionItem changes, even when items holds several
                // entries.
                if (senderIsSubItem)
                {
                    sender.SetCheckState(newCheckState, mode, false);
                }
                else if (GroupItemCheck)
                {
                    foreach (var item in items)
                    {
                        item.SetCheckState(newCheckState, mode, false);
                    }
                }
                else
                {
                    actionItem.SetCheckState(newCheckState, mode, false);
                }

                // Hit-test state is recomputed inside the update block, before EndUpdate(true)
                // flushes the pending update.
                UpdateHitTest(HitTest());
            }
            finally
            {
                // Resume Draw and execute update.
                EndUpdate(true);
            }

            // Raised only after EndUpdate, so handlers see the control with the new states already
            // applied.
            OnCheckedItemsChanged(new BetterListViewCheckedItemsChangedEventArgs(actionItem, sender, items, originalCheckState.AsReadOnly(), newCheckState, mode));
        }

        /// <summary>
        /// Reverses the column's current direction: an Ascending column sorts descending, and any
        /// other SortOrder sorts ascending. The options are forwarded so that the caller can add,
        /// remove or replace sort columns.
        /// </summary>
        private void ToggleSortColumn(int columnIndex, BetterListViewSortOptions options)
        {
            ArgumentGuard.Assert(Columns.Count != 0, ResourceStrings.Get(12786));
            ArgumentGuard.Range(columnIndex, 0, Columns.Count - 1, ResourceStrings.Get(27860));

            var ascending = Columns[columnIndex].SortOrder != BetterListViewSortOrder.Ascending;
            ApplySort(columnIndex, options, ascending);
        }

        private void ApplySort(int columnIndex, BetterListViewSortOptions options, bool ascending)
        {
            // Each flag is tested as a full bit mask. If both Add and Remove are set, Add wins
            // because it is checked first; with neither set, sortList.Set is used.
            var add = (options & BetterListViewSortOptions.AddSortingColumn) == BetterListViewSortOptions.AddSortingColumn;
            var remove = (options & BetterListViewSortOptions.RemoveColumn) == BetterListViewSortOptions.RemoveColumn;
            var clicked = (options & BetterListViewSortOptions.ColumnClicked) == BetterListViewSortOptions.ColumnClicked;

            // Raise event                        
            BetterListViewBeforeItemSortEventArgs e = new BetterListViewBeforeItemSortEventArgs(sortList, clicked);
            // Handlers see sortList before it is modified. Cancelling skips both the list change
            // and RebuildSort, so no after-sort event is raised.
            OnBeforeItemSort(e);

            if (e.Cancel)
            {
                return;
            }

            // Use specified option            
            if (add)
            {
                sortList.Add(columnIndex, ascending);
            }
            else if (remove)
            {
                sortList.Remove(columnIndex);
            }
            else
            {
                sortList.Set(columnIndex, ascending);
            }

            // forceUpdate is false on this path, unlike the public parameterless Sort, which
            // passes true.
            RebuildSort(clicked, false);
        }

        /// <summary>
        /// Loads sortList and the current Columns into the shared itemComparer, then applies it.
        /// With SortVirtual set, or an empty list, no items are reordered; only the columns area is
        /// re-measured and redrawn. Otherwise nested collections are sorted inside an update block
        /// and the top level afterwards. AfterItemSort is raised in both cases.
        /// </summary>
        private void RebuildSort(bool columnClicked, bool forceUpdate)
        {
            BetterListViewItemComparer comparer = itemComparer;
            comparer.SetSortList(this.sortList, Columns, forceUpdate);

            if (SortVirtual || Items.Count == 0)
            {
                Invalidate(BetterListViewInvalidationLevel.MeasureElements, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw, ColumnsArea);

                RefreshView();
            }
            else
            {
                // Note itemComparer.SetSortList(...) before recursive sort              
                try
                {
                    BeginUpdate();
                    SortChildItems(this.Items, comparer);
                }
                finally
                {
                    EndUpdate(true);
                }

                // The top-level sort runs after EndUpdate(true), outside the update block that
                // wraps the nested sorts.
                Items.Sort(comparer);
            }

            // Raise event
            OnAfterItemSort(new BetterListViewAfterItemSortEventArgs(columnClicked, this.sortList));
        }

        /// <summary>
        /// Decides whether typed characters go to search. Search must be enabled. With
        /// case-sensitive search Shift is also allowed, since it produces upper-case letters;
        /// otherwise any modifier, Shift included, blocks it. For example, Shift+A searches only
        /// when CaseSensitive is set.
        /// </summary>
        private bool CanTypeToSearch
        {
            get
            {
                if (this.SearchSettings.Mode == BetterListViewSearchMode.Disabled)
                {
                    return false;
                }

                if ((this.SearchSettings.Options & BetterListViewSearchOptions.CaseSensitive) == BetterListViewSearchOptions.CaseSensitive)
                {
                    return ModifierKeys == Keys.None || ModifierKeys == Keys.Shift;
                }

                return ModifierKeys == Keys.None;
            }
        }
        #endregion
        #endregion
        #region Overrides
        #region Methods        
        /// <summary>
        /// <para>Determines whether the specified character is handled by this control.</para>
        /// </summary>
        /// <param name="charCode">
        /// The character code to compare.
        /// </param>
        protected override bool IsInputChar(char charCode)
        {
            // While not updating and search typing is allowed, characters count as input, so they
            // reach OnKeyPress instead of being treated as dialog characters.
            return !IsUpdating && CanTypeToSearch;
        }

        /// <summary>
        /// <para>Handles character input events to this control.</para>
        /// </summary>
        /// <param name="e">
        /// A <see cref="KeyPressEventArgs"/> that contains the event data.
        /// </param>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Key presses are ignored while updating or read-only, but base.OnKeyPress still runs,
            // so KeyPress subscribers are notified regardless.
            if (!IsUpdating)
            {
                // HandleSearchKey returns true when it used the character; only then is the event
                // marked handled and the view refreshed.
                if (!ReadOnly && CanTypeToSearch && HandleSearchKey(e.KeyChar))
                {
                    e.Handled = true;
                    RefreshView();
                }
            }

            base.OnKeyPress(e);
        }

        /// <summary>
        /// Works on local copies of interaction state, focus and selection. The key handlers change
        /// these copies, and they are written back together at the end. Updating and read-only mode
        /// skip all of this but still call base.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            bool callBase = true;

            if (!IsUpdating)
            {
                if (!ReadOnly)
                {
                    // Returning here also skips base.OnKeyDown, so KeyDown subscribers never see
                    // an event that is already marked handled.
                    if (e.Handled)
                    {
                        return;
                    }

                    InteractionState state = SelectionState;
                    SelectionTarget focus = CurrentFocus;
                    SelectionSnapshot selection = CurrentSelection;

                    // Escape during column reorder cancels it, and callBase false keeps
                    // base.OnKeyDown from also seeing this Escape.
                    if (state.State == BetterListViewState.ColumnReorder && e.KeyCode == Keys.Escape)
                    {
                        callBase = false;
                        e.Handled = true;
                        e.SuppressKeyPress = true;
                        state.State = BetterListViewState.Normal;
                        ResetCursor();
                    }

                    // A pending keyboard check survives only while the key going down is Space;
                    // any other key, or any key during a pending mouse check, drops it. The &&
                    // binds tighter than the ||.
                    if (state.State == BetterListViewState.ItemBeforeCheckKeyboard && e.KeyCode != Keys.Space || state.State == BetterListViewState.ItemBeforeCheckMouse)
                    {
                        state.State = BetterListViewState.Normal;
                    }

                    bool control = e.Control;
                    bool shift = e.Shift;
                    bool alt = e.Alt;

                    // Page and Home/End keys only compute a new focus target here; selection and
                    // scrolling happen in the shared block after the key dispatch.
                    if (e.KeyCode == Keys.PageUp)
                    {
                        focus = GetNavigationTarget(focus, BetterListViewTargetElement.PageUp);
                        e.Handled = true;
                    }
                    else if (e.KeyCode == Keys.PageDown)
                    {
                        focus = GetNavigationTarget(focus, BetterListViewTargetElement.PageDown);
                        e.Handled = true;
                    }
                    else if (e.KeyCode == Keys.Home)
                    {
                        focus = GetNavigationTarget(focus, BetterListViewTargetElement.Home);
                        e.Handled = true;
                    }
                    else if (e.KeyCode == Keys.End)
                    {
                        focus = GetNavigationTarget(focus, BetterListViewTargetElement.End);
                        e.Handled = true;
                    }
                    else if (e.KeyCode == Keys.Apps || e.KeyData == (Keys.F10 | Keys.Shift) || e.KeyData == (Keys.F10 | Keys.Shift | Keys.Control))
                    {
                        if (SelectedItemKeys.Count != 0)
                        {
                            if (ContextMenuStripItems != null)
                            {
                                e.Handled = true;

                                Point menuLocation;

                                switch (ContextMenuStripPlacement)
                                {
                                    case BetterListViewContextMenuPlacement.Default:
                                    case BetterListViewContextMenuPlacement.Explorer:
                                        // Picks the selected item that anchors the menu. It scores
                                        // 2 when fully inside the content area, 1 when partly
                                        // visible and 0 otherwise; the highest score wins, and
                                        // ties go to the lower address. Starting at -1 makes the
                                        // first item always win, so bestBounds is set, because at
                                        // least one item is selected.
                                        int bestVisibility = -1;
                                        BetterListViewAddress bestAddress = null;
                                        BetterListViewItemBounds bestBounds = null;
                                        Rectangle boundsContent = BoundsContent;
                                        Point offset = ContentOffset;

                                        foreach (BetterListViewItem item in SelectedItemKeys)
                                        {
                                            // The layout bounds are cloned before Offset so the
                                            // stored layout is not shifted. Offsetting by
                                            // ContentOffset puts them in the same space as
                                            // BoundsContent for the comparisons.
                                            BetterListViewItemBounds itemBounds = (BetterListViewItemBounds)((IBetterListViewLayoutElementDisplayable)item).LayoutBounds.Clone();
                                            itemBounds.Offset(offset);

                                            int visibility;

                                            if (boundsContent.Contains(itemBounds.BoundsSelection))
                                            {
                                                visibility = 2;
                                            }
                                            else if (boundsContent.IntersectsWith(itemBounds.BoundsSelection))
                                            {
                                                visibility = 1;
                                            }
                                            else
                                            {
                                                visibility = 0;
                                            }

                                            if (visibility > bestVisibility)
                                            {
                                                bestVisibility = visibility;
                                                bestAddress = item.Address;
                                                bestBounds = itemBounds;
                                            }
                                            else if (visibility == bestVisibility)
                                            {
                                                BetterListViewAddress address = item.Address;

                                                if (address < bestAddress)
                                                {
                                                    bestAddress = address;
                                                    bestBounds = itemBounds;
                                                }
                                            }
                                        }

                                        // Explorer placement anchors at the centre of the first
                                        // sub-item's image frame, falling back to its text, then
                                        // its cell, then the selection bounds, whichever first has
                                        // a non-empty size. Default placement uses the bottom-left
                                        // corner of the selection bounds.
                                        if (ContextMenuStripPlacement == BetterListViewContextMenuPlacement.Explorer)
                                        {
                                            Rectangle anchorBounds;

                                            if (!bestBounds.SubItemBounds[0].BoundsImageFrame.Size.IsEmpty)
                                            {
                                                anchorBounds = bestBounds.SubItemBounds[0].BoundsImageFrame;
                                            }
                                            else if (!bestBounds.SubItemBounds[0].BoundsText.Size.IsEmpty)
                                            {
                                                anchorBounds = bestBounds.SubItemBounds[0].BoundsText;
                                            }
                                            else if (!bestBounds.SubItemBounds[0].BoundsCell.Size.IsEmpty)
                                            {
                                                anchorBounds = bestBounds.SubItemBounds[0].BoundsCell;
                                            }
                                            else
                                            {
                                                anchorBounds = bestBounds.BoundsSelection;
                                            }

                                            // Halving is done by a right shift: for left 10 and
                                            // width 31, x = 10 + 15 = 25.
                                            menuLocation = new Point(anchorBounds.Left + (anchorBounds.Width >> 1), anchorBounds.Top + (anchorBounds.Height >> 1));
                                        }
                                        else
                                        {
                                            menuLocation = new Point(bestBounds.BoundsSelection.Left, bestBounds.BoundsSelection.Bottom);
                                        }

                                        // Clamps the point into the content rectangle; Right and
                                        // Bottom are exclusive, hence the -1. For example, content
                                        // spanning 0 to 200 turns an x of 250 into 199. Only after
                                        // clamping is the point converted to screen coordinates.
                                        menuLocation = new Point(
                                            Math.Min(Math.Max(menuLocation.X, boundsContent.Left), boundsContent.Right - 1),
                                            Math.Min(Math.Max(menuLocation.Y, boundsContent.Top), boundsContent.Bottom - 1));

                                        menuLocation = PointToScreen(menuLocation);
                                        break;

                                    case BetterListViewContextMenuPlacement.Mouse:
                                        menuLocation = MousePosition;
                                        break;

                                    case BetterListViewContextMenuPlacement.TopLeft:
                                        menuLocation = PointToScreen(BoundsContent.Location);
                                        break;

                                    default:
                                        // An unknown placement value throws instead of showing the
                                        // menu at some arbitrary point.
                                        throw new ApplicationException(string.Format(ResourceStrings.Get(12727), ContextMenuStripPlacement));
                                }

                                ShowContextMenu(ContextMenuStripItems, menuLocation, ContextMenuStripPlacement);
                            }
                        }
                        else if (ContextMenuStrip != null)
                        {
                            e.Handled = true;

                            Point menuLocation;

                            switch (ContextMenuStripPlacement)
                            {
                                // With no selection there is no item to anchor to, so Default and
                                // Explorer both use the top-left of the content area.
                                case BetterListViewContextMenuPlacement.Default:
                                case BetterListViewContextMenuPlacement.Explorer:
                                case BetterListViewContextMenuPlacement.TopLeft:
                                    menuLocation = PointToScreen(BoundsContent.Location);
                                    break;

                                case BetterListViewContextMenuPlacement.Mouse:
                                    menuLocation = MousePosition;
                                    break;

                                default:
                                    throw new ApplicationException(string.Format(ResourceStrings.Get(12727), ContextMenuStripPlacement));
                            }

                            ShowContextMenu(ContextMenuStrip, menuLocation, ContextMenuStripPlacement);
                        }
                    }
                    else if (e.KeyCode == Keys.Enter)
                    {
                        // Enter activates the focused item inside an update block. The local
                        // state, focus and selection are then re-read, because handlers may have
                        // changed them and the final write-back would otherwise restore the old
                        // values.
                        if (FocusedItem != null)
                        {
                            BetterListViewItemActivateEventArgs activateArgs = new BetterListViewItemActivateEventArgs(FocusedItem, BetterListViewItemActivationSource.Keyboard);

                            try
                            {
                                BeginUpdate();
                                OnItemActivate(activateArgs);
                            }
                            finally
                            {
                                EndUpdate(true);
                            }

                            state = SelectionState;
                            focus = CurrentFocus;
                            selection = CurrentSelection;
                            e.Handled = true;
                        }
                    }
                    else if (e.KeyCode == Keys.F2 && (LabelEditActivation & BetterListViewLabelEditActivation.Keyboard) == BetterListViewLabelEditActivation.Keyboard)
                    {
                        // The local state is committed before editing starts and re-read
                        // afterwards, so the final SetSelectionState keeps any change the edit
                        // made.
                        SetSelectionState(state);

                        BetterListViewSubItem focusedSubItem = FocusedSubItem;

                        if (focusedSubItem != null)
                        {
                            BeginSubItemEdit(focusedSubItem, true);
                            state = SelectionState;
                            e.Handled = true;
                            e.SuppressKeyPress = true;
                        }
                    }
                    else if (e.KeyCode == Keys.Space && !alt)
                    {
                        // The Space target comes from focus: a non-zero ColumnIndex on a focused
                        // item means one of its sub-items.
                        BetterListViewItem item;
                        BetterListViewSubItem subItem;

                        if (!focus.IsEmpty)
                        {
                            item = focus.Element as BetterListViewItem;
                            subItem = item != null && focus.ColumnIndex != 0 ? item.SubItems[focus.ColumnIndex] : null;
                        }
                        else
                        {
                            item = null;
                            subItem = null;
                        }

                        bool canCheck;

                        if (subItem != null)
                        {
                            canCheck = subItem.CheckBoxAppearance != BetterListViewCheckBoxAppearance.None && subItem.CheckEnabled;
                        }
                        else
                        {
                            // Without a sub-item, checking is possible whenever checkboxes are not
                            // hidden; per-item conditions are tested further down.
                            canCheck = CheckBoxes != BetterListViewCheckBoxes.Hide;
                        }

                        // Search gets Space first; when HandleSearchKey accepts it, no checkbox or
                        // selection change follows.
                        if (HandleSearchKey(' '))
                        {
                            e.Handled = true;
                            e.SuppressKeyPress = true;
                        }
                        else if (canCheck && e.Modifiers == Keys.None)
                        {
                            BetterListViewReadOnlyItemSet itemSet = new BetterListViewReadOnlyItemSet();

                            if (subItem != null)
                            {
                                itemSet = new BetterListViewReadOnlyItemSet(new BetterListViewItem[] { item });
                            }
                            else
                            {
                                BetterListViewItemCollection checkableItems = new BetterListViewItemCollection();

                                foreach (BetterListViewItem selectedItem in SelectedItemKeys)
                                {
                                    if (selectedItem.CheckBoxAppearance != BetterListViewCheckBoxAppearance.None && selectedItem.CheckEnabled)
                                    {
                                        checkableItems.Add(selectedItem);
                                    }
                                }

                                checkableItems.Sort(ItemComparers.Default);

                                // With a focused item, the whole checkable selection is toggled
                                // only under GroupItemCheck and only if that selection contains
                                // the item; otherwise the focused item alone is toggled, provided
                                // it is checkable. With no focused item, the first checkable
                                // selected item in default order acts as the sender.
                                if (item != null)
                                {
                                    if (GroupItemCheck && checkableItems.Contains(item))
                                    {
                                        itemSet = new BetterListViewReadOnlyItemSet(checkableItems);
                                    }
                                    else if (item.CheckBoxAppearance != BetterListViewCheckBoxAppearance.None && item.CheckEnabled)
                                    {
                                        itemSet = new BetterListViewReadOnlyItemSet(new BetterListViewItem[] { item });
                                    }
                                }
                                else if (checkableItems.Count != 0)
                                {
                                    item = checkableItems[0];

                                    if (GroupItemCheck)
                                    {
                                        itemSet = new BetterListViewReadOnlyItemSet(checkableItems);
                                    }
                                    else
                                    {
                                        itemSet = new BetterListViewReadOnlyItemSet(new BetterListViewItem[] { item });
                                    }
                                }
                            }

                            // When no target was found, nothing pending is recorded and the event
                            // stays unhandled.
                            if (item != null && itemSet.Count != 0)
                            {
                                e.Handled = true;
                                e.SuppressKeyPress = true;
                                state.State = BetterListViewState.ItemBeforeCheckKeyboard;
                                state.CheckBox = new CheckBoxToggleState(subItem ?? item.SubItems[0], itemSet);
                            }
                        }
                        else if (!focus.IsEmpty && focus.Element is BetterListViewItem)
                        {
                            e.Handled = true;
                            e.SuppressKeyPress = true;
                            UpdateSelection(focus.Element, control, shift, SelectionFlags.ResetSearch, BetterListViewSelectionChangeMode.Keyboard, ref selection, ref focus);
                        }
                    }

                    // Runs for any key that moved focus. A plain or Shift move also updates the
                    // selection, while Ctrl without Shift moves focus only; in every case the new
                    // focus is scrolled into view.
                    if (!focus.IsEmpty && focus != CurrentFocus)
                    {
                        try
                        {
                            BeginUpdate();

                            if (!control || shift)
                            {
                                UpdateSelection(focus.Element, control, shift, SelectionFlags.UpdateFocus | SelectionFlags.ResetSearch, BetterListViewSelectionChangeMode.Keyboard, ref selection, ref focus);
                            }

                            EnsureSelectionVisible(focus, false);
                        }
                        finally
                        {
                            EndUpdate(true);
                        }
                    }

                    // Writes back interaction state, then focus, then selection, followed by hit
                    // testing and one refresh.
                    SetSelectionState(state);
                    SetFocusedElement(focus, BetterListViewSelectionChangeMode.Keyboard);
                    SetSelection(selection, BetterListViewSelectionChangeMode.Keyboard);
                    UpdateHitTest(HitTest());

                    RefreshView();
                }
            }

            if (callBase)
            {
                base.OnKeyDown(e);
            }
        }

        /// <summary>
        /// <para>Handles key release events to this control.</para>
        /// </summary>
        /// <param name="e">
        /// A <see cref="KeyEventArgs"/> that contains the event data.
        /// </param>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Completes the two-phase keyboard check that OnKeyDown starts.
            if (!IsUpdating)
            {
                if (!ReadOnly)
                {
                    InteractionState state = SelectionState;

                    if (state.State == BetterListViewState.ItemBeforeCheckKeyboard)
                    {
                        var pendingCheck = state.CheckBox;

                        // Releasing Space applies the pending toggle. Releasing any other key
                        // discards it, because the state is reset below in both cases.
                        if (e.KeyCode == Keys.Space)
                        {
                            // The targets are copied into a new collection, from which
                            // ChangeCheckState builds its own filtered list.
                            BetterListViewItemCollection items = new BetterListViewItemCollection();

                            foreach (BetterListViewItem item in pendingCheck.Items)
                            {
                                items.Add(item);
                            }

                            try
                            {
                                BeginUpdate();
                                // An ItemCheck handler can still cancel the change here; the
                                // pending state is cleared either way.
                                ChangeCheckState(pendingCheck.SubItem, items, BetterListViewCheckStateChangeMode.Keyboard);
                            }
                            finally
                            {
                                EndUpdate(true);
                            }

                            Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
                        }

                        state.State = BetterListViewState.Normal;
                        state.CheckBox = CheckBoxToggleState.Empty;
                    }

                    // The state is written back and hit testing refreshed even when no check was
                    // pending.
                    SetSelectionState(state);
                    UpdateHitTest(HitTest());

                    RefreshView();
                }
            }

            // base.OnKeyUp runs on every path, including while updating or in read-only mode.
            base.OnKeyUp(e);
        }
        #endregion
        #endregion
    }
}
