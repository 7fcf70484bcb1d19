/*
 * Turns keys into focus, selection, scroll and expand changes for the list, and starts and ends
 * label editing of sub-items. ProcessCmdKey handles the arrow keys itself. It may collapse or
 * expand a group or item, move focus between sub-item columns, move to a parent item or group, or
 * scroll horizontally. Otherwise it asks GetNavigationTarget, which hands off to
 * GetGroupNavigationTarget when a group header has focus and to GetItemNavigationTarget when an
 * item does. It works on local copies of the selection state, focus and selection, and writes them
 * back through SetSelectionState, SetSelection and SetFocusedElement before redrawing. Editing
 * goes through BeginSubItemEdit, which sets LabelEditInit and either starts the editor at once or
 * waits one double-click interval on a timer.
 */
namespace ComponentOwl.BetterListView
{
   using System;
   using System.Collections.Generic;
   using System.ComponentModel;
   using System.Diagnostics.CodeAnalysis;
   using System.Windows.Forms;
   using System.Collections;
   using System.ComponentModel.Design;

   public partial class BetterListView : BetterListViewBase, IEnumerable<BetterListViewItem>, IEnumerable
   {
      #region Protected methods

      /// <include file='doc/BetterListView.xml' path='docs/docpage[@file="BetterListView.xml"]/class[@name="BetterListView"]/member[@name="M:ProcessCmdKey(System.Windows.Forms.Message@,System.Windows.Forms.Keys)"]/*' />
      protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
      {
         // While a label editor is open, the method returns false at once without calling the
         // base. None of the navigation below runs, and the key is not consumed as a command key.
         if (this.SelectionState.State == BetterListViewState.LabelEdit)
         {
            return false;
         }

         // When the control is updating or read-only, nothing below runs and the key goes straight
         // to the base implementation at the end.
         if (!this.IsUpdating && !this.ReadOnly)
         {
            // These locals are changed freely by the key handling. They are written back together
            // at the end through SetSelectionState, SetSelection and SetFocusedElement, even when
            // no key was handled.
            var stateTemp = this.SelectionState;
            var focusedElementTemp = this.CurrentFocus;
            var selection = this.CurrentSelection;
            var showSubItem = false;

            // Any key other than Space moves the state out of ItemBeforeCheckKeyboard and back to
            // Normal, so only Space can act on that pending state.
            if (stateTemp.State == BetterListViewState.ItemBeforeCheckKeyboard && keyData != Keys.Space)
            {
               stateTemp.State = BetterListViewState.Normal;
            }

            var keyHandled = false;
            // Only the Shift and Control bits are stripped for keyCode. Alt stays in it, so Alt+Up
            // never equals Keys.Up and falls through unhandled. For example, Ctrl+Shift+Down gives
            // keyCode Down with both flags true.
            var ctrlPressed = (keyData & Keys.Control) == Keys.Control;
            var shiftPressed = (keyData & Keys.Shift) == Keys.Shift;
            var keyCode = keyData & (~Keys.Shift & ~Keys.Control);

            // With no items, no key is handled, but the state is still written back below and the
            // key then goes to the base implementation.
            if (this.Items.Count > 0)
            {
               // Handle arrow keys
               if (keyCode == Keys.Up)
               {
                  // Up and Down rely fully on GetNavigationTarget. showSubItem becomes true when
                  // the new target keeps a column above 0, so EnsureSelectionVisible scrolls to
                  // that sub-item rather than to the item's first column.
                  focusedElementTemp = this.GetNavigationTarget(focusedElementTemp, BetterListViewTargetElement.Up);
                  showSubItem = focusedElementTemp.ColumnIndex > 0;
                  keyHandled = true;
               }
               else if (keyCode == Keys.Down)
               {
                  focusedElementTemp = this.GetNavigationTarget(focusedElementTemp, BetterListViewTargetElement.Down);
                  showSubItem = focusedElementTemp.ColumnIndex > 0;
                  keyHandled = true;
               }
               else if (keyCode == Keys.Left)
               {
                  // Left tries these in order: collapse an expanded group, scroll left for a group
                  // in vertical group orientation, then (Details view only) move sub-item focus
                  // left, collapse an expanded item, go to the parent item, or go to the group or
                  // scroll. GetNavigationTarget with Left is the last resort.
                  var focusedGroup = focusedElementTemp.Element as BetterListViewGroup;

                  // A group collapses only when expand buttons are shown, the group layout allows
                  // expandable groups, the group allows its button, and it is currently expanded.
                  if (focusedGroup != null && this.ShowGroupExpandButtons && this.LayoutGroupsCurrent.AllowsExpandableGroups && focusedGroup.AllowShowExpandButton && focusedGroup.IsExpanded)
                  {
                     try
                     {
                        // BeginUpdate and EndUpdate(true) sit in try/finally so the pair stays
                        // balanced even if changing IsExpanded throws.
                        this.BeginUpdate();
                        focusedGroup.IsExpanded = false;
                     }
                     finally
                     {
                        this.EndUpdate(true);
                     }

                     keyHandled = true;
                  }

                  // Reached only when the group was not collapsed above. The key is consumed even
                  // when the scroll position is already at its minimum and nothing moves.
                  if (!keyHandled && focusedGroup != null && this.LayoutGroupsCurrent.OrientationVertical)
                  {
                     var prevPos = this.ScrollPositionHorizontal;
                     // Example: position 30, SmallChange 20 and Minimum 0 give Max(10, 0) = 10. At
                     // position 10 the result is 0. At 0 it stays 0, which equals prevPos, so no
                     // update is made.
                     var newPos = Math.Max(this.ScrollPositionHorizontal - this.HScrollBar.SmallChange, this.HScrollBar.Minimum);

                     if (newPos != prevPos)
                     {
                        try
                        {
                           this.BeginUpdate();
                           this.ScrollPositionHorizontal = newPos;
                        }
                        finally
                        {
                           this.EndUpdate(true);
                        }
                     }

                     keyHandled = true;
                  }

                  // Item handling is only reached when no group branch consumed the key. In views
                  // other than Details, the item falls through to GetNavigationTarget with Left.
                  var focusedItem = focusedElementTemp.Element as BetterListViewItem;

                  if (!keyHandled && focusedItem != null && this.View == BetterListViewView.Details)
                  {
                     // A focused column above 0 means a sub-item has focus, so Left first tries to
                     // move focus one visible column to the left within the same item.
                     if (focusedElementTemp.ColumnIndex > 0)
                     {
                        var focusedTempItem = (BetterListViewItem)focusedElementTemp.Element;
                        // The candidate column starts one to the left of the current one. For
                        // example, ColumnIndex 2 gives candidate 1.
                        var subItemTempIndex = focusedElementTemp.ColumnIndex - 1;
                        bool allowFocusSubItem;

                        // None never allows sub-item focus, All always allows it, and Auto follows
                        // the focused item's AllowSelectChildItems. Any other enum value throws.
                        switch (this.SubItemFocusBehavior)
                        {
                           case BetterListViewSubItemFocusBehavior.None: allowFocusSubItem = false; break;
                           case BetterListViewSubItemFocusBehavior.All: allowFocusSubItem = true; break;
                           case BetterListViewSubItemFocusBehavior.Auto: allowFocusSubItem = focusedTempItem.AllowSelectChildItems; break;
                           default: throw new ApplicationException("SubItemFocusBehavior = " + this.SubItemFocusBehavior + " is not supported");
                        }

                        // When sub-item focus is not allowed, keyHandled stays false. Because the
                        // collapse and parent branches are else-branches of the column check,
                        // control goes straight to the group-or-scroll step below.
                        if (allowFocusSubItem)
                        {
                           // Skips hidden columns leftwards but never goes below 0, so index 0 is
                           // used even if its column is hidden. For example, from ColumnIndex 3 with columns
                           // 2 and 1 hidden, the result is 0.
                           while (subItemTempIndex > 0 && !this.Columns[subItemTempIndex].Visible)
                           {
                              subItemTempIndex--;
                           }

                           focusedElementTemp = new SelectionTarget(focusedTempItem, subItemTempIndex);
                           showSubItem = true;
                           keyHandled = true;
                        }
                     }
                     else if (this.ShowItemExpandButtons && focusedItem.ChildItems.Count > 0 && focusedItem.AllowShowExpandButton && focusedItem.IsExpanded)
                     {
                        // At column 0, an expanded item with children and a visible expand button
                        // is collapsed before any move to a parent is considered.
                        try
                        {
                           this.BeginUpdate();
                           focusedItem.IsExpanded = false;
                           // The collapse may unselect descendants (CollapsedItemUnselection); keep that selection.
                           selection = this.CurrentSelection;
                        }
                        finally
                        {
                           this.EndUpdate(true);
                        }

                        keyHandled = true;
                     }
                     else if (focusedItem.ParentItem != null)
                     {
                        // At column 0 on a child item that cannot collapse, focus moves up to the
                        // parent item's first column.
                        focusedElementTemp = new SelectionTarget(focusedItem.ParentItem, 0);
                        showSubItem = false;
                        keyHandled = true;
                     }

                     // Remaining cases: a top-level item at column 0 that cannot collapse, or a
                     // sub-item whose focus could not move. The key is consumed here whichever
                     // path is taken.
                     if (!keyHandled)
                     {
                        // When GetGroup returns a group for this item, focus moves to that group's
                        // header. With no group, the view scrolls left by one SmallChange as long
                        // as it is not already at the minimum.
                        var nearestGroup = this.GetGroup(focusedItem, true);

                        if (nearestGroup != null)
                        {
                           focusedElementTemp = new SelectionTarget(nearestGroup);
                           showSubItem = false;
                        }
                        else
                        {
                           var prevPos = this.ScrollPositionHorizontal;
                           var newPos = Math.Max(this.ScrollPositionHorizontal - this.HScrollBar.SmallChange, this.HScrollBar.Minimum);

                           if (newPos != prevPos)
                           {
                              try
                              {
                                 this.BeginUpdate();
                                 this.ScrollPositionHorizontal = newPos;
                              }
                              finally
                              {
                                 this.EndUpdate(true);
                              }
                           }
                        }

                        keyHandled = true;
                     }
                  }

                  // Covers everything not consumed above, for example items in views other than
                  // Details or a group in horizontal group orientation that is already collapsed.
                  if (!keyHandled)
                  {
                     focusedElementTemp = this.GetNavigationTarget(focusedElementTemp, BetterListViewTargetElement.Left);
                     showSubItem = false;
                     keyHandled = true;
                  }
               }
               else if (keyCode == Keys.Right)
               {
                  // Right mirrors Left: expand a collapsed group, scroll right for a group in
                  // vertical orientation, then in Details view expand a collapsed item or move
                  // sub-item focus right, else scroll right. Unlike Left, there is no move into
                  // child items or groups.
                  var focusedGroup = focusedElementTemp.Element as BetterListViewGroup;

                  if (focusedGroup != null && this.ShowGroupExpandButtons && this.LayoutGroupsCurrent.AllowsExpandableGroups && focusedGroup.AllowShowExpandButton && !focusedGroup.IsExpanded)
                  {
                     try
                     {
                        this.BeginUpdate();
                        focusedGroup.IsExpanded = true;
                     }
                     finally
                     {
                        this.EndUpdate(true);
                     }

                     keyHandled = true;
                  }

                  if (!keyHandled && focusedGroup != null && this.LayoutGroupsCurrent.OrientationVertical)
                  {
                     var prevPos = this.ScrollPositionHorizontal;
                     // The upper bound Maximum - LargeChange + 1 is the largest position a
                     // WinForms scroll bar can reach. For example, Maximum 499 and LargeChange 100
                     // give 400, so position 390 plus SmallChange 20 becomes Min(410, 400) = 400.
                     var newPos = Math.Min(this.ScrollPositionHorizontal + this.HScrollBar.SmallChange, this.HScrollBar.Maximum - this.HScrollBar.LargeChange + 1);

                     if (newPos != prevPos)
                     {
                        try
                        {
                           this.BeginUpdate();
                           this.ScrollPositionHorizontal = newPos;
                        }
                        finally
                        {
                           this.EndUpdate(true);
                        }
                     }

                     keyHandled = true;
                  }

                  // Details-view item handling for Right. Expanding an item takes precedence over
                  // moving sub-item focus, whatever column currently has focus.
                  var focusedItem = focusedElementTemp.Element as BetterListViewItem;

                  if (!keyHandled && focusedItem != null && this.View == BetterListViewView.Details)
                  {
                     if (this.ShowItemExpandButtons && focusedItem.ChildItems.Count > 0 && focusedItem.AllowShowExpandButton && !focusedItem.IsExpanded)
                     {
                        try
                        {
                           this.BeginUpdate();
                           focusedItem.IsExpanded = true;
                        }
                        finally
                        {
                           this.EndUpdate(true);
                        }

                        keyHandled = true;
                     }
                     else if (focusedElementTemp.ColumnIndex < ((BetterListViewItemBounds)((IBetterListViewLayoutElementDisplayable)focusedItem).LayoutBounds).SubItemBounds.Count - 1)
                     {
                        // Reached only when the focused column is below the item's last
                        // SubItemBounds index. For example, with 4 bounds, columns 0 to 2 can move
                        // right and column 3 cannot.
                        var focusedTempItem = (BetterListViewItem)focusedElementTemp.Element;
                        var subItemTempIndex = focusedElementTemp.ColumnIndex + 1;
                        bool allowFocusSubItem;

                        switch (this.SubItemFocusBehavior)
                        {
                           case BetterListViewSubItemFocusBehavior.None: allowFocusSubItem = false; break;
                           case BetterListViewSubItemFocusBehavior.All: allowFocusSubItem = true; break;
                           case BetterListViewSubItemFocusBehavior.Auto: allowFocusSubItem = focusedTempItem.AllowSelectChildItems; break;
                           default: throw new ApplicationException("SubItemFocusBehavior = " + this.SubItemFocusBehavior + " is not supported");
                        }

                        if (allowFocusSubItem)
                        {
                           // Skips hidden columns rightwards but stops at the last column in
                           // Columns, which is used even if hidden. For example, from ColumnIndex
                           // 1 with columns 2 and 3 hidden and 5 columns, the result is 4.
                           while (subItemTempIndex < this.Columns.Count - 1 && !this.Columns[subItemTempIndex].Visible)
                           {
                              subItemTempIndex++;
                           }

                           focusedElementTemp = new SelectionTarget(focusedTempItem, subItemTempIndex);
                           showSubItem = true;
                           keyHandled = true;
                        }
                     }

                     // Reached at the last column or when sub-item focus is not allowed. The view
                     // scrolls right by one SmallChange and the key is consumed even when no
                     // scrolling happens.
                     if (!keyHandled)
                     {
                        var prevPos = this.ScrollPositionHorizontal;
                        var newPos = Math.Min(this.ScrollPositionHorizontal + this.HScrollBar.SmallChange, this.HScrollBar.Maximum - this.HScrollBar.LargeChange + 1);

                        if (newPos != prevPos)
                        {
                           try
                           {
                              this.BeginUpdate();
                              this.ScrollPositionHorizontal = newPos;
                           }
                           finally
                           {
                              this.EndUpdate(true);
                           }
                        }

                        keyHandled = true;
                     }
                  }

                  // Fallback for Right outside the cases above, for example items in other views
                  // or a group in horizontal orientation that is already expanded.
                  if (!keyHandled)
                  {
                     focusedElementTemp = this.GetNavigationTarget(focusedElementTemp, BetterListViewTargetElement.Right);
                     showSubItem = false;
                     keyHandled = true;
                  }
               }

               // Selection and scrolling run only when the target is not empty and the target
               // differs from the current focus. A key that only expanded, collapsed or scrolled
               // leaves the target unchanged and skips this block.
               if (!focusedElementTemp.IsEmpty && focusedElementTemp != this.CurrentFocus)
               {
                  try
                  {
                     // The selection change and the scroll into view happen inside one
                     // BeginUpdate/EndUpdate pair, balanced by the finally block.
                     this.BeginUpdate();
                     // Perform selection change in suitable modifier mode
                     if (!ctrlPressed || shiftPressed)

                        if (!(focusedElementTemp.Element is BetterListViewGroup) || (GroupHeaderBehavior & BetterListViewGroupHeaderBehavior.KeyboardSelectAndFocus) == BetterListViewGroupHeaderBehavior.KeyboardSelectAndFocus)
                        {
                           // Selection changes only when Ctrl is not held alone (Ctrl+Shift still
                           // selects). A group target changes selection only when
                           // GroupHeaderBehavior includes KeyboardSelectAndFocus. With Ctrl alone,
                           // focus moves and the selection is kept. UpdateSelection may rewrite
                           // both selection and focusedElementTemp, which are passed by ref.
                           this.UpdateSelection(focusedElementTemp.Element, ctrlPressed, shiftPressed, SelectionFlags.UpdateFocus | SelectionFlags.ResetSearch, BetterListViewSelectionChangeMode.Keyboard, ref selection, ref focusedElementTemp);
                        }

                     // Show the focused element
                     this.EnsureSelectionVisible(focusedElementTemp, showSubItem);
                  }
                  finally
                  {
                     this.EndUpdate(true);
                  }
               }
            }

            // Persist changed variables in members since local ones are not shared outside
            this.SetSelectionState(stateTemp);
            // Selection and focus are written back with the Keyboard change mode even when the key
            // was not handled, so any state change made above, such as a collapse, is kept.
            this.SetSelection(selection, BetterListViewSelectionChangeMode.Keyboard);
            this.SetFocusedElement(focusedElementTemp, BetterListViewSelectionChangeMode.Keyboard);
            // The hit-test result is recomputed after focus, expansion or scrolling may have
            // changed, and the view is redrawn before the return value is decided.
            this.UpdateHitTest(this.HitTest());
            // Redraw
            this.RefreshView();

            // A handled key returns true and is not passed on. An unhandled key continues to the
            // base implementation.
            if (keyHandled)
            {
               return true;
            }
         }

         // Also reached directly when the control is updating or read-only, skipping every state
         // write-back above.
         return base.ProcessCmdKey(ref msg, keyData);
      }

