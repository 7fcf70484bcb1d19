/*
 * Hit-tests a client point against the list view and turns the result into drawing state for the
 * column header, item and group under it. HitTest() takes the current mouse position and passes it
 * on in client coordinates. HitTest(Point) first asks the layout which column header, item row,
 * hot item, sub-item and group lie under the point. It then ORs location flags into one
 * BetterListViewHitTestLocations value, testing finer parts against cloned layout bounds shifted
 * by ItemsOrigin or ContentOffset. The flags gathered so far are handed to GetColumnHeaderState,
 * GetItemStateInfo and GetGroupStateInfo, so the order of the sections decides which flags each
 * state builder sees. The file also holds the nesting counters that suppress selection-changed
 * handling and sorting, and the tool tip setup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Design;
using System.Runtime.ConstrainedExecution;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace ComponentOwl.BetterListView
{
    public partial class BetterListView : BetterListViewBase , IEnumerable<BetterListViewItem>
    {
        /// <summary>
        /// Builds one item's drawing state from SelectionState.State, input focus and the location
        /// flags passed in, and returns three parts. The first is item state flags. The second is
        /// the expand button state: the hot variant when ItemExpandButton is set, otherwise plain
        /// Expanded or Collapsed. The third is one CheckBoxState per sub-item. HitTest calls it
        /// with the flags collected up to the hot-item section.
        /// </summary>
        private BetterListViewItemStateInfo GetItemStateInfo(BetterListViewItem item,BetterListViewSubItem subItem,BetterListViewHitTestLocations hitTestLocations)
        {
            // Flags are ORed onto Normal, so an item can be Focused, Hot and Selected at once.
            BetterListViewItemState itemState = BetterListViewItemState.Normal;
            // The interaction state is read once and used for both the highlight and check box
            // decisions below.
            var state = SelectionState.State;
            // ReadOnly removes focus, hot and drop highlight only. Selection, expand button and
            // check box states are still produced below.
            if ( !ReadOnly )
            {
                // Item has input focus
                var focusTarget = CurrentFocus;
                // Focus counts only when the focused element is this exact item instance and the
                // control itself has focus. An empty focus target or a focused group gives null
                // here.
                var focusItem = !focusTarget.IsEmpty ? focusTarget.Element as BetterListViewItem : null;
                if ( ReferenceEquals(focusItem,item) && Focused )
                    itemState |= BetterListViewItemState.Focused;

                // Hot highlight
                if ( (hitTestLocations & BetterListViewHitTestLocations.ItemSelection) == BetterListViewHitTestLocations.ItemSelection && item.Enabled )
                {
                    // Hot needs the pointer inside the selection area, an enabled item, one of the
                    // listed idle or before-action states, and ItemHot in HotTracking. If the
                    // state is listed but ItemHot is off, the else branch still requires ItemDrag,
                    // so nothing is added. During ItemDrag the item instead gets DropHighlight
                    // when GetDropDisplayForItem returns Highlight.
                    if ( ( state == BetterListViewState.ItemBeforeCheckKeyboard || state == BetterListViewState.ItemBeforeCheckMouse ||
                         state == BetterListViewState.ItemBeforeSelection || state == BetterListViewState.ItemBeforeExpand ||
                         state == BetterListViewState.ItemSelection || state == BetterListViewState.Normal ) &&
                         (HotTracking & BetterListViewHotTracking.ItemHot) == BetterListViewHotTracking.ItemHot )
                        itemState |= BetterListViewItemState.Hot;
                    else if ( state == BetterListViewState.ItemDrag && GetDropDisplayForItem(item) == BetterListViewDragDropDisplay.Highlight )
                        itemState |= BetterListViewItemState.DropHighlight;
                }
            }

            // Item selected state
            var selItem = item.SelectableItem;
            // Selection is read from item.SelectableItem rather than from the item. A null
            // SelectableItem leaves the item unselected.
            if ( selItem != null && selItem.Selected )
                itemState |= BetterListViewItemState.Selected;

            // Item expand button state
            var itemExpandButtonState = ( hitTestLocations & BetterListViewHitTestLocations.ItemExpandButton ) == BetterListViewHitTestLocations.ItemExpandButton ?
                ( item.IsExpanded ? BetterListViewItemExpandButtonState.ExpandedHot : BetterListViewItemExpandButtonState.CollapsedHot ) :
                ( item.IsExpanded ? BetterListViewItemExpandButtonState.Expanded : BetterListViewItemExpandButtonState.Collapsed );

            // Item sub-item checkboxes state
            var subItemCheckBoxStates = new CheckBoxState[item.SubItems.Count];
            // The array has one slot per sub-item. Slot 0 stands for the item's own check box, so
            // it uses item.CheckState and item.CheckEnabled instead of the sub-item's values.
            for ( var iSubItem = 0 ; iSubItem < item.SubItems.Count ; iSubItem++ )
            {
                // UncheckedNormal stays in place if the check state matches none of the switch
                // cases below.
                var checkBoxState = CheckBoxState.UncheckedNormal;

                var currentSubItem = item.SubItems[iSubItem];
                var itemCheckState = iSubItem == 0 ? item.CheckState : currentSubItem.CheckState;
                // A check box that is not enabled always takes a Disabled variant, whatever the
                // mouse or keyboard is doing.
                if ( iSubItem == 0 ? item.CheckEnabled : item.SubItems[iSubItem].CheckEnabled )
                {
                    // Determine item check box state
                    var hotSubItem = subItem ?? SelectionState.CheckBox.SubItem;
                    // The sub-item under the mouse is preferred. When there is none, the sub-item
                    // recorded in SelectionState.CheckBox is used, which keeps a check box pressed
                    // while keyboard checking is pending.
                    bool bMouseOverThisCheckBox;
                    bool bMousePressedThisCheckBox;
                    // Only the sub-item matching hotSubItem by reference can look hot or pressed.
                    // Every other check box in the row is drawn normal.
                    if ( ReferenceEquals(hotSubItem,currentSubItem) )
                    {
                        // In design mode or read-only mode check boxes never react to input.
                        if ( DesignMode || ReadOnly )
                        {
                            bMouseOverThisCheckBox = bMousePressedThisCheckBox = false;
                        }
                        else if ( state == BetterListViewState.ItemBeforeCheckKeyboard )
                        {
                            // A pending keyboard check shows both hot and pressed, provided the
                            // recorded check box belongs to this item.
                            bMouseOverThisCheckBox = bMousePressedThisCheckBox = ReferenceEquals(SelectionState.CheckBox.SubItem.Item,item);
                        }
                        else if ( state == BetterListViewState.ItemBeforeCheckMouse )
                        {
                            // A pending mouse check shows pressed only while the pointer is still
                            // over a check box. Moving off it while the button is held falls back
                            // to the normal look.
                            bMouseOverThisCheckBox = bMousePressedThisCheckBox = ReferenceEquals(SelectionState.CheckBox.SubItem.Item,item) && 
                                ( hitTestLocations & BetterListViewHitTestLocations.SubItemCheckBox ) == BetterListViewHitTestLocations.SubItemCheckBox;
                        }
                        else if ( state == BetterListViewState.Normal )
                        {
                            // With no interaction in progress, hovering the check box makes it hot
                            // but never pressed.
                            bMouseOverThisCheckBox = (hitTestLocations & BetterListViewHitTestLocations.SubItemCheckBox) == BetterListViewHitTestLocations.SubItemCheckBox;
                            bMousePressedThisCheckBox = false;
                        }
                        else
                            bMouseOverThisCheckBox = bMousePressedThisCheckBox = false;
                    }
                    else
                        bMouseOverThisCheckBox = bMousePressedThisCheckBox = false;
                    // Pressed outranks hot, and hot outranks normal. For example, a Checked box
                    // that is both hovered and pressed becomes CheckedPressed, and an
                    // Indeterminate box that is only hovered becomes MixedHot.
                    if ( bMousePressedThisCheckBox )
                    {
                        switch ( itemCheckState )
                        {
                            case CheckState.Checked:
                                checkBoxState = CheckBoxState.CheckedPressed;
                                break;

                            case CheckState.Indeterminate:
                                checkBoxState = CheckBoxState.MixedPressed;
                                break;

                            case CheckState.Unchecked:
                                checkBoxState = CheckBoxState.UncheckedPressed;
                                break;
                        }
                    }
                    else if ( bMouseOverThisCheckBox )
                    {
                        switch ( itemCheckState )
                        {
                            case CheckState.Checked:
                                checkBoxState = CheckBoxState.CheckedHot;
                                break;

                            case CheckState.Indeterminate:
                                checkBoxState = CheckBoxState.MixedHot;
                                break;

                            case CheckState.Unchecked:
                                checkBoxState = CheckBoxState.UncheckedHot;
                                break;
                        }
                    }
                    else
                    {
                        switch ( itemCheckState )
                        {
                            case CheckState.Checked:
                                checkBoxState = CheckBoxState.CheckedNormal;
                                break;

                            case CheckState.Indeterminate:
                                checkBoxState = CheckBoxState.MixedNormal;
                                break;

                            case CheckState.Unchecked:
                                checkBoxState = CheckBoxState.UncheckedNormal;
                                break;
                        }
                    }
                }
                else
                {
                    // The Disabled variant keeps the check value visible. Checked maps to
                    // CheckedDisabled and Indeterminate to MixedDisabled.
                    switch ( itemCheckState )
                    {
                        case CheckState.Checked:
                            checkBoxState = CheckBoxState.CheckedDisabled;
                            break;

                        case CheckState.Indeterminate:
                            checkBoxState = CheckBoxState.MixedDisabled;
                            break;

                        case CheckState.Unchecked:
                            checkBoxState = CheckBoxState.UncheckedDisabled;
                            break;
                    }
                }
                // Each slot is written once, in sub-item index order, so the array matches
                // item.SubItems position for position.
                subItemCheckBoxStates[iSubItem] = checkBoxState;
            }

            // Complete item state info
            return new BetterListViewItemStateInfo(itemState,itemExpandButtonState,subItemCheckBoxStates);
        }

        /// <summary>
        /// Builds a group's drawing state: Focused and Hot flags plus an expand button state. The
        /// button is pressed or hot only in GroupBeforeExpand, ItemDrag or Normal, and only with
        /// the pointer on it. Pressed needs Control.MouseButtons to equal exactly Left, so Left
        /// held together with another button shows hot. ReadOnly does not affect the button.
        /// </summary>
        private BetterListViewGroupStateInfo GetGroupStateInfo(BetterListViewGroup group,BetterListViewHitTestLocations hitTestLocations)
        {
            // Group flags accumulate on Normal, the same way item flags do.
            var groupState = BetterListViewGroupState.Normal;
            var state = SelectionState.State;
            if ( !ReadOnly )
            {
                var focusTarget = CurrentFocus;
                // As with items, focus needs this exact group instance as the focus element and
                // the control to have focus.
                var focusGroup = !focusTarget.IsEmpty ? focusTarget.Element as BetterListViewGroup : null;
                if ( ReferenceEquals(focusGroup,group) && Focused )
                    groupState |= BetterListViewGroupState.Focused;

                // MouseHighlight is suppressed during group drag&drop, because the placeholder is drawn independently of the group
                if ( ( state == BetterListViewState.GroupBeforeExpand || state == BetterListViewState.GroupBeforeSelection || state == BetterListViewState.Normal ) && (hitTestLocations & BetterListViewHitTestLocations.Group) == BetterListViewHitTestLocations.Group )
                {
                    // Hot needs both the MouseHighlight header behavior and GroupHot in
                    // HotTracking. Either option alone leaves the group unhighlighted.
                    if ( (GroupHeaderBehavior & BetterListViewGroupHeaderBehavior.MouseHighlight) == BetterListViewGroupHeaderBehavior.MouseHighlight && (HotTracking & BetterListViewHotTracking.GroupHot) == BetterListViewHotTracking.GroupHot )
                        groupState |= BetterListViewGroupState.Hot;
                }
            }

            // Group expand button state
            var groupExpandButtonState = ( state == BetterListViewState.GroupBeforeExpand || state == BetterListViewState.ItemDrag || state == BetterListViewState.Normal ) &&
                ( hitTestLocations & BetterListViewHitTestLocations.GroupExpandButton ) == BetterListViewHitTestLocations.GroupExpandButton ?
                ( Control.MouseButtons == MouseButtons.Left ?
                    ( group.IsExpanded ? BetterListViewGroupExpandButtonState.ExpandedPressed : BetterListViewGroupExpandButtonState.CollapsedPressed ) :
                    ( group.IsExpanded ? BetterListViewGroupExpandButtonState.ExpandedHot : BetterListViewGroupExpandButtonState.CollapsedHot ) ) :
                group.IsExpanded ? BetterListViewGroupExpandButtonState.ExpandedNormal : BetterListViewGroupExpandButtonState.CollapsedNormal;

            // Complete group state info
            return new BetterListViewGroupStateInfo(groupState,groupExpandButtonState);
        }

        /// <summary>
        /// Returns Empty for a disposed control before PointToClient is called. Otherwise it
        /// converts the screen position of the mouse to client coordinates and runs the full hit
        /// test.
        /// </summary>
        public BetterListViewHitTestInfo HitTest()
        {
            if ( IsDisposed )
                return BetterListViewHitTestInfo.Empty;
            return HitTest(PointToClient(Control.MousePosition));
        }

        /// <summary>
        /// Returns Empty while the control is updating or when the point lies outside
        /// ClientRectangle. Otherwise it gathers elements and location flags and packs them with
        /// the state infos into one BetterListViewHitTestInfo.
        /// </summary>
        public BetterListViewHitTestInfo HitTest(Point ptMouse)
        {
            if ( IsUpdating || !ClientRectangle.Contains(ptMouse) )
                return BetterListViewHitTestInfo.Empty;

            // If object no more valid just return nothing
            if ( IsDisposed )
                return BetterListViewHitTestInfo.Empty;

            // The state is read once, so the capture check and the column resize branch use the
            // same value.
            var state = SelectionState.State;

            // Check if any other window got mouse capture
            if ( state != BetterListViewState.ItemDrag )
            {
                // Outside an item drag, a nonzero capture handle that is not this control's Handle
                // makes the result Empty. No element then shows hover.
                var hWndCaptureHandle = GetCaptureHandle();
                if ( hWndCaptureHandle != IntPtr.Zero && hWndCaptureHandle != Handle )
                    return BetterListViewHitTestInfo.Empty;
            }

            // Initialize place holders for values to determine
            var hitTestInfoLocation = BetterListViewHitTestLocations.None;

            // Check for column underneath mouse
            BetterListViewColumnHeader columnHeader;
            BetterListViewHitPart colHitPart;
            // While a column resize is pending or in progress, the header is pinned to the one
            // being resized, with hit part Right. The pointer can then leave that header without
            // losing the resize target.
            if ( state == BetterListViewState.ColumnBeforeResize ||
                state == BetterListViewState.ColumnResize )
            {
                columnHeader = SelectionState.ColumnResize.ColumnHeader;
                colHitPart = BetterListViewHitPart.Right;
            }
            else
                GetColumnHeaderAt(ptMouse,true,out columnHeader,out colHitPart);

            // Check for item row underneath mouse
            BetterListViewItem visibleItem;
            BetterListViewHitPart visibleItemHitPart;
            // The same point is queried twice, with different second arguments. The first result,
            // visibleItem, supplies the expand button, image and text flags. The second, hotItem,
            // supplies the selection-area flag and the item state info.
            HitTestItem(ptMouse,false,false,out visibleItem,out visibleItemHitPart);

            // Check for hot item underneath mouse
            BetterListViewItem hotItem;
            BetterListViewHitPart hotItemHitPart;
            HitTestItem(ptMouse,true,false,out hotItem,out hotItemHitPart);

            // Check for sub-item underneath mouse
            BetterListViewSubItem subItem;
            BetterListViewHitPart subItemHitPart;
            // The sub-item is looked up on its own. Its owning item is reached later through
            // subItem.Item, not through visibleItem or hotItem.
            GetSubItemAt(ptMouse,out subItem,out subItemHitPart);

            // Check for group underneath mouse
            BetterListViewGroup group;
            BetterListViewHitPart groupHitPart;
            // A group is queried for every point. The ColumnArea and ContentArea flags that follow
            // are skipped when that area has zero width or height.
            GetGroupAt(ptMouse,out group,out groupHitPart);

            // Initialize state information
            var columnHeaderStateInfo = BetterListViewColumnHeaderStateInfo.Empty;
            var itemStateInfo = BetterListViewItemStateInfo.Empty;
            var groupStateInfo = BetterListViewGroupStateInfo.Empty;

            // Create local values for offsetting mouse pointer
            var itemsOrigin = ItemsOrigin;
            // Column header bounds are shifted by ItemsOrigin. Item, sub-item and group bounds are
            // shifted by ContentOffset. This brings the layout coordinates into the client
            // coordinates of ptMouse.
            var contentOffset = ContentOffset;

            // Get current layout
            var layoutItemsCurrent = LayoutItemsCurrent;

            // Determine location of hit test

            //   a) is over column area
            if ( ColumnsArea.Width != 0 && ColumnsArea.Height != 0 && ColumnsArea.Contains(ptMouse) )
                hitTestInfoLocation |= BetterListViewHitTestLocations.ColumnArea;

            //   b) is over content area
            if ( BoundsContent.Width != 0 && BoundsContent.Height != 0 && BoundsContent.Contains(ptMouse) )
                hitTestInfoLocation |= BetterListViewHitTestLocations.ContentArea;

            //   c) is over column header
            if ( columnHeader != null )
            {
                // The header flag is set before GetColumnHeaderState runs, so that call sees it
                // together with the part flags below.
                hitTestInfoLocation |= BetterListViewHitTestLocations.ColumnHeader;

                // The layout bounds are cloned before Offset, so shifting them here leaves the
                // stored layout unchanged for later hit tests and painting.
                var columnHeaderBounds = (BetterListViewColumnHeaderBounds)((IBetterListViewLayoutElementDisplayable)columnHeader).LayoutBounds.Clone();
                columnHeaderBounds.Offset(itemsOrigin);
                // Parts with an empty size are skipped, so an absent image, text or sort glyph can
                // never match. The border test has no size check.
                if ( !columnHeaderBounds.BoundsImage.Size.IsEmpty && columnHeaderBounds.BoundsImage.Contains(ptMouse) )
                    hitTestInfoLocation |= BetterListViewHitTestLocations.ColumnHeaderImage;
                if ( !columnHeaderBounds.BoundsText.Size.IsEmpty && columnHeaderBounds.BoundsText.Contains(ptMouse) )
                    hitTestInfoLocation |= BetterListViewHitTestLocations.ColumnHeaderText;
                if ( !columnHeaderBounds.BoundsSortGlyph.Size.IsEmpty && columnHeaderBounds.BoundsSortGlyph.Contains(ptMouse) )
                    hitTestInfoLocation |= BetterListViewHitTestLocations.ColumnHeaderSortGlyph;
                if ( columnHeaderBounds.BoundsBorder.Contains(ptMouse))
                    hitTestInfoLocation |= BetterListViewHitTestLocations.ColumnHeaderBorder;

                // Receives every flag set so far, including ColumnArea and ContentArea, but no
                // item, sub-item or group flags.
                columnHeaderStateInfo = GetColumnHeaderState(columnHeader,hitTestInfoLocation);
            }

            //   d) is over displayed item
            if ( visibleItem != null )
            {
                hitTestInfoLocation |= BetterListViewHitTestLocations.Item;

                var visibleItemBounds = (BetterListViewItemBounds)((IBetterListViewLayoutElementDisplayable)visibleItem).LayoutBounds.Clone();
                visibleItemBounds.Offset(contentOffset);

                // The expand button, image and text flags come from the visible item's bounds, not
                // from the hot item's.
                if ( !visibleItemBounds.BoundsExpandButton.Size.IsEmpty && visibleItemBounds.BoundsExpandButton.Contains(ptMouse) )
                    hitTestInfoLocation |= BetterListViewHitTestLocations.ItemExpandButton;

                // The item's own image and text are described by sub-item slot 0 of its bounds.
                var itemBoundsImage = visibleItemBounds.SubItemBounds[0].BoundsImage;
                if ( !itemBoundsImage.Size.IsEmpty && itemBoundsImage.Contains(ptMouse) )
                    hitTestInfoLocation |= BetterListViewHitTestLocations.ItemImage;

                var itemBoundsText = visibleItemBounds.SubItemBounds[0].BoundsText;
                var subItem0 = visibleItem.SubItems[0];
                // The text test is delegated to the sub-item's HitTest, with the cached graphics
                // and the layout's maximum line count for that sub-item. ItemText is set only when
                // ItemImage is not, so the image wins where the two overlap.
                if ( !itemBoundsText.Size.IsEmpty && subItem0.HitTest(CachedGraphics,layoutItemsCurrent.GetMaximumTextLines(subItem0),itemBoundsText,ptMouse) && ( hitTestInfoLocation & BetterListViewHitTestLocations.ItemImage ) != BetterListViewHitTestLocations.ItemImage )
                    hitTestInfoLocation |= BetterListViewHitTestLocations.ItemText;
            }

            //   e) is over hot item
            if ( hotItem != null )
            {
                // Item may already be set by the visible item. ORing it again is harmless.
                hitTestInfoLocation |= BetterListViewHitTestLocations.Item;

                var itemBounds = (BetterListViewItemBounds)((IBetterListViewLayoutElementDisplayable)hotItem).LayoutBounds.Clone();
                itemBounds.Offset(contentOffset);

                // ItemSelection comes from BoundsSelection. GetItemStateInfo needs it for the hot
                // and drop highlight decisions.
                if ( !itemBounds.BoundsSelection.Size.IsEmpty && itemBounds.BoundsSelection.Contains(ptMouse) )
                    hitTestInfoLocation |= BetterListViewHitTestLocations.ItemSelection;

                // The sub-item flags are added only after this call, so the state info is built
                // from the column, area and item flags gathered up to here.
                itemStateInfo = GetItemStateInfo(hotItem,subItem,hitTestInfoLocation);
            }

            //   f) is over sub-item
            if ( subItem != null )
            {
                hitTestInfoLocation |= BetterListViewHitTestLocations.SubItem;

                // The sub-item's bounds are taken from its owning item's layout at subItem.Index,
                // then cloned before being offset.
                var subItemBounds = (BetterListViewSubItemBounds)((BetterListViewItemBounds)((IBetterListViewLayoutElementDisplayable)subItem.Item).LayoutBounds).SubItemBounds[subItem.Index].Clone();
                subItemBounds.Offset(contentOffset);

                // For index 0 the check box appearance is read from visibleItem, otherwise from
                // the sub-item. An appearance of None suppresses the check box flag even when the
                // bounds contain the point.
                var checkBoxAppearance = subItem.Index == 0 ? visibleItem.CheckBoxAppearance : subItem.CheckBoxAppearance;
                if ( checkBoxAppearance != BetterListViewCheckBoxAppearance.None && !subItemBounds.BoundsCheckBox.Size.IsEmpty && subItemBounds.BoundsCheckBox.Contains(ptMouse) )
                    hitTestInfoLocation |= BetterListViewHitTestLocations.SubItemCheckBox;

                var subItemBoundsImage = subItemBounds.BoundsImage;
                if ( !subItemBoundsImage.Size.IsEmpty && subItemBoundsImage.Contains(ptMouse) )
                    hitTestInfoLocation |= BetterListViewHitTestLocations.SubItemImage;

                var subItemBoundsText = subItemBounds.BoundsText;
                // Text is tested through the sub-item's own HitTest, as for the item's text, and
                // is skipped when SubItemImage is already set.
                if ( !subItemBoundsText.Size.IsEmpty && subItem.HitTest(CachedGraphics,layoutItemsCurrent.GetMaximumTextLines(subItem),subItemBounds.BoundsText,ptMouse) && ( hitTestInfoLocation & BetterListViewHitTestLocations.SubItemImage ) != BetterListViewHitTestLocations.SubItemImage )
                    hitTestInfoLocation |= BetterListViewHitTestLocations.SubItemText;
            }

            //   g) is over group
            if ( group != null )
            {
                hitTestInfoLocation |= BetterListViewHitTestLocations.Group;

                var groupBounds = (BetterListViewGroupBounds)((IBetterListViewLayoutElementDisplayable)group).LayoutBounds.Clone();
                groupBounds.Offset(contentOffset);

                if ( !groupBounds.BoundsExpandButton.Size.IsEmpty && groupBounds.BoundsExpandButton.Contains(ptMouse) )
                    hitTestInfoLocation |= BetterListViewHitTestLocations.GroupExpandButton;

                if ( !groupBounds.BoundsImage.Size.IsEmpty && groupBounds.BoundsImage.Contains(ptMouse) )
                    hitTestInfoLocation |= BetterListViewHitTestLocations.GroupImage;

                // Only the horizontal span of the text bounds is tested. For example, with
                // BoundsText spanning X 20 to 120, any point in the group with X 50 gets
                // GroupText, whatever its Y.
                if ( !groupBounds.BoundsText.Size.IsEmpty && ptMouse.X >= groupBounds.BoundsText.Left && ptMouse.X < groupBounds.BoundsText.Right )
                    hitTestInfoLocation |= BetterListViewHitTestLocations.GroupText;

                // The group state sees every flag gathered so far, including GroupExpandButton,
                // which decides between the hot and pressed button variants.
                groupStateInfo = GetGroupStateInfo(group,hitTestInfoLocation);
            }

            // Return hit test info
            return new BetterListViewHitTestInfo(ptMouse,
                                                 hitTestInfoLocation,
                                                 columnHeaderStateInfo,
                                                 itemStateInfo,
                                                 groupStateInfo,
                                                 columnHeader,
                                                 colHitPart,
                                                 visibleItem,
                                                 visibleItemHitPart,
                                                 hotItem,
                                                 hotItemHitPart,
                                                 subItem,
                                                 subItemHitPart,
                                                 group,
                                                 groupHitPart);
        }

        /// <summary>
        /// Each call adds one nesting level to selectionChangedSuspendCount and must be paired with one
        /// ResumeSelectionChanged.
        /// </summary>
        public void SuppressSelectionChanged()
        {
            selectionChangedSuspendCount++;
        }

        /// <summary>
        /// Clamped at zero, so an unmatched resume leaves selectionChangedSuspendCount at 0 instead of going
        /// negative. A later suppress then still counts from 0.
        /// </summary>
        public void ResumeSelectionChanged()
        {
            selectionChangedSuspendCount = Math.Max(selectionChangedSuspendCount - 1,0);
        }

        /// <summary>
        /// Each call adds one level to sortSuspendCount. Sorting resumes only after the same number of
        /// ResumeSort calls.
        /// </summary>
        public void SuspendSort()
        {
            sortSuspendCount++;
        }

        /// <summary>
        /// Same as ResumeSort(false), so when this call brings the count to zero a pending sort is
        /// rebuilt.
        /// </summary>
        public void ResumeSort()
        {
            ResumeSort(false);
        }

        /// <summary>
        /// Suspensions nest through the sortSuspendCount counter. A resume at zero returns without
        /// change, and only the call that brings the count to zero can rebuild the sort. It does so
        /// only when suppressSort is false and sortList holds entries. For example, two SuspendSort
        /// calls give 2; the first resume leaves 1 and does nothing, and the second reaches 0 and
        /// rebuilds.
        /// </summary>
        public void ResumeSort(bool suppressSort)
        {
            if ( sortSuspendCount == 0 )
                return;
            sortSuspendCount--;
            if ( sortSuspendCount == 0 && !suppressSort && sortList.Count != 0 )
                RebuildSort(false,false);
        }

        /// <summary>
        /// Creates the tool tip with Tag set to ToolTipTarget.Empty and attaches the Draw and Popup
        /// handlers. Windows Forms raises Draw only when the tool tip's OwnerDraw is true.
        /// </summary>
        private void InitializeToolTip()
        {
            toolTip = new ToolTip
            {
                Tag = ToolTipTarget.Empty,
            };
            toolTip.Draw += HandleDrawToolTip;
            toolTip.Popup += HandlePopupToolTip;
        }
    }
}
