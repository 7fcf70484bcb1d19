/*
 * Decides which parts of the list control to repaint when the pointer's hit test result changes,
 * then stores the new result and raises HitTestChanged. It also runs the pending invalidation
 * pipeline: it reads the level and flags in InvalidationInfo, runs each guarded step in a fixed
 * order, and clears the Position and Draw flags once they are handled. Deferred actions live in
 * postponedCalls, which holds at most one entry per call type. QueuePostponedCall adds or merges
 * entries, and TryExecutePostponedCall removes an entry and then invokes it. ExecutePostponedCalls
 * does that for every type once a handle exists and no update is in progress. The remaining
 * helpers work out a column header's visual state, invalidate the area tied to an interaction
 * state, and write a text dump of the control's state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
  public partial class BetterListView : BetterListViewBase, IEnumerable<BetterListViewItem>
  {
    #region BetterListView.Methods (Internal)

    #region UpdateHitTest

    /// <summary>Invalidates elements affected by the hit test change and raises the <see cref="BetterListViewBase.HitTestChanged"/> event.</summary>
    /// <param name="hitTestInfoNew">The new hit test information.</param>
    internal void UpdateHitTest(BetterListViewHitTestInfo hitTestInfoNew)
    {
      // The stored result is read before it is overwritten at the end, because it is needed both
      // for the comparisons below and for the event arguments.
      BetterListViewHitTestInfo hitTestInfoOld = HitTestResult;
      // When the new info equals the stored one, nothing is invalidated, the stored result is kept
      // and no event is raised.
      if (hitTestInfoNew == hitTestInfoOld) return;

      // Column header layout bounds are shifted by ItemsOrigin. Items and groups further down use
      // ContentOffset instead, which is assigned to this same variable before they are handled.
      Point offset = ItemsOrigin;
      
      // With OptimizedInvalidation off, the else branch redraws the whole control instead of the
      // rectangles of the changed headers, items and groups.
      if (OptimizedInvalidation)
      {
        // Invalidate the old and new hit column headers, if any
        BetterListViewColumnHeader columnHeaderOld = hitTestInfoOld.ColumnHeader;
        BetterListViewColumnHeader columnHeaderNew = hitTestInfoNew.ColumnHeader;
        {
          // Builds the old and new header states to compare. Both sides go through the same
          // normalisation, so they differ only in the parts that count for this decision.
          BetterListViewColumnHeaderStateInfo stateInfoOld;
          if (columnHeaderOld != null)
          {
            BetterListViewColumnHeaderStateInfo temp = hitTestInfoOld.ColumnHeaderStateInfo;
            // Hot collapses to Normal, so hovering alone never counts as a state
            // change here. Pressed, Sorted and the sort order still count. Whether hover repaints
            // is decided by the hot-tracking test below.
            var columnHeaderState = (temp.ColumnHeaderState == BetterListViewColumnHeaderState.Normal || temp.ColumnHeaderState == BetterListViewColumnHeaderState.Hot ? BetterListViewColumnHeaderState.Normal : temp.ColumnHeaderState);
            // The sort order is carried over unchanged, so a change of sort order alone also
            // triggers a repaint.
            stateInfoOld = new BetterListViewColumnHeaderStateInfo(columnHeaderState, temp.SortOrder);
          }
          else
          {
            stateInfoOld = BetterListViewColumnHeaderStateInfo.Empty;
          }
          BetterListViewColumnHeaderStateInfo stateInfoNew;
          if (columnHeaderNew != null)
          {
            BetterListViewColumnHeaderStateInfo temp = hitTestInfoNew.ColumnHeaderStateInfo;
            // Same Hot-to-Normal collapse as on the old side, so moving between Normal and Hot
            // compares as equal.
            var columnHeaderState = (temp.ColumnHeaderState == BetterListViewColumnHeaderState.Normal || temp.ColumnHeaderState == BetterListViewColumnHeaderState.Hot ? BetterListViewColumnHeaderState.Normal : temp.ColumnHeaderState);
            stateInfoNew = new BetterListViewColumnHeaderStateInfo(columnHeaderState, temp.SortOrder);
          }
          else
          {
            stateInfoNew = BetterListViewColumnHeaderStateInfo.Empty;
          }

          // Repaints when header hot tracking is on, or when the normalised state changed. For
          // example, releasing a pressed header gives old Pressed and new Normal, which differ.
          // Moving from header A to header B with hot tracking off, both Normal with the same sort
          // order, gives equal states, so nothing is invalidated.
          if ((HotTracking & BetterListViewHotTracking.ColumnHeaderHot) == BetterListViewHotTracking.ColumnHeaderHot || 
              stateInfoOld != stateInfoNew)
          {
            Rectangle bounds1;
            if (columnHeaderOld != null)
            {
              // BoundsOuter is the header's full outer rectangle in layout coordinates. The offset
              // then moves it into the space that Invalidate works in.
              bounds1 = ((IBetterListViewLayoutElementDisplayable) columnHeaderOld).LayoutBounds.BoundsOuter;
              bounds1.Offset(offset);
            }
            else
            {
              bounds1 = Rectangle.Empty;
            }
            Rectangle bounds2;
            if (columnHeaderNew != null)
            {
              bounds2 = ((IBetterListViewLayoutElementDisplayable) columnHeaderNew).LayoutBounds.BoundsOuter;
              bounds2.Offset(offset);
            }
            else
            {
              bounds2 = Rectangle.Empty;
            }

            // When the same header object is hit before and after, one rectangle is enough.
            // Otherwise both rectangles are repainted, so the old header loses its look and the
            // new one gains it.
            if (ReferenceEquals(columnHeaderOld, columnHeaderNew))
            {
              if (columnHeaderOld != null) Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw, bounds1);
            }
            else
            {
              if (columnHeaderOld != null) Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw, bounds1);
              if (columnHeaderNew != null) Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw, bounds2);
            }
          }
        }

        // Items and groups sit in the scrolled content area, so they are offset by ContentOffset
        // rather than ItemsOrigin.
        offset = ContentOffset;

        // Invalidate the old and new hit items, if any
        BetterListViewItem itemOld = hitTestInfoOld.ItemSelection ?? hitTestInfoOld.ItemDisplay;
        // The selection item wins over the display item. ItemDisplay is used only when
        // ItemSelection is null.
        BetterListViewItem itemNew = hitTestInfoNew.ItemSelection ?? hitTestInfoNew.ItemDisplay;
        {
          BetterListViewItemStateInfo stateInfoOld;
          if (itemOld != null)
          {
            BetterListViewItemStateInfo temp = hitTestInfoOld.ItemStateInfo;
            // The item's own state is forced to Normal. Only the expand button and check box
            // states take part in the comparison, and plain hovering repaints only through the
            // ItemHot test below.
            stateInfoOld = new BetterListViewItemStateInfo(BetterListViewItemState.Normal, temp.ExpandButtonState, temp.CheckBoxStates);
          }
          else
          {
            stateInfoOld = BetterListViewItemStateInfo.Empty;
          }
          BetterListViewItemStateInfo stateInfoNew;
          if (itemNew != null)
          {
            BetterListViewItemStateInfo temp = hitTestInfoNew.ItemStateInfo;
            // Same normalisation as the old item, so two items whose buttons and check boxes look
            // alike compare as equal.
            stateInfoNew = new BetterListViewItemStateInfo(BetterListViewItemState.Normal, temp.ExpandButtonState, temp.CheckBoxStates);
          }
          else
          {
            stateInfoNew = BetterListViewItemStateInfo.Empty;
          }

          // Repaints when item hot tracking is on, or when an expand button or check box state
          // changed, for example when the pointer enters a check box.
          if ((HotTracking & BetterListViewHotTracking.ItemHot) == BetterListViewHotTracking.ItemHot ||
              stateInfoOld != stateInfoNew)
          {
            Rectangle bounds1;
            if (itemOld != null)
            {
              // GetItemInvalidationBounds returns the item's repaint rectangle before the content
              // offset is applied.
              bounds1 = GetItemInvalidationBounds(itemOld);
              bounds1.Offset(offset);
            }
            else
            {
              bounds1 = Rectangle.Empty;
            }
            Rectangle bounds2;
            if (itemNew != null)
            {
              bounds2 = GetItemInvalidationBounds(itemNew);
              bounds2.Offset(offset);
            }
            else
            {
              bounds2 = Rectangle.Empty;
            }

            // A single invalidation when the same item stays hit. Otherwise both the item being
            // left and the item being entered are redrawn.
            if (ReferenceEquals(itemOld, itemNew))
            {
              if (itemOld != null) Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw, bounds1);
            }
            else
            {
              if (itemOld != null) Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw, bounds1);
              if (itemNew != null) Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw, bounds2);
            }
          }
        }

        // Invalidate the old and new hit groups, if any
        BetterListViewGroup groupOld = hitTestInfoOld.Group;
        BetterListViewGroup groupNew = hitTestInfoNew.Group;
        {
          BetterListViewGroupStateInfo stateInfoOld;
          if (groupOld != null)
          {
            BetterListViewGroupStateInfo temp = hitTestInfoOld.GroupStateInfo;
            // The group state is forced to Normal, so only the expand button state is compared.
            // Hovering over a group repaints only through the GroupHot test.
            stateInfoOld = new BetterListViewGroupStateInfo(BetterListViewGroupState.Normal, temp.ExpandButtonState);
          }
          else
          {
            stateInfoOld = BetterListViewGroupStateInfo.Empty;
          }
          BetterListViewGroupStateInfo stateInfoNew;
          if (groupNew != null)
          {
            BetterListViewGroupStateInfo temp = hitTestInfoNew.GroupStateInfo;
            stateInfoNew = new BetterListViewGroupStateInfo(BetterListViewGroupState.Normal, temp.ExpandButtonState);
          }
          else
          {
            stateInfoNew = BetterListViewGroupStateInfo.Empty;
          }

          // Repaints when group hot tracking is on, or when a group's expand button state changed
          // between the two hit tests.
          if ((HotTracking & BetterListViewHotTracking.GroupHot) == BetterListViewHotTracking.GroupHot ||
              stateInfoOld != stateInfoNew)
          {
            Rectangle bounds1;
            if (groupOld != null)
            {
              // The group's layout bounds are cast to BetterListViewGroupBounds to reach
              // BoundsSelection. The cast throws InvalidCastException if they are of another type.
              bounds1 = ((BetterListViewGroupBounds) ((IBetterListViewLayoutElementDisplayable) groupOld).LayoutBounds).BoundsSelection;
              bounds1.Offset(offset);
            }
            else
            {
              bounds1 = Rectangle.Empty;
            }
            Rectangle bounds2;
            if (groupNew != null)
            {
              bounds2 = ((BetterListViewGroupBounds) ((IBetterListViewLayoutElementDisplayable) groupNew).LayoutBounds).BoundsSelection;
              bounds2.Offset(offset);
            }
            else
            {
              bounds2 = Rectangle.Empty;
            }

            // The same one-or-two rectangle rule as for headers and items.
            if (ReferenceEquals(groupOld, groupNew))
            {
              if (groupOld != null) Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw, bounds1);
            }
            else
            {
              if (groupOld != null) Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw, bounds1);
              if (groupNew != null) Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw, bounds2);
            }
          }
        }
      }
      else
      {
        // Always invalidate all drawing. This might flash too much.
        Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
      }

      // Store the new hit test information
      hitTestResult = hitTestInfoNew;

      // Raise the HitTestChanged event
      OnHitTestChanged(new BetterListViewHitTestChangedEventArgs(hitTestInfoOld, hitTestInfoNew));
    }

    #endregion
    #region OnHandleCreated

    /// <summary>Raises the <see cref="Control.HandleCreated"/> event.</summary>
    protected override void OnHandleCreated(EventArgs eventArgs)
    {
      // Call the base event
      base.OnHandleCreated(eventArgs);

      // Perform pending postponed calls
      ExecutePostponedCalls(PostponedCallKind.HandleCreated);
    }

    #endregion

    #endregion
    #region BetterListView.Methods (Private)

    #region ProcessInvalidation

    /// <summary>
    /// Applies pending invalidation in a fixed order: rebuild, focus check, layout with column
    /// auto-resize, scroll-bar visibility, position recalculation, scroll bars, ensure-visible,
    /// layout cache, redraw. Levels are compared with &gt;=, so a higher level also runs every step
    /// guarded by a lower one. Only Setup, the top level, is matched exactly.
    /// </summary>
    private void ProcessInvalidation()
    {
      // Setup rebuilds the layout from scratch before any other step. This is the only level
      // tested with ==.
      if (InvalidationInfo.Level == BetterListViewInvalidationLevel.Setup) RebuildLayout();

      // Drop focus from an element that is no longer alive
      IBetterListViewStateElement focusedElement = CurrentFocus.Element as IBetterListViewStateElement;
      // A focused state element whose IsAlive is false is replaced by an empty focus target, with
      // UserCode as the change mode. A focused element that is not a state element is left as it
      // is.
      if (focusedElement != null && !focusedElement.IsAlive)
      {
        SetFocusedElement(SelectionTarget.Empty, BetterListViewSelectionChangeMode.UserCode);
      }

      // Layout repeats for as long as a postponed column auto-resize actually runs, because
      // resizing columns changes widths that the layout depends on. The loop ends once
      // TryExecutePostponedCall finds no entry, since it removes each entry before invoking it. It
      // goes on only while the invoked resize keeps queueing new ones.
      while (true)
      {
        if (InvalidationInfo.Level >= BetterListViewInvalidationLevel.Layout)
        {
          // Lays out content using the current scroll bar visibility. The visibility itself is
          // updated after this loop, at Resize level.
          LayoutContent(HScrollBarVisible, VScrollBarVisible);
        }

        try
        {
          // TryExecutePostponedCall checks only for a handle, not IsUpdating, so the resize runs
          // inside this update block. ExecutePostponedCalls would skip it here.
          BeginUpdate();

          // Resize columns and lay out again when they changed
          if (TryExecutePostponedCall(BetterListViewPostponedCallType.AutoResizeColumns, PostponedCallKind.Layout)) continue;
        }
        finally
        {
          // The finally block runs on continue and on exceptions too, so every BeginUpdate in the
          // loop is matched by EndUpdate(true).
          EndUpdate(true);
        }
        break;
      }

      // Resize level and above recompute which scroll bars are shown, after layout has produced
      // the content size.
      if (InvalidationInfo.Level >= BetterListViewInvalidationLevel.Resize) UpdateScrollBarVisibility();

      // RecalculateLayout is called only when the Position flag is set, because && short-circuits.
      // If it returns false, the flag stays set and a later pass tries again.
      if ((InvalidationInfo.Flags & BetterListViewInvalidationFlags.Position) == BetterListViewInvalidationFlags.Position && RecalculateLayout())
      {
        // Only Position is cleared; level, other flags and region are kept. For example, Flags
        // Position|Draw becomes Draw.
        InvalidationInfo = new BetterListViewInvalidationInfo(InvalidationInfo.Level, InvalidationInfo.Flags & (~BetterListViewInvalidationFlags.Position), InvalidationInfo.Region);
      }

      // Scroll bar ranges are updated before the ensure-visible call that follows, which runs
      // regardless of level when such a call is pending.
      if (InvalidationInfo.Level >= BetterListViewInvalidationLevel.Scroll) UpdateScrollBars();

      // Perform ensure visible
      TryExecutePostponedCall(BetterListViewPostponedCallType.EnsureVisible, PostponedCallKind.EnsureVisible);

      // Cache level and above refresh the layout cache after scrolling has settled.
      if (InvalidationInfo.Level >= BetterListViewInvalidationLevel.Cache) UpdateLayoutCache();

      // Check if we need to redraw the control
      if ((InvalidationInfo.Flags & BetterListViewInvalidationFlags.Draw) == BetterListViewInvalidationFlags.Draw && Visible)
      {
        // Runs only when Draw is set and the control is Visible. While the control is hidden, Draw
        // stays set, so a later pass still redraws.
        DrawingRedraw();

        // Remove the BetterListViewInvalidationFlags.Draw flag
        InvalidationInfo = new BetterListViewInvalidationInfo(InvalidationInfo.Level, InvalidationInfo.Flags & (~BetterListViewInvalidationFlags.Draw), InvalidationInfo.Region);
      }
    }

    #endregion
    #region QueuePostponedCall

    /// <summary>Postpones an action to be performed in the nearest main event loop.</summary>
    /// <param name="type">Type of call.</param>
    /// <param name="new_delegate">The new delegate to be called.</param>
    /// <param name="new_arguments">The new arguments to call with the delegate.</param>
    /// <param name="new_waitLevel">The wait level to call this postponed action.</param>
    private void QueuePostponedCall(BetterListViewPostponedCallType type, Delegate new_delegate, object[] new_arguments, PostponedCallKind new_waitLevel)
    {
      // Check if we already have a postponed container for this type
      if (postponedCalls.ContainsKey(type))
      {
        // Update existing postponed invalidation
        switch (type)
        {
          // Resize requests are merged rather than replaced. arguments[0] maps each column to a
          // resize style. The existing entry keeps its delegate and wait level, and only its
          // dictionary changes. For example, pending {A:X} plus new {A:Y, B:Z} gives {A:Y, B:Z}.
          case BetterListViewPostponedCallType.AutoResizeColumns:
            // Both casts throw InvalidCastException if argument 0 is not this dictionary type.
            var old_resizeColumns = (Dictionary<BetterListViewColumnHeader, BetterListViewColumnHeaderAutoResizeStyle>) this.postponedCalls[type].arguments[0];
            var new_resizeColumns = (Dictionary<BetterListViewColumnHeader, BetterListViewColumnHeaderAutoResizeStyle>) new_arguments[0];
            
            foreach (KeyValuePair<BetterListViewColumnHeader, BetterListViewColumnHeaderAutoResizeStyle> item in new_resizeColumns)
            {
              BetterListViewColumnHeader columnHeader = item.Key;
              BetterListViewColumnHeaderAutoResizeStyle resizeStyle = item.Value;
              
              // Remove old instruction, if any, and overwrite it with the new one
              old_resizeColumns.Remove(columnHeader);
              // Add alone would throw ArgumentException for a column that is already pending. The
              // Remove above makes it an overwrite.
              old_resizeColumns.Add(columnHeader, resizeStyle);
            }
            break;
          // For every other type, the newest call replaces the pending one entirely, including its
          // delegate, arguments and wait level. Only the last call queued of each type runs.
          default:
            postponedCalls[type] = new PostponedCall(new_delegate, new_arguments, new_waitLevel);
            break;
        }
      }
      else
      {
        // Add new postponed invalidation
        postponedCalls.Add(type, new PostponedCall(new_delegate, new_arguments, new_waitLevel));
      }
    }

    #endregion
    #region ExecutePostponedCalls

    /// <summary>Performs the requested pending postponed calls.</summary>
    /// <param name="level">Defines the wait level of pending postponed calls to perform. Pending postponed calls that have waitLevel
    ///                     greater than the specified level will remain pending until the control is updated.</param>
    private void ExecutePostponedCalls(PostponedCallKind level)
    {
      // While updating or without a handle, nothing runs and every queued call stays pending for a
      // later attempt.
      if (IsUpdating || !IsHandleCreated) return;

      // Enum.GetValues returns the values in ascending order of their underlying value, which
      // fixes the order in which types run. Each type whose wait level is above the given level
      // stays queued.
      foreach (BetterListViewPostponedCallType type in Enum.GetValues(typeof(BetterListViewPostponedCallType)))
      {
        TryExecutePostponedCall(type, level);
      }
    }

    /// <summary>Performs pending postponed calls.</summary>
    /// <param name="type">The type of pending postponed call to perform.</param>
    /// <param name="level">Defines the wait level of pending postponed call to perform. Pending postponed call that has waitLevel
    ///                     greater than the specified level will remain pending until the control is updated.</param>
    private bool TryExecutePostponedCall(BetterListViewPostponedCallType type, PostponedCallKind level)
    {
      // Without a window handle, the call stays queued and false is returned. Control.Invoke needs
      // a handle to marshal the call.
      if (!IsHandleCreated) return false;

      // Check if the requested postponed call type exists
      if (!postponedCalls.TryGetValue(type, out PostponedCall postponedCall)) return false;

      // If we defined some wait level, check if we need to wait before performing pending postponed call
      if (postponedCall.waitLevel > level) return false;

      // Remove the postponed call, we are currently performing it
      postponedCalls.Remove(type);

      // Perform the invocation
      Invoke(postponedCall.method, postponedCall.arguments);

      // True tells the caller that a call was actually invoked, which ProcessInvalidation uses to
      // repeat layout. The entry is removed before the invocation, so a call that throws is not
      // retried, and one that re-queues its own type is kept for later.
      return true;
    }

    #endregion
    #region InvalidateStateArea

    /// <summary>Invalidates the area affected by the specified interaction state.</summary>
    /// <param name="interaction">The interaction state whose area should be refreshed.</param>
    private void InvalidateStateArea(InteractionState interaction)
    {
      // If bounds is still empty after the branches below, the method returns without invalidating
      // anything.
      Rectangle bounds = Rectangle.Empty;
      BetterListViewState state = interaction.State;
      if (state == BetterListViewState.ColumnBeforeClick)
      {
        // A header that is about to be clicked repaints only its own outer rectangle.
        bounds = ((IBetterListViewLayoutElementDisplayable) interaction.ColumnReorder.ColumnHeader).LayoutBounds.BoundsOuter;
      }
      else if (state == BetterListViewState.ColumnBeforeResize)
      {
        bounds = ((IBetterListViewLayoutElementDisplayable) interaction.ColumnResize.ColumnHeader).LayoutBounds.BoundsOuter;
      }
      else if (state == BetterListViewState.ColumnReorder)
      {
        // Reordering can move any header, so the whole columns area is repainted.
        bounds = ColumnsArea;
      }
      else if (state == BetterListViewState.ItemBeforeCheckKeyboard || state == BetterListViewState.ItemBeforeCheckMouse)
      {
        // The item that owns the sub-item whose check box is being toggled.
        BetterListViewItem itemCheck = interaction.CheckBox.SubItem.Item;
        bounds = GetItemInvalidationBounds(itemCheck);
      }
      else if (state == BetterListViewState.ItemBeforeDrag || state == BetterListViewState.ItemDrag)
      {
        // Items with IsAlive false are skipped. The first rectangle seeds bounds directly, because
        // a union with the empty rectangle would stretch to the origin: Union(Empty,
        // (50,40,10,10)) gives (0,0,60,50).
        foreach (BetterListViewItem itemDrag in interaction.DragControllerState.Items)
        {
          if (!((IBetterListViewStateElement) itemDrag).IsAlive) continue;
          Rectangle itemDragBounds = GetItemInvalidationBounds(itemDrag);
          bounds = bounds.IsEmpty ? itemDragBounds : Rectangle.Union(bounds, itemDragBounds);
        }
      }
      else if (state == BetterListViewState.ItemBeforeSelection || state == BetterListViewState.ItemSelection)
      {
        // Entries are read as object and cast, so every entry must implement both
        // IBetterListViewStateElement and IBetterListViewLayoutElementDisplayable, or an
        // InvalidCastException is thrown.
        foreach (object item in interaction.DragSelection.SelectedItems)
        {
          if (!((IBetterListViewStateElement) item).IsAlive) continue;
          // Selected items use their extended outer bounds, while deselected ones use GetItemInvalidationBounds.
          // Each selected entry is cast to both layout interfaces, so it must implement them.
          Rectangle itemBounds = ((IBetterListViewLayoutElementDisplayable) item).LayoutBounds.BoundsOuterExtended;
          bounds = bounds.IsEmpty ? itemBounds : Rectangle.Union(bounds, itemBounds);
        }
        // Deselected items join the same union, so items leaving and entering the selection
        // repaint in one invalidation.
        foreach (BetterListViewItem item in interaction.DragSelection.DeselectedItems)
        {
          if (!((IBetterListViewStateElement) item).IsAlive) continue;
          Rectangle itemBounds = GetItemInvalidationBounds(item);
          bounds = bounds.IsEmpty ? itemBounds : Rectangle.Union(bounds, itemBounds);
        }
      }
      else if (state != BetterListViewState.Normal)
      {
        // Any other state that is not Normal repaints the whole inner client rectangle. Normal
        // leaves bounds empty, so nothing happens.
        bounds = ClientRectangleInner;
      }
      if (bounds.IsEmpty) return;
      // All of the bounds above, including header and column rectangles, are shifted by
      // ContentOffset before invalidation.
      bounds.Offset(ContentOffset);

      // Invalidate our region
      Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw, bounds);
    }

    #endregion
    #region AppendDiagnostics

    /// <summary>
    /// Appends a multi-line text dump of the control's state to the given builder, in sections
    /// separated by dashed lines. Some section titles come from ResourceStrings by numeric id.
    /// Sections for interaction parts, the current selection and the hit test are added only when
    /// that part is non-empty.
    /// </summary>
    private void AppendDiagnostics(ref StringBuilder result)
    {
      result.AppendLine("---------------------------------------------"); // <--- Form
      result.AppendLine(ResourceStrings.Get(13378));
      result.AppendLine("---------------------------------------------");
      {
        // FindForm can return null when the control is not on a form; "null" is printed in that
        // case.
        System.Windows.Forms.Form debug_form = FindForm();
        result.AppendLine(string.Format(" Form (Parent) position: {0}", debug_form == null ? "null" : debug_form.Bounds.ToString()));
        result.AppendLine(string.Format(" MousePosition: {0}", Control.MousePosition));
        result.AppendLine(string.Format(" MouseButtons: {0}", Control.MouseButtons));
      }
      result.AppendLine(string.Format(" MouseButtons: {0}", Control.MouseButtons));
      result.AppendLine(string.Format(" ModifierKeys: {0}", Control.ModifierKeys));
      result.AppendLine("---------------------------------------------"); // <--- BetterListView
      result.AppendLine(ResourceStrings.Get(27730));
      result.AppendLine("---------------------------------------------");
      result.AppendLine(string.Format(" IsUpdating: {0}", IsUpdating));
      result.AppendLine(string.Format(" LastColumnsWidth: {0}", selectionChangedSuspendCount));
      result.AppendLine(string.Format(" LastGroupsWidth: {0}", sortSuspendCount));
      result.AppendLine(string.Format(" VScrollBarVisible: {0}", VScrollBarVisible));
      result.AppendLine(string.Format(" HScrollBarVisible: {0}", HScrollBarVisible));
      // An empty range prints "null"; otherwise it prints "start, end".
      result.AppendLine(string.Format(" VScrollBarMaximum: {0}", columnRange.IsEmpty ? "null" : string.Format("{0}, {1}", columnRange.Start, columnRange.End)));
      result.AppendLine(string.Format(" HScrollBarMaximum: {0}", groupRange.IsEmpty ? "null" : string.Format("{0}, {1}", groupRange.Start, groupRange.End)));
      result.AppendLine(string.Format(" GugScrollBarMaximum: {0}", itemRange.IsEmpty ? "null" : string.Format("{0}, {1}", itemRange.Start, itemRange.End)));
      result.AppendLine(string.Format(" VNoScrollScrollBarMaximum: {0}", selectableItemRange.IsEmpty ? "null" : string.Format("{0}, {1}", selectableItemRange.Start, selectableItemRange.End)));

      result.AppendLine(" [Visible items]");
      // One line per visible item, using the item's ToString.
      foreach (BetterListViewItem item in visibleItems)
      {
        result.AppendLine(item.ToString());
      }
      // The NewLine prefix puts the collection text on its own lines below the label.
      result.AppendLine(string.Format(" [Columns] ({0})", Environment.NewLine + Columns.ToString(true)));
      result.AppendLine(string.Format(" [Items] ({0})", Environment.NewLine + Items.ToString(true)));
      result.AppendLine("---------------------------------------------"); // <--- Interaction state
      result.AppendLine(ResourceStrings.Get(14001));
      result.AppendLine("---------------------------------------------");
      // SelectionState.State and SelectionState.Info describe the current interaction and are
      // always printed.
      result.AppendLine(string.Format(" InvalidationInfo.Level: {0}", SelectionState.State));
      result.AppendLine(string.Format(" InvalidationInfo.Region: {0}", SelectionState.Info));
      // Each block below starts with a blank line and appears only when its part of SelectionState
      // is non-empty.
      if (!SelectionState.ColumnReorder.IsEmpty)
      {
        result.AppendLine();
        result.AppendLine("---------------------------------------------"); // <--- Column click
        result.AppendLine(ResourceStrings.Get(13951));
        result.AppendLine("---------------------------------------------");
        result.AppendLine(string.Format(ResourceStrings.Get(13904), SelectionState.ColumnReorder.Button));
        result.AppendLine(string.Format(ResourceStrings.Get(13888), SelectionState.ColumnReorder.ColumnHeader));
      }
      if (!SelectionState.ColumnResize.IsEmpty)
      {
        result.AppendLine();
        result.AppendLine("---------------------------------------------"); // <--- Column resize
        result.AppendLine(ResourceStrings.Get(13858));
        result.AppendLine("---------------------------------------------");
        result.AppendLine(string.Format(ResourceStrings.Get(13904), SelectionState.ColumnResize.Button));
        result.AppendLine(string.Format(ResourceStrings.Get(13888), SelectionState.ColumnResize.ColumnHeader));
        result.AppendLine(string.Format(ResourceStrings.Get(13848), SelectionState.ColumnResize.StartWidth));
        result.AppendLine(string.Format(ResourceStrings.Get(14321), SelectionState.ColumnResize.StartLocation));
        result.AppendLine(string.Format(ResourceStrings.Get(14317), SelectionState.ColumnResize.Width));
      }
      if (!SelectionState.ColumnReorder.IsEmpty)
      {
        result.AppendLine();
        result.AppendLine("---------------------------------------------"); // <--- Column reorder
        result.AppendLine(ResourceStrings.Get(14282));
        result.AppendLine("---------------------------------------------");
        result.AppendLine(string.Format(ResourceStrings.Get(13904), SelectionState.ColumnReorder.Button));
        result.AppendLine(string.Format(ResourceStrings.Get(14241), SelectionState.ColumnReorder.StartLocation));
        result.AppendLine(string.Format(ResourceStrings.Get(13888), SelectionState.ColumnReorder.ColumnHeader));
        result.AppendLine(string.Format(ResourceStrings.Get(14215), SelectionState.ColumnReorder.TargetIndex));
      }
      if (!SelectionState.CheckBox.IsEmpty)
      {
        result.AppendLine();
        result.AppendLine("---------------------------------------------"); // <--- Check box
        result.AppendLine(ResourceStrings.Get(14193));
        result.AppendLine("---------------------------------------------");
        result.AppendLine(string.Format(ResourceStrings.Get(14186), SelectionState.CheckBox.SubItem));
        result.AppendLine(string.Format(" [Items] ({0})", Environment.NewLine + SelectionState.CheckBox.Items.ToString(true)));
      }
      // Drag details: the start item, the dragged items and the starting bounds position.
      if (!SelectionState.DragControllerState.IsEmpty)
      {
        result.AppendLine();
        result.AppendLine("---------------------------------------------"); // <--- Drag
        result.AppendLine(" [InvalidationInfo.DragBeforeItems]");
        result.AppendLine("---------------------------------------------");
        result.AppendLine(string.Format(" [InvalidationInfo.DragBeforeItems.StartItem] {0}", SelectionState.DragControllerState.StartItem));
        result.AppendLine(string.Format(" [InvalidationInfo.DragBeforeItems.Items] {0}", Environment.NewLine + SelectionState.DragControllerState.Items.ToString(true)));
        result.AppendLine(string.Format(" [InvalidationInfo.DragBeforeItems.BoundsStartingPosition] {0}", SelectionState.DragControllerState.BoundsStartingPosition));
      }
      if (!SelectionState.DragSelection.IsEmpty)
      {
        result.AppendLine();
        result.AppendLine("---------------------------------------------"); // <--- Selection
        result.AppendLine(" [InvalidationInfo.SelectBeforeItems]");
        result.AppendLine("---------------------------------------------");
        result.AppendLine(string.Format(ResourceStrings.Get(13904), SelectionState.DragSelection.SelectAction));
        result.AppendLine(string.Format(" [InvalidationInfo.SelectBeforeItems.SelectReason] {0}", SelectionState.DragSelection.SelectReason));
        result.AppendLine(string.Format(" [InvalidationInfo.SelectBeforeItems.SelectedItems] {0}", Environment.NewLine + SelectionState.DragSelection.SelectedItems.ToString(true)));
        result.AppendLine(string.Format(" [InvalidationInfo.SelectBeforeItems.DeselectedItems] {0}", Environment.NewLine + SelectionState.DragSelection.DeselectedItems.ToString(true)));
        result.AppendLine(string.Format(" [InvalidationInfo.SelectBeforeItems.FocusedItemOld] {0}", SelectionState.DragSelection.FocusedItemOld));
        result.AppendLine(string.Format(" [InvalidationInfo.SelectBeforeItems.FocusedItemNew] {0}", SelectionState.DragSelection.FocusedItemNew));
      }
      if (!SelectionState.ItemEdit.IsEmpty)
      {
        result.AppendLine();
        result.AppendLine("---------------------------------------------"); // <--- Edit
        result.AppendLine(ResourceStrings.Get(14447));
        result.AppendLine("---------------------------------------------");
        result.AppendLine(string.Format(ResourceStrings.Get(14186), SelectionState.ItemEdit.SubItem));
        result.AppendLine(string.Format(ResourceStrings.Get(14426), SelectionState.ItemEdit.Value));
      }
      if (!CurrentSelection.IsEmpty)
      {
        result.AppendLine();
        result.AppendLine("---------------------------------------------"); // <--- CurrentSelection
        result.AppendLine(ResourceStrings.Get(14397));
        result.AppendLine("---------------------------------------------");
        result.AppendLine(string.Format(" [InvalidationInfo.SelectBeforeItems.SelectedItems] {0}", Environment.NewLine + CurrentSelection.Items.ToString(true)));
        result.AppendLine(ResourceStrings.Get(14371));
        // Lists each selected item with its address, then the selection anchor.
        foreach (KeyValuePair<BetterListViewItem, BetterListViewAddress> pair in CurrentSelection.Items)
        {
          result.AppendLine(string.Format(ResourceStrings.Get(14354), pair.Key, pair.Value));
        }
        result.AppendLine(string.Format(ResourceStrings.Get(14340), CurrentSelection.Anchor));
      }

      // The hit test block is skipped entirely when HitTestResult is empty. Its state sub-blocks
      // are each added only when their own state info is non-empty.
      if (!HitTestResult.IsEmpty)
      {
        result.AppendLine();
        result.AppendLine("---------------------------------------------"); // <--- HitTestResult
        result.AppendLine(" [LastHitTestInfo]");
        result.AppendLine("---------------------------------------------");
        result.AppendLine(string.Format(" [LastHitTestInfo.Locations] {0}", HitTestResult.Locations));
        result.AppendLine(string.Format(" [LastHitTestInfo.ColumnHeader] {0}", HitTestResult.ColumnHeader));
        result.AppendLine(string.Format(" [LastHitTestInfo.ColumnHeaderPart] {0}", HitTestResult.ColumnHeaderPart));
        result.AppendLine(string.Format(" [LastHitTestInfo.ItemDisplay] {0}", HitTestResult.ItemDisplay));
        result.AppendLine(string.Format(" [LastHitTestInfo.ItemPartDisplay] {0}", HitTestResult.ItemPartDisplay));
        result.AppendLine(string.Format(" [LastHitTestInfo.ItemSelection] {0}", HitTestResult.ItemSelection));
        result.AppendLine(string.Format(" [LastHitTestInfo.ItemPartSelection] {0}", HitTestResult.ItemPartSelection));
        result.AppendLine(string.Format(ResourceStrings.Get(14186), HitTestResult.SubItem));
        result.AppendLine(string.Format(" [LastHitTestInfo.SubItemPart] {0}", HitTestResult.SubItemPart));
        result.AppendLine(string.Format(" [LastHitTestInfo.Group] {0}", HitTestResult.Group));
        result.AppendLine(string.Format(" [LastHitTestInfo.GroupPart] {0}", HitTestResult.GroupPart));

        if (!HitTestResult.ColumnHeaderStateInfo.IsEmpty)
        {
          result.AppendLine();
          result.AppendLine("---------------------------------------------"); // <--- HitTestResult.ColumnHeaderStateInfo
          result.AppendLine(" [LastHitTestInfo.ColumnHeaderStateInfo]");
          result.AppendLine("---------------------------------------------");
          result.AppendLine(string.Format(" [LastHitTestInfo.ColumnHeaderStateInfo.ColumnHeaderState] {0}", HitTestResult.ColumnHeaderStateInfo.ColumnHeaderState));
          result.AppendLine(string.Format(" [LastHitTestInfo.ColumnHeaderStateInfo.SortOrder] {0}", HitTestResult.ColumnHeaderStateInfo.SortOrder));
        }

        if (!HitTestResult.ItemStateInfo.IsEmpty)
        {
          result.AppendLine();
          result.AppendLine("---------------------------------------------"); // <--- HitTestResult.ItemStateInfo
          result.AppendLine(" [LastHitTestInfo.ItemStateInfo]");
          result.AppendLine("---------------------------------------------");
          // For items, only ItemState is printed, not the expand button or check box states.
          result.AppendLine(HitTestResult.ItemStateInfo.ItemState.ToString());
        }

        if (!HitTestResult.GroupStateInfo.IsEmpty)
        {
          result.AppendLine();
          result.AppendLine("---------------------------------------------"); // <--- HitTestResult.GroupStateInfo
          result.AppendLine(" [LastHitTestInfo.GroupStateInfo]");
          result.AppendLine("---------------------------------------------");
          result.AppendLine(string.Format(" [LastHitTestInfo.GroupStateInfo.GroupState] {0}", HitTestResult.GroupStateInfo.GroupState));
          result.AppendLine(string.Format(" [LastHitTestInfo.GroupStateInfo.ExpandButtonState] {0}", HitTestResult.GroupStateInfo.ExpandButtonState));
        }
      }
    }

    #endregion
    #region GetColumnHeaderState

    /// <summary>Returns state information for the specified column header.</summary>
    /// <param name="columnHeader">The column for which to get state information for.</param>
    /// <param name="hitTestLocations">The hit test location information.</param>
    /// <returns>State information for the specified column header.</returns>
    private BetterListViewColumnHeaderStateInfo GetColumnHeaderState(BetterListViewColumnHeader columnHeader, BetterListViewHitTestLocations hitTestLocations)
    {
      // The style is resolved against this control, so an effective style can differ from the
      // header's own setting.
      BetterListViewColumnHeaderStyle columnHeaderStyle = columnHeader.GetEffectiveStyle(this);

      bool isClickable = false;
      bool isSorting = false;
      // A header with style None is neither clickable nor sorting, so it always comes out as Normal.
      if (columnHeaderStyle != BetterListViewColumnHeaderStyle.None)
      {
        // Clickable, Sortable and Unsortable count as clickable. Any other style that is not None
        // is not clickable but can still show as Sorted.
        isClickable = columnHeaderStyle == BetterListViewColumnHeaderStyle.Clickable ||
                      columnHeaderStyle == BetterListViewColumnHeaderStyle.Sortable ||
                      columnHeaderStyle == BetterListViewColumnHeaderStyle.Unsortable;
        // A header counts as sorting only when its index is in SortList and its SortOrder is not
        // None. For example, an index in SortList with SortOrder None shows Normal.
        isSorting = SortList.Contains(columnHeader.Index) && !(columnHeader.SortOrder == BetterListViewSortOrder.None);
      }
      // Hot tracking for headers is a flag within HotTracking, so it is tested with a mask rather
      // than equality.
      bool isHotTracking = (HotTracking & BetterListViewHotTracking.ColumnHeaderHot) == BetterListViewHotTracking.ColumnHeaderHot;

      BetterListViewColumnHeaderState columnHeaderState;
      // Hover and press states apply only while the hit-test locations include ColumnHeader,
      // outside design mode and when not read-only. Otherwise the header shows only Sorted or
      // Normal.
      if ((hitTestLocations & BetterListViewHitTestLocations.ColumnHeader) == BetterListViewHitTestLocations.ColumnHeader && !DesignMode && !ReadOnly)
      {
        // In the Normal interaction state, Hot wins over Sorted. A sorted, clickable header under
        // the pointer with hot tracking on shows Hot.
        if (SelectionState.State == BetterListViewState.Normal)
        {
          if (isClickable && isHotTracking)
          {
            columnHeaderState = BetterListViewColumnHeaderState.Hot;
          }
          else
          {
            columnHeaderState = isSorting ? BetterListViewColumnHeaderState.Sorted : BetterListViewColumnHeaderState.Normal;
          }
        }
        else if (SelectionState.State == BetterListViewState.ColumnBeforeClick &&
                 ReferenceEquals(columnHeader, SelectionState.ColumnReorder.ColumnHeader))
        {
          // Only the header that is about to be clicked shows Pressed, and only if it is
          // clickable. Other headers fall through to the final else branch.
          columnHeaderState = isClickable ? BetterListViewColumnHeaderState.Pressed : (isSorting ? BetterListViewColumnHeaderState.Sorted : BetterListViewColumnHeaderState.Normal);
        }
        else if (SelectionState.State == BetterListViewState.ColumnBeforeResize &&
                 ReferenceEquals(columnHeader, SelectionState.ColumnResize.ColumnHeader))
        {
          // The header about to be resized shows Hot, not Pressed, under the same clickable and
          // hot-tracking rule as in the Normal state.
          columnHeaderState = isClickable && isHotTracking ? BetterListViewColumnHeaderState.Hot : (isSorting ? BetterListViewColumnHeaderState.Sorted : BetterListViewColumnHeaderState.Normal);
        }
        else if (SelectionState.State == BetterListViewState.ColumnResize)
        {
          // During a resize this branch does not check which header is being resized, so any
          // clickable header passed in can show Hot.
          columnHeaderState = isClickable && isHotTracking ? BetterListViewColumnHeaderState.Hot : (isSorting ? BetterListViewColumnHeaderState.Sorted : BetterListViewColumnHeaderState.Normal);
        }
        else if (SelectionState.State == BetterListViewState.ColumnReorder)
        {
          // While columns are being reordered, headers never show Hot or Pressed, only Sorted or
          // Normal.
          columnHeaderState = isSorting ? BetterListViewColumnHeaderState.Sorted : BetterListViewColumnHeaderState.Normal;
        }
        else
        {
          // Any other interaction state, or a click or resize that targets another header, shows
          // only Sorted or Normal.
          columnHeaderState = isSorting ? BetterListViewColumnHeaderState.Sorted : BetterListViewColumnHeaderState.Normal;
        }
      }
      else
      {
        // Reached when the hit test locations lack ColumnHeader, in design mode, or when the
        // control is read-only.
        columnHeaderState = isSorting ? BetterListViewColumnHeaderState.Sorted : BetterListViewColumnHeaderState.Normal;
      }

      // The sort order is returned even when the state is Normal. UpdateHitTest compares it when
      // deciding whether to repaint.
      return new BetterListViewColumnHeaderStateInfo(columnHeaderState, columnHeader.SortOrder);
    }

    #endregion

    #endregion
  }
}