      /// <summary>
      /// Scrolls the focused element into view. With showSubItem the element must be an item with a
      /// real column; without it, an item or a group is accepted. The checks go through
      /// ArgumentGuard.IsTrue with a resource message before any scrolling.
      /// </summary>
      private void EnsureSelectionVisible(SelectionTarget focusedElement, bool showSubItem)
      {
         if (showSubItem)
         {
            // With the sub-item flag set, the target must be an item whose ColumnIndex is not -1; otherwise
            // an item or a group is accepted.
            ArgumentGuard.IsTrue(focusedElement.Element is BetterListViewItem && focusedElement.ColumnIndex != -1, ResourceStrings.Get(12646));
         }
         else
         {
            ArgumentGuard.IsTrue(focusedElement.Element is BetterListViewItem || focusedElement.Element is BetterListViewGroup, ResourceStrings.Get(13047));
         }

         // The first pass scrolls to the sub-item when showSubItem is set, otherwise to the
         // element itself.
         if (showSubItem)
         {
            this.EnsureVisible(((BetterListViewItem)focusedElement.Element).SubItems[focusedElement.ColumnIndex]);
         }
         else
         {
            this.EnsureVisible(focusedElement.Element);
         }

         // Show focused sub item
         if (focusedElement.ColumnIndex != -1 && (focusedElement.ColumnIndex > 0 || showSubItem))
         {
            this.EnsureVisible(((BetterListViewItem)focusedElement.Element).SubItems[focusedElement.ColumnIndex]);
         }
         else
         {
            this.EnsureVisible(focusedElement.Element);
         }
      }

      // This function calculates a view element to be focused by specified navigation element saving its index
      private SelectionTarget GetNavigationTarget(SelectionTarget sourceElement, BetterListViewTargetElement targetElement)
      {
         // With an empty source, focus goes to the first item, else to the first
         // group unless that is the default group, else to Empty.
         if (!sourceElement.IsEmpty)
         {
            // Dispatches on the focused element's type: items go to GetItemNavigationTarget and
            // groups to GetGroupNavigationTarget. Any other element type throws
            // ApplicationException.
            var sourceItem = sourceElement.Element as BetterListViewItem;

            if (sourceItem != null)
            {
               return this.GetItemNavigationTarget(sourceElement, targetElement);
            }

            var sourceGroup = sourceElement.Element as BetterListViewGroup;

            if (sourceGroup != null)
            {
               return this.GetGroupNavigationTarget(sourceElement, targetElement);
            }

            throw new ApplicationException("BetterListView.CalculateItemElement(): " + sourceElement.Element.GetType().FullName + " is not supported type");
         }

         // The first selectable item is focused at column 0.
         if (this.selectableItems.Count > 0)
         {
            return new SelectionTarget(this.selectableItems[0], 0);
         }

         if (this.ShowGroups && this.groups.Count > 0)
         {
            // When the first group is the default group, Empty is returned instead of focusing it.
            // ProcessCmdKey then skips selection and scrolling because the target is empty.
            if (object.ReferenceEquals(this.groups[0], this.defaultGroup))
            {
               return SelectionTarget.Empty;
            }

            return new SelectionTarget(this.groups[0]);
         }

         return SelectionTarget.Empty;
      }

      // This function calculates a view element to be focused by specified navigation element saving its index (for groups)
      private SelectionTarget GetGroupNavigationTarget(SelectionTarget sourceElement, BetterListViewTargetElement targetElement)
      {
         // The group's SelectionIndex is used directly as its position in groups, and every group
         // move below is computed from it.
         var sourceGroup = (BetterListViewGroup)sourceElement.Element;
         var sourceIndex = ((IBetterListViewLayoutElementSelectable)sourceGroup).SelectionIndex;
         BetterListViewGroup newGroup;

         switch (targetElement)
         {
            case BetterListViewTargetElement.Up:
               int newGroupIndex;

               if (this.CircularSelection)
               {
                  // With CircularSelection, Up from the first group wraps to the last. For
                  // example, with 4 groups, sourceIndex 0 gives 3.
                  newGroupIndex = sourceIndex > 0 ? sourceIndex - 1 : this.groups.Count - 1;
                  newGroup = this.groups[newGroupIndex];

                  // When the group picked is the default group with its header hidden and no
                  // SelectionIndexLast item, the index is set to the last group.
                  if (object.ReferenceEquals(newGroup, this.defaultGroup) && !this.ShowDefaultGroupHeader && newGroup.SelectionIndexLast == -1)
                  {
                     newGroupIndex = this.groups.Count - 1;
                  }
               }
               else
               {
                  newGroupIndex = sourceIndex - 1;
               }

               // Without wrapping, Up from index 0 gives -1 and stays. The inequality check stops
               // a single group from wrapping onto itself: with one group and CircularSelection,
               // sourceIndex 0 gives 0 and the focus stays.
               if (newGroupIndex >= 0 && newGroupIndex != sourceIndex)
               {
                  newGroup = this.groups[newGroupIndex];

                  // Moving up from a header enters the previous group at its SelectionIndexLast item when that
                  // group is expanded, otherwise its header if shown.
                  if (newGroup.IsExpanded && newGroup.SelectionIndexLast != -1)
                  {
                     return new SelectionTarget(this.selectableItems[newGroup.SelectionIndexLast], 0);
                  }

                  if (this.IsGroupHeaderFocusable(newGroup))
                  {
                     return new SelectionTarget(newGroup);
                  }

                  // The previous group has no reachable item and no focusable header, so the focus
                  // stays on the current header.
                  return sourceElement;
               }

               return sourceElement;
            case BetterListViewTargetElement.Down:
               int newGroupIndexDown;

               if (this.CircularSelection)
               {
                  // With CircularSelection, Down from the last group wraps to index 0.
                  newGroupIndexDown = sourceIndex < this.groups.Count - 1 ? sourceIndex + 1 : 0;
               }
               else
               {
                  newGroupIndexDown = sourceIndex + 1;
               }

               // Without wrapping, Down from the last group gives groups.Count and skips this
               // block. The code after it still lets the header enter its own items.
               if (newGroupIndexDown < this.groups.Count && newGroupIndexDown != sourceIndex)
               {
                  newGroup = this.groups[newGroupIndexDown];

                  // Down from an expanded header first enters this group's own items at SelectionIndexFirst, before
                  // the next group is considered. The same holds when there is no next group.
                  if (sourceGroup.IsExpanded && sourceGroup.SelectionIndexFirst != -1)
                  {
                     return new SelectionTarget(this.selectableItems[sourceGroup.SelectionIndexFirst], 0);
                  }

                  if (this.IsGroupHeaderFocusable(newGroup))
                  {
                     return new SelectionTarget(newGroup);
                  }

                  return sourceElement;
               }

               if (sourceGroup.IsExpanded && sourceGroup.SelectionIndexFirst != -1)
               {
                  return new SelectionTarget(this.selectableItems[sourceGroup.SelectionIndexFirst], 0);
               }

               return sourceElement;
            case BetterListViewTargetElement.Left:
               // In vertical group orientation, Left and Right never move between group headers.
               // ProcessCmdKey already scrolls in that case before asking for a target.
               if (this.LayoutGroupsCurrent.OrientationVertical)
               {
                  return sourceElement;
               }

               int newGroupIndexLeft;

               if (this.CircularSelection)
               {
                  // Same wrapping as Up: index 0 goes to the last group when CircularSelection is
                  // set.
                  newGroupIndexLeft = sourceIndex > 0 ? sourceIndex - 1 : this.groups.Count - 1;
               }
               else
               {
                  newGroupIndexLeft = sourceIndex - 1;
               }

               if (newGroupIndexLeft >= 0 && newGroupIndexLeft != sourceIndex)
               {
                  newGroup = this.groups[newGroupIndexLeft];

                  // Left and Right between headers only ever land on a header, never on items, and
                  // stay put when the neighbour's header is not focusable.
                  if (this.IsGroupHeaderFocusable(newGroup))
                  {
                     return new SelectionTarget(newGroup);
                  }

                  return sourceElement;
               }
               else
               {
                  return sourceElement;
               }
            case BetterListViewTargetElement.Right:
               if (this.LayoutGroupsCurrent.OrientationVertical)
               {
                  return sourceElement;
               }

               int newGroupIndexRight;

               if (this.CircularSelection)
               {
                  // Same wrapping as Down: the last group goes to index 0 when CircularSelection
                  // is set.
                  newGroupIndexRight = sourceIndex < this.groups.Count - 1 ? sourceIndex + 1 : 0;
               }
               else
               {
                  newGroupIndexRight = sourceIndex + 1;
               }

               if (newGroupIndexRight < this.groups.Count && newGroupIndexRight != sourceIndex)
               {
                  newGroup = this.groups[newGroupIndexRight];

                  if (this.IsGroupHeaderFocusable(newGroup))
                  {
                     return new SelectionTarget(newGroup);
                  }

                  return sourceElement;
               }
               else
               {
                  return sourceElement;
               }
            case BetterListViewTargetElement.PageUp:
               BetterListViewGroup nearestPrevGroup = null;

               // Finds the nearest earlier group that has SelectionIndexFirst and a visible header. Paging
               // restarts from an item: this group's SelectionIndexFirst if set, else that group's SelectionIndexLast.
               for (var i = sourceIndex - 1; i >= 0; i--)
               {
                  newGroup = this.groups[i];

                  if (newGroup.SelectionIndexFirst != -1 && this.IsGroupHeaderFocusable(newGroup))
                  {
                     nearestPrevGroup = newGroup;
                     break;
                  }
               }

               if (nearestPrevGroup != null)
               {
                  var newElement = this.selectableItems[sourceGroup.SelectionIndexFirst != -1 ? sourceGroup.SelectionIndexFirst : nearestPrevGroup.SelectionIndexLast];
                  return this.GetItemNavigationTarget(new SelectionTarget(newElement, 0), BetterListViewTargetElement.PageUp);
               }

               // With no earlier group that has items and a focusable header, a header-only page
               // move is tried, but only when GroupHeaderBehavior includes KeyboardFocus. The
               // layout picks the target group using groupRange.Count as the page size.
               if ((this.GroupHeaderBehavior & BetterListViewGroupHeaderBehavior.KeyboardFocus) == BetterListViewGroupHeaderBehavior.KeyboardFocus)
               {
                  var target = this.LayoutGroupsCurrent.GetTargetGroup(this.groups, sourceIndex, this.contentExtent.LineLength, this.groupRange.Count, 0, this.groups.Count - 1, BetterListViewTargetElement.PageUp);
                  // When the layout returns no group, the first group is used, and it is still
                  // checked for a focusable header.
                  target = target ?? this.groups[0];

                  if (this.IsGroupHeaderFocusable(target))
                  {
                     return new SelectionTarget(target);
                  }
               }

               return sourceElement;
            case BetterListViewTargetElement.PageDown:
               // PageDown mirrors PageUp, scanning later groups for one that has
               // SelectionIndexFirst and a focusable header.
               BetterListViewGroup nearestNextGroup = null;

               for (var i = sourceIndex + 1; i < this.groups.Count; i++)
               {
                  newGroup = this.groups[i];

                  if (newGroup.SelectionIndexFirst != -1 && this.IsGroupHeaderFocusable(newGroup))
                  {
                     nearestNextGroup = newGroup;
                     break;
                  }
               }

               if (nearestNextGroup != null)
               {
                  // Paging restarts from an item: this group's SelectionIndexFirst item if it has
                  // one, else the found group's SelectionIndexLast item. That item is then paged
                  // down by GetItemNavigationTarget.
                  var newElement = this.selectableItems[sourceGroup.SelectionIndexFirst != -1 ? sourceGroup.SelectionIndexFirst : nearestNextGroup.SelectionIndexLast];
                  return this.GetItemNavigationTarget(new SelectionTarget(newElement, 0), BetterListViewTargetElement.PageDown);
               }

               if ((this.GroupHeaderBehavior & BetterListViewGroupHeaderBehavior.KeyboardFocus) == BetterListViewGroupHeaderBehavior.KeyboardFocus)
               {
                  var target = this.LayoutGroupsCurrent.GetTargetGroup(this.groups, sourceIndex, this.contentExtent.LineLength, this.groupRange.Count, 0, this.groups.Count - 1, BetterListViewTargetElement.PageDown);
                  // When the layout returns no group, the last group is used, provided its header
                  // is focusable.
                  target = target ?? this.groups[this.groups.Count - 1];

                  if (this.IsGroupHeaderFocusable(target))
                  {
                     return new SelectionTarget(target);
                  }
               }

               return sourceElement;
            case BetterListViewTargetElement.Home:
               // Home and End index groups directly, so at least one group must exist when a group
               // header has focus.
               newGroup = this.groups[0];

               // Home prefers the first group's SelectionIndexFirst item over its header.
               if (newGroup.SelectionIndexFirst != -1)
               {
                  return new SelectionTarget(this.selectableItems[newGroup.SelectionIndexFirst], 0);
               }

               if (this.IsGroupHeaderFocusable(newGroup))
               {
                  return new SelectionTarget(newGroup);
               }

               return sourceElement;
            case BetterListViewTargetElement.End:
               // The last group's SelectionIndexLast item wins. Otherwise its header is used when
               // focusable, else the focus stays.
               newGroup = this.groups[this.groups.Count - 1];

               // End prefers the last group's SelectionIndexLast item over its header.
               if (newGroup.SelectionIndexLast != -1)
               {
                  return new SelectionTarget(this.selectableItems[newGroup.SelectionIndexLast], 0);
               }

               if (this.IsGroupHeaderFocusable(newGroup))
               {
                  return new SelectionTarget(newGroup);
               }

               return sourceElement;
            default:
               // Any target outside Up, Down, Left, Right, PageUp, PageDown, Home and End throws.
               throw new ApplicationException("BetterListView.CalculateGroupElement(): " + targetElement + " is not supported targetElement");
         }
      }

      // This function calculates a view element to be focused by specified navigation element saving its index (for items)
      private SelectionTarget GetItemNavigationTarget(SelectionTarget sourceElement, BetterListViewTargetElement targetElement)
      {
         // The group is looked up with false as the second argument, and its members are read
         // below without a null check, so every focused item must resolve to a group here.
         var sourceItem = (BetterListViewItem)sourceElement.Element;
         var sourceGroup = this.GetGroup(sourceItem, false);

         var layoutItems = this.LayoutItemsCurrent;

         int pageUpDownMovement;

         // The page size is the count in itemRange when items are shown, else the count in
         // groupRange when group headers are shown, else 0. With 0, PageUp and PageDown start
         // their search at the source item's own LayoutIndex.
         if (this.ShowItems)
         {
            pageUpDownMovement = this.itemRange.Count;
         }
         else if (this.ShowGroupHeaders)
         {
            pageUpDownMovement = this.groupRange.Count;
         }
         else
         {
            pageUpDownMovement = 0;
         }

         BetterListViewItem newViewItem;

         // The layout is asked only when the group has both SelectionIndexFirst and SelectionIndexLast; otherwise the
         // group-to-group code below decides.
         if (sourceGroup.SelectionIndexFirst != -1 && sourceGroup.SelectionIndexLast != -1)
         {
            // The page size is capped at selectableItems.Count.
            newViewItem = layoutItems.GetTargetItem(this.selectableItems, ((IBetterListViewLayoutElementSelectable)sourceItem).SelectionIndex, sourceGroup.ItemsExtent.LineLength, Math.Min(pageUpDownMovement, this.selectableItems.Count), sourceGroup.SelectionIndexFirst, sourceGroup.SelectionIndexLast, targetElement);
         }
         else
         {
            newViewItem = null;
         }

         // The layout found a target within the same group, so only the column to keep has to be
         // chosen.
         if (newViewItem != null)
         {
            int subItemIndex;

            // None resets to column 0, All keeps the source column, and Auto keeps it only when
            // the target item allows selecting its child items. For example, ColumnIndex 2 with
            // Auto on an item that disallows it gives column 0.
            switch (this.SubItemFocusBehavior)
            {
               case BetterListViewSubItemFocusBehavior.None: subItemIndex = 0; break;
               case BetterListViewSubItemFocusBehavior.All: subItemIndex = sourceElement.ColumnIndex; break;
               case BetterListViewSubItemFocusBehavior.Auto: subItemIndex = newViewItem.AllowSelectChildItems ? sourceElement.ColumnIndex : 0; break;
               default: throw new ApplicationException("SubItemFocusBehavior = " + this.SubItemFocusBehavior + " is not supported");
            }

            // The kept index is capped at the target item's last SubItemBounds index. For example,
            // ColumnIndex 4 on an item with 3 bounds becomes 2.
            return new SelectionTarget(newViewItem, Math.Min(subItemIndex, ((BetterListViewItemBounds)((IBetterListViewLayoutElementDisplayable)newViewItem).LayoutBounds).SubItemBounds.Count - 1));
         }

         // No target inside the group, either because the move leaves its edge or because the
         // group lacks a first or last index, so the code below moves between groups by group
         // index.
         var sourceGroupIndex = ((IBetterListViewLayoutElementSelectable)sourceGroup).SelectionIndex;

         switch (targetElement)
         {
            case BetterListViewTargetElement.Up:
               int newGroupIndex;

               do
               {
                  // The current group's header is checked first, so Up from its edge lands on its
                  // own header when that header is shown. Only then does the loop move to earlier
                  // groups and enter their SelectionIndexLast item.
                  if (this.IsGroupHeaderFocusable(sourceGroup))
                  {
                     return new SelectionTarget(sourceGroup);
                  }

                  newGroupIndex = ((IBetterListViewLayoutElementSelectable)sourceGroup).SelectionIndex;

                  if (this.CircularSelection)
                  {
                     // For example, with 5 groups, index 0 wraps to 4 and index 3 becomes 2.
                     newGroupIndex = newGroupIndex == 0 ? this.groups.Count - 1 : newGroupIndex - 1;
                  }
                  else
                  {
                     if (newGroupIndex == 0)
                     {
                        // Without CircularSelection, Up from the first group's edge keeps the
                        // focus where it was.
                        return sourceElement;
                     }

                     newGroupIndex--;
                  }

                  sourceGroup = this.groups[newGroupIndex];

                  if (sourceGroup.SelectionIndexLast != -1)
                  {
                     // Entering an earlier group keeps the source ColumnIndex. It is not
                     // recomputed from SubItemFocusBehavior as it is on the in-group path.
                     return new SelectionTarget(this.selectableItems[sourceGroup.SelectionIndexLast], sourceElement.ColumnIndex);
                  }
               }
               while (!this.CircularSelection || newGroupIndex != sourceGroupIndex);

               // With CircularSelection, the loop stops after coming back round to the starting
               // group, so a list with no reachable target keeps the focus where it was.
               return sourceElement;
            case BetterListViewTargetElement.Down:
               int newGroupIndexDown;

               do
               {
                  // Each pass steps one group down from the group last visited, so groups with no
                  // focusable header and no items are skipped.
                  newGroupIndexDown = ((IBetterListViewLayoutElementSelectable)sourceGroup).SelectionIndex;

                  if (this.CircularSelection)
                  {
                     newGroupIndexDown = newGroupIndexDown < this.groups.Count - 1 ? newGroupIndexDown + 1 : 0;
                  }
                  else
                  {
                     // Without CircularSelection, Down from the last group's edge keeps the focus
                     // where it was.
                     if (newGroupIndexDown == this.groups.Count - 1)
                     {
                        return sourceElement;
                     }

                     newGroupIndexDown++;
                  }

                  sourceGroup = this.groups[newGroupIndexDown];

                  // Down prefers the next group's header and enters its SelectionIndexFirst item only when the
                  // header is hidden.
                  if (this.IsGroupHeaderFocusable(sourceGroup))
                  {
                     return new SelectionTarget(sourceGroup);
                  }
                  else if (sourceGroup.SelectionIndexFirst != -1)
                  {
                     return new SelectionTarget(this.selectableItems[sourceGroup.SelectionIndexFirst], sourceElement.ColumnIndex);
                  }
               }
               while (!this.CircularSelection || newGroupIndexDown != sourceGroupIndex);

               // Reached after a full circle with CircularSelection when no group offered a header
               // or an item.
               return sourceElement;
            case BetterListViewTargetElement.Left:
               // Left looks for the nearest earlier group with a SelectionIndexFirst item. Groups
               // without items are skipped.
               BetterListViewGroup visibleGroup = null;

               if (this.CircularSelection)
               {
                  for (var i = sourceGroupIndex - 1; i >= 0; i--)
                  {
                     var group = this.groups[i];

                     if (group.SelectionIndexFirst != -1)
                     {
                        visibleGroup = group;
                        break;
                     }
                  }

                  if (visibleGroup == null)
                  {
                     // The wrapped search runs from the last group down to the source group
                     // itself, so the source group can be chosen when it is the only group with
                     // items.
                     for (var i = this.groups.Count - 1; i >= sourceGroupIndex; i--)
                     {
                        var group = this.groups[i];

                        if (group.SelectionIndexFirst != -1)
                        {
                           visibleGroup = group;
                           break;
                        }
                     }
                  }
               }
               else
               {
                  for (var i = sourceGroupIndex - 1; i >= 0; i--)
                  {
                     var group = this.groups[i];

                     if (group.SelectionIndexFirst != -1)
                     {
                        visibleGroup = group;
                        break;
                     }
                  }
               }

               if (visibleGroup != null)
               {
                  // In vertical orientation the move lands on the neighbour group's SelectionIndexLast item and
                  // keeps ColumnIndex.
                  if (layoutItems.OrientationVertical)
                  {
                     // This returns the neighbour's SelectionIndexLast item from selectableItems,
                     // not a position computed from visibleItems.
                     return new SelectionTarget(this.selectableItems[visibleGroup.SelectionIndexLast], sourceElement.ColumnIndex);
                  }

                  // Worked example: visibleGroup DisplayIndexFirst 10, DisplayIndexLast 22 and LineLength
                  // 5 give 22 - (12 % 5) = 20. A source item with LayoutIndex 33 in a group with
                  // DisplayIndexFirst 30 and LineLength 5 adds (33 - 30) % 5 = 3, giving 23, which the next
                  // line caps at 22. Both LineLength values must be non-zero, or the modulo throws
                  // DivideByZeroException.
                  var newIndex = visibleGroup.DisplayIndexLast - ((visibleGroup.DisplayIndexLast - visibleGroup.DisplayIndexFirst) % visibleGroup.ItemsExtent.LineLength) + ((((IBetterListViewLayoutElementDisplayable)sourceItem).LayoutIndex - sourceGroup.DisplayIndexFirst) % sourceGroup.ItemsExtent.LineLength);
                  newIndex = Math.Min(newIndex, visibleGroup.DisplayIndexLast);

                  // Steps back over entries whose IsSelectable is false. If it runs past index 0, the focus
                  // stays where it was.
                  while (newIndex >= 0 && !this.visibleItems[newIndex].IsSelectable)
                  {
                     // This scan indexes visibleItems by display index, so it can pass back into
                     // groups before visibleGroup.
                     newIndex--;
                  }

                  if (newIndex >= 0)
                  {
                     // The result keeps column 0 rather than the source ColumnIndex.
                     return new SelectionTarget(this.visibleItems[newIndex], 0);
                  }
                  else
                  {
                     return sourceElement;
                  }
               }
               else
               {
                  return sourceElement;
               }
            case BetterListViewTargetElement.Right:
               // Right looks for the nearest later group with a SelectionIndexFirst item, wrapping
               // to search from index 0 up to and including the source group when
               // CircularSelection is set.
               BetterListViewGroup visibleGroupRight = null;

               if (this.CircularSelection)
               {
                  for (var i = sourceGroupIndex + 1; i < this.groups.Count; i++)
                  {
                     var group = this.groups[i];

                     if (group.SelectionIndexFirst != -1)
                     {
                        visibleGroupRight = group;
                        break;
                     }
                  }

                  if (visibleGroupRight == null)
                  {
                     for (var i = 0; i <= sourceGroupIndex; i++)
                     {
                        var group = this.groups[i];

                        if (group.SelectionIndexFirst != -1)
                        {
                           visibleGroupRight = group;
                           break;
                        }
                     }
                  }
               }
               else
               {
                  for (var i = sourceGroupIndex + 1; i < this.groups.Count; i++)
                  {
                     var group = this.groups[i];

                     if (group.SelectionIndexFirst != -1)
                     {
                        visibleGroupRight = group;
                        break;
                     }
                  }
               }

               if (visibleGroupRight != null)
               {
                  if (layoutItems.OrientationVertical)
                  {
                     // In vertical orientation, the move lands on the neighbour group's
                     // SelectionIndexFirst item and keeps ColumnIndex.
                     return new SelectionTarget(this.selectableItems[visibleGroupRight.SelectionIndexFirst], sourceElement.ColumnIndex);
                  }

                  // Example: visibleGroupRight DisplayIndexFirst 40 and DisplayIndexLast 47, with a source offset
                  // of (33 - 30) % 5 = 3, give 43, and the next line caps it at DisplayIndexLast.
                  // sourceGroup.ItemsExtent.LineLength must be non-zero.
                  var newIndex = visibleGroupRight.DisplayIndexFirst + ((((IBetterListViewLayoutElementDisplayable)sourceItem).LayoutIndex - sourceGroup.DisplayIndexFirst) % sourceGroup.ItemsExtent.LineLength);
                  newIndex = Math.Min(newIndex, visibleGroupRight.DisplayIndexLast);

                  // Steps forward over entries whose IsSelectable is false. If it runs past the last
                  // visible entry, the focus stays where it was.
                  while (newIndex < this.visibleItems.Count && !this.visibleItems[newIndex].IsSelectable)
                  {
                     // The forward scan can pass beyond visibleGroupRight.DisplayIndexLast into
                     // later groups.
                     newIndex++;
                  }

                  if (newIndex < this.visibleItems.Count)
                  {
                     // As with Left, the target found by display position uses column 0.
                     return new SelectionTarget(this.visibleItems[newIndex], 0);
                  }
                  else
                  {
                     return sourceElement;
                  }
               }
               else
               {
                  return sourceElement;
               }
            case BetterListViewTargetElement.PageUp:
               var pageUpSourceIndex = ((IBetterListViewLayoutElementDisplayable)sourceItem).LayoutIndex;
               // Example: LayoutIndex 25 and a page of 10 give index 15. If that entry's IsSelectable is
               // false, the search goes back towards 0, then forward up to but not including LayoutIndex. With no match
               // the focus stays.
               var pageUpIndex = Math.Max(pageUpSourceIndex - pageUpDownMovement, 0);
               var pageUpFound = this.visibleItems[pageUpIndex].IsSelectable;

               if (!pageUpFound)
               {
                  for (var i = pageUpIndex - 1; i >= 0; i--)
                  {
                     if (this.visibleItems[i].IsSelectable)
                     {
                        pageUpIndex = i;
                        pageUpFound = true;
                        break;
                     }
                  }
               }

               if (!pageUpFound)
               {
                  // The forward search stops before the source LayoutIndex, so this fallback never
                  // returns the source item itself.
                  for (var i = pageUpIndex + 1; i < pageUpSourceIndex; i++)
                  {
                     if (this.visibleItems[i].IsSelectable)
                     {
                        pageUpIndex = i;
                        pageUpFound = true;
                        break;
                     }
                  }
               }

               if (pageUpFound)
               {
                  return new SelectionTarget(this.visibleItems[pageUpIndex], sourceElement.ColumnIndex);
               }

               return sourceElement;
            case BetterListViewTargetElement.PageDown:
               // Paging works on visibleItems by LayoutIndex and ignores group boundaries. For
               // example, LayoutIndex 25, a page of 10 and 30 visible entries give Min(35, 29) =
               // 29.
               var pageDownSourceIndex = ((IBetterListViewLayoutElementDisplayable)sourceItem).LayoutIndex;
               // Clamped at the last visible index. The fallback search runs back down to, but not
               // including, LayoutIndex.
               var pageDownIndex = Math.Min(pageDownSourceIndex + pageUpDownMovement, this.visibleItems.Count - 1);
               var pageDownFound = this.visibleItems[pageDownIndex].IsSelectable;

               if (!pageDownFound)
               {
                  // If the clamped entry is not selectable, the search goes forward to the end of
                  // visibleItems first.
                  for (var i = pageDownIndex + 1; i < this.visibleItems.Count; i++)
                  {
                     if (this.visibleItems[i].IsSelectable)
                     {
                        pageDownIndex = i;
                        pageDownFound = true;
                        break;
                     }
                  }
               }

               if (!pageDownFound)
               {
                  for (var i = pageDownIndex - 1; i > pageDownSourceIndex; i--)
                  {
                     if (this.visibleItems[i].IsSelectable)
                     {
                        pageDownIndex = i;
                        pageDownFound = true;
                        break;
                     }
                  }
               }

               if (pageDownFound)
               {
                  // The found item keeps the source ColumnIndex, with no cap against the target's
                  // bounds.
                  return new SelectionTarget(this.visibleItems[pageDownIndex], sourceElement.ColumnIndex);
               }

               return sourceElement;
            case BetterListViewTargetElement.Home:
               // Home and End ignore groups and keep the source's ColumnIndex.
               return new SelectionTarget(this.selectableItems[0], sourceElement.ColumnIndex);
            case BetterListViewTargetElement.End:
               // selectableItems is not empty here, because the source item is itself reached
               // through it.
               return new SelectionTarget(this.selectableItems[this.selectableItems.Count - 1], sourceElement.ColumnIndex);
            default:
               throw new ApplicationException("BetterListView.CalculateGroupElement(): " + targetElement + " is not supported targetElement");
         }
      }

      #endregion

      #region Public methods

      /// <include file='doc/BetterListView.xml' path='docs/docpage[@file="BetterListView.xml"]/class[@name="BetterListView"]/member[@name="M:BeginEdit"]/*' />
      public void BeginEdit()
      {
         // With no focused sub-item the call does nothing. Otherwise editing starts immediately,
         // without the double-click delay.
         var focusedTempSubItem = this.FocusedSubItem;

         if (focusedTempSubItem == null)
         {
            return;
         }

         this.BeginSubItemEdit(focusedTempSubItem, true);
      }

      /// <include file='doc/BetterListView.xml' path='docs/docpage[@file="BetterListView.xml"]/class[@name="BetterListView"]/member[@name="M:BeginEdit(ComponentOwl.BetterListView.BetterListViewSubItem)"]/*' />
      public void BeginEdit(BetterListViewSubItem subItem)
      {
         // A null sub-item is rejected by the guard. A sub-item outside any collection, or in a
         // collection without an owner control, is ignored silently.
         ArgumentGuard.NotNull(subItem, "subItem");

         if (subItem.OwnerCollection == null)
         {
            return;
         }

         // Editing runs on the control that owns the sub-item's collection, which need not be this
         // instance, and that owner is cast to BetterListView.
         var ownControl = subItem.OwnerCollection.OwnerControl;

         if (ownControl == null)
         {
            return;
         }

         ((BetterListView)ownControl).BeginSubItemEdit(subItem, true);
      }

      /// <include file='doc/BetterListView.xml' path='docs/docpage[@file="BetterListView.xml"]/class[@name="BetterListView"]/member[@name="M:EndEdit"]/*' />
      public void EndEdit()
      {
         // We just pass LabelEditDefaultAccept property by default for the caller which we know.
         this.EndEdit(this.LabelEditDefaultAccept);
      }

      /// <include file='doc/BetterListView.xml' path='docs/docpage[@file="BetterListView.xml"]/class[@name="BetterListView"]/member[@name="M:EndEdit(System.Boolean)"]/*' />
      public void EndEdit(bool accept)
      {
         // The first argument requests a forced end, as in FinishLabelEdit. accept decides whether
         // the edited value is kept.
         this.EndLabelEdit(true, accept);
      }
      #endregion

      #region Private methods

      // This method performs begin edit action by mouse or keyboard
      private void BeginSubItemEdit(BetterListViewSubItem subItem, bool immediate)
      {
         // Starts editing of a sub-item. The request is ignored while the delay timer is already
         // running or while an edit is initializing or active.
         var state = this.SelectionState;
         var editContext = state.ItemEdit;

         if (this.labelEditTimer.Enabled)
         {
            return;
         }

         if (state.State == BetterListViewState.LabelEditInit || state.State == BetterListViewState.LabelEdit)
         {
            return;
         }

         // The sub-item is stored in the edit context before the state is set to LabelEditInit, so
         // the context already names the target when SetSelectionState applies the new state.
         editContext.SubItem = subItem;

         // Set changed state variables to local variables to work on
         state.State = BetterListViewState.LabelEditInit;
         state.ItemEdit = editContext;

         // Perform various state-change work
         this.SetSelectionState(state);

         // immediate skips the timer and opens the editor now through BeginLabelEdit. Without it,
         // OnLabelEditTimerTick continues the edit once the interval has passed.
         if (immediate)
         {
            this.BeginLabelEdit();
            return;
         }

         // Use asynchronous switching from 'LabelEditInit' to 'LabelEdit'; using time interval which may be affected by a double-click to avoid its checking problems
         this.labelEditTimer.Start();
      }

      private void InitializeEventHandlers()
      {
         // One timer is shared by every delayed edit request. Its Enabled flag is what
         // BeginSubItemEdit checks to ignore repeated requests.
         this.labelEditTimer = new Timer();
         // The interval equals the system double-click time in milliseconds.
         this.labelEditTimer.Interval = SystemInformation.DoubleClickTime;
         this.labelEditTimer.Tick += this.OnLabelEditTimerTick;

         // Creates the delegate instances for the embedded editor's leave, lost-focus,
         // accept-request and cancel-request handlers and keeps them in fields.
         this.onEmbeddedControlLeave = this.OnEmbeddedControlLeave;
         this.onEmbeddedControlLostFocus = this.OnEmbeddedControlLostFocus;
         this.onEmbeddedRequestAccept = this.OnEmbeddedAcceptRequested;
         this.onEmbeddedRequestCancel = this.OnEmbeddedCancelRequested;
      }

      // This function performs edit end action by mouse or keyboard
      private bool FinishLabelEdit(bool forceEnd)
      {
         // We just pass LabelEditDefaultAccept property as accepting flag for the callers who do not know.
         return this.EndLabelEdit(forceEnd, this.LabelEditDefaultAccept);
      }
      #endregion
   }
}
