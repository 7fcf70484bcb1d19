/*
 * Declares the control's action and appearance events and the protected methods that raise them.
 * Each event keeps its subscribers in a private delegate field, reached through add and remove
 * accessors that are synchronized on the control instance. Each On method invokes that field only
 * when it is not null. Several raisers do their own work around that call: the reorder and
 * auto-expand checks mark the event arguments invalid before handlers see them, the background
 * raiser paints first, the expand and collapse raisers notify accessibility clients afterwards,
 * and the embedded-control raiser either defers to a handler or builds a text box editor.
 * ResolveItemStyle turns an item's state flags into a layout style and an expand-button state.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Windows.Forms.ComponentModel;
using System.Windows.Forms.Design;
using System.Security.Cryptography;


namespace ComponentOwl.BetterListView
{
	public partial class BetterListView
	{
		#region Events
		/// <summary>
		/// Every event in this region follows the same shape: the public event only adds to or
		/// removes from a private delegate field, and the matching protected On method is the one
		/// place that invokes it.
		/// </summary>
		[Description("Occurs on decision whether a group or item should be auto-expanded")]
		[Category("Action")]
		public event BetterListViewCheckAutoExpandEventHandler CheckAutoExpand
		{
			// MethodImplOptions.Synchronized on an instance accessor locks the control instance,
			// so two threads subscribing at once cannot overwrite each other's combined delegate.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { checkAutoExpandHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { checkAutoExpandHandler -= value; }
		}

		[Category("Action")]
		[Description("Occurs on decision whether item can be reordered to a specific location")]
		public event BetterListViewCheckItemReorderEventHandler CheckItemReorder
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { checkItemReorderHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { checkItemReorderHandler -= value; }
		}

		/// <summary>
		/// ColumnClick and ColumnClicked use separate fields and argument types, so a subscriber to
		/// one is never invoked for the other.
		/// </summary>
		[Description("Occurs before a column header is clicked")]
		[Category("Action")]
		public event BetterListViewColumnClickEventHandler ColumnClick
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { columnClickHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { columnClickHandler -= value; }
		}

		[Category("Action")]
		[Description("Occurs after a column is clicked")]
		public event BetterListViewColumnClickedEventHandler ColumnClicked
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { columnClickedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { columnClickedHandler -= value; }
		}

		[Category("Action")]
		[Description("Occurs when a column header is being reordered")]
		public event BetterListViewColumnReorderEventHandler ColumnReorder
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { columnReorderHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { columnReorderHandler -= value; }
		}

		[Category("Action")]
		[Description("Occurs when a column header is being reordered")]
		public event BetterListViewColumnReorderedEventHandler ColumnReordered
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { columnReorderedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { columnReorderedHandler -= value; }
		}

		[Category("Action")]
		[Description("Occurs when a group is collapsed")]
		public event BetterListViewGroupCollapseEventHandler GroupCollapse
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { groupCollapseHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { groupCollapseHandler -= value; }
		}

		[Description("Occurs when a group is expanded")]
		[Category("Action")]
		public event BetterListViewGroupExpandEventHandler GroupExpand
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { groupExpandHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { groupExpandHandler -= value; }
		}

		[Description("Occurs when HitTest result has changed")]
		[Category("Action")]
		public event BetterListViewHitTestChangedEventHandler HitTestChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { hitTestChangedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { hitTestChangedHandler -= value; }
		}

		[Description("Occurs when an item has been activated")]
		[Category("Action")]
		public event BetterListViewItemActivateEventHandler ItemActivate
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { itemActivateHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { itemActivateHandler -= value; }
		}

		[Description("Occurs before items are checked")]
		[Category("Action")]
		public event BetterListViewItemCheckEventHandler ItemCheck
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { itemCheckHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { itemCheckHandler -= value; }
		}

		[Category("Action")]
		[Description("Occurs when an item check state has changed")]
		public event BetterListViewItemCheckedEventHandler ItemChecked
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { itemCheckedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { itemCheckedHandler -= value; }
		}

		[Description("Occurs when an item with children is collapsed")]
		[Category("Action")]
		public event BetterListViewItemCollapseEventHandler ItemCollapse
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { itemCollapseHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { itemCollapseHandler -= value; }
		}

		[Description("Occurs when an item with children is expanded")]
		[Category("Action")]
		public event BetterListViewItemExpandEventHandler ItemExpand
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { itemExpandHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { itemExpandHandler -= value; }
		}

		[Category("Action")]
		[Description("Occurs when item(s) have been reordered")]
		public event BetterListViewItemReorderEventHandler ItemReorder
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { itemReorderHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { itemReorderHandler -= value; }
		}

		/// <summary>
		/// ItemReorder and ItemReordered share a handler type but are stored in separate fields, so
		/// the same method can subscribe to both and is called once per raise.
		/// </summary>
		[Category("Action")]
		[Description("Occurs after item(s) have been reordered")]
		public event BetterListViewItemReorderEventHandler ItemReordered
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { itemReorderedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { itemReorderedHandler -= value; }
		}

		[Description("Occurs when item searching has been performed")]
		[Category("Action")]
		public event BetterListViewItemSearchEventHandler ItemSearch
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { itemSearchHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { itemSearchHandler -= value; }
		}

		[Category("Action")]
		[Description("Occurs when a custom editing control is requested")]
		public event BetterListViewRequestEmbeddedControlEventHandler RequestEmbeddedControl
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { requestEmbeddedControlHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { requestEmbeddedControlHandler -= value; }
		}

		/// <summary>
		/// Appearance events are raised from the drawing code; for DrawBackground the default
		/// painting is done before subscribers run.
		/// </summary>
		[Category("Appearance")]
		[Description("Occurs when background is drawn")]
		public event BetterListViewDrawBackgroundEventHandler DrawBackground
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { drawBackgroundHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { drawBackgroundHandler -= value; }
		}

		[Description("Occurs when column header is drawn")]
		[Category("Appearance")]
		public event BetterListViewDrawColumnHeaderEventHandler DrawColumnHeader
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { drawColumnHeaderHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { drawColumnHeaderHandler -= value; }
		}

		[Description("Occurs when column header background is drawn")]
		[Category("Appearance")]
		public event BetterListViewDrawColumnHeaderBackgroundEventHandler DrawColumnHeaderBackground
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { drawColumnHeaderBackgroundHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { drawColumnHeaderBackgroundHandler -= value; }
		}

		[Description("Occurs when drag selection is drawn")]
		[Category("Appearance")]
		public event BetterListViewDrawDragSelectionEventHandler DrawDragSelection
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { drawDragSelectionHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { drawDragSelectionHandler -= value; }
		}

		[Description("Occurs when group is drawn")]
		[Category("Appearance")]
		public event BetterListViewDrawGroupEventHandler DrawGroup
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { drawGroupHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { drawGroupHandler -= value; }
		}

		[Description("Occurs when group background is drawn")]
		[Category("Appearance")]
		public event BetterListViewDrawGroupBackgroundEventHandler DrawGroupBackground
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { drawGroupBackgroundHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { drawGroupBackgroundHandler -= value; }
		}

		[Description("Occurs when insertion mark is drawn")]
		[Category("Appearance")]
		public event BetterListViewDrawInsertionMarkEventHandler DrawInsertionMark
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { drawInsertionMarkHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { drawInsertionMarkHandler -= value; }
		}

		[Category("Appearance")]
		[Description("Occurs when item is drawn")]
		public event BetterListViewDrawItemEventHandler DrawItem
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { drawItemHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { drawItemHandler -= value; }
		}

		[Category("Appearance")]
		[Description("Occurs when item background is drawn")]
		public event BetterListViewDrawItemBackgroundEventHandler DrawItemBackground
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { drawItemBackgroundHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { drawItemBackgroundHandler -= value; }
		}

		[Category("Appearance")]
		[Description("Occurs when item text needs to be formatted for display")]
		public event BetterListViewFormatItemEventHandler FormatItem
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { formatItemHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { formatItemHandler -= value; }
		}
		#endregion

		/// <summary>
		/// The built-in check runs before subscribers, so a handler sees IsValid already cleared
		/// and can still change it.
		/// </summary>
		protected virtual void OnCheckAutoExpand(BetterListViewCheckAutoExpandEventArgs eventArgs)
		{
			// When auto-collapse is requested and the target is itself one of the dragged items,
			// the target is rejected; the loop stops at the first match because one match is
			// enough.
			if (eventArgs.AutoCollapse)
				foreach (BetterListViewItem SourceItem in eventArgs.SourceItems)
					if (object.ReferenceEquals(SourceItem, eventArgs.TargetItem))
					{
						eventArgs.IsValid = false;
						break;
					}

			if (checkAutoExpandHandler != null)
				checkAutoExpandHandler(this, eventArgs);
		}

		/// <summary>
		/// Gathers every reason a proposed drop is not allowed into InvalidationReasons by OR-ing
		/// flags, so several reasons can be reported together, then lets subscribers inspect or
		/// alter the result.
		/// </summary>
		protected virtual void OnCheckItemReorder(BetterListViewCheckItemReorderEventArgs eventArgs)
		{
			// The try covers both the built-in checks and the handler call, so an exception from
			// either is rethrown as an ApplicationException whose message holds the control's
			// diagnostics and whose inner exception is the original.
			try
			{

			// In Custom reorder mode none of the built-in rules apply and the subscribed handler
			// is the only judge.
			if (ItemReorderMode != BetterListViewItemReorderMode.Custom)
			{
				// Nothing to reorder
				if (eventArgs.SourceItems.Count == 0)
					eventArgs.InvalidationReasons |= BetterListViewItemReorderInvalidationReasons.NoSourceItems;

				// Check with rules of items' parents
				if (!eventArgs.InsertionLocation.Address.IsGroup)
				{
					// Parent-based rules only make sense for item addresses; a drop on a group
					// address skips straight to the group check below.
					BetterListViewItem TargetItem = GetItemFromAddress(eventArgs.InsertionLocation.Address);

					// Obtain parent in supplied depth context
					int Depth = Math.Max(TargetItem.Level - eventArgs.InsertionLocation.Level, 0);
					// The insertion level can be shallower than the item under the pointer; for
					// example, a target at level 3 with insertion level 1 gives Depth 2, so the
					// walk climbs two parents to the level-1 ancestor. A deeper insertion level
					// gives a negative difference, clamped to 0, so no walk is made.
					for (int i = 0; i < Depth; i++)
						TargetItem = TargetItem.ParentItem;

					// Obtain parent from insertion mark
					BetterListViewItem TargetParent;
					// Dropping Inside or On the item makes it the new parent; any other drop part
					// places the items beside it, so they share its parent, which is null at top
					// level.
					if (eventArgs.InsertionLocation.DropPart == BetterListViewDropPart.Inside || eventArgs.InsertionLocation.DropPart == BetterListViewDropPart.On )
						TargetParent = TargetItem;
					else
						TargetParent = TargetItem.ParentItem;

					// Bound data keep top-level items apart from nested ones
					if (dataSource != null)
					{
						// The levels are those of the items' places: a null parent, meaning top
						// level, gives level 0, and a parent at level 0 gives level 1.
						int TargetLevel = (TargetParent != null) ? TargetParent.Level + 1 : 0;
						// Example: a top-level item (level 0) dropped among the children of a
						// level-0 item (level 1) is rejected, while moving a level-1 child to
						// level 2 is allowed because neither level is 0.
						foreach (BetterListViewItem SourceItem in eventArgs.SourceItems)
						{
							// The source's level is derived from its parent in the same way as the
							// target's, so both sides are compared as placement levels.
							BetterListViewItem SourceParent = SourceItem.ParentItem;
							int SourceLevel = (SourceParent != null) ? SourceParent.Level + 1 : 0;
							if (SourceLevel != TargetLevel && (SourceLevel == 0 || TargetLevel == 0))
							{
								// One mismatching item is enough to reject the whole drop, so the
								// loop stops here.
								eventArgs.InvalidationReasons |= BetterListViewItemReorderInvalidationReasons.NotTopLevel;
								break;
							}
						}
					}

					// Keep items in groups
					if ((itemReorderOptions & BetterListViewItemReorderOptions.KeepGroups) == BetterListViewItemReorderOptions.KeepGroups)
					{
						// With KeepGroups, every dragged item must already belong to the group
						// found at the insertion address; group identity is compared by reference.
						BetterListViewGroup TargetGroup = GetGroupFromAddress(eventArgs.InsertionLocation.Address);
						foreach (BetterListViewItem SourceItem in eventArgs.SourceItems)
							if (!object.ReferenceEquals(SourceItem.Group, TargetGroup))
							{
								// The break stops scanning after the first item from another
								// group; the reason flag is set once either way.
								eventArgs.InvalidationReasons |= BetterListViewItemReorderInvalidationReasons.AnotherGroup;
								break;
							}
					}

					// Same parent only
					if ((itemReorderOptions & BetterListViewItemReorderOptions.SameParentOnly) == BetterListViewItemReorderOptions.SameParentOnly)
					{
						// Parents are compared by reference, so for top-level sources and a
						// top-level target both sides are null and the check passes.
						foreach (BetterListViewItem SourceItem in eventArgs.SourceItems)
							if (!object.ReferenceEquals(SourceItem.ParentItem, TargetParent))
							{
								// Any single source with a different parent rejects the drop and
								// ends the scan.
								eventArgs.InvalidationReasons |= BetterListViewItemReorderInvalidationReasons.NotSameParent;
								break;
							}
					}
					else
					{
						// Iterate until top-level parent: an item cannot be put inside itself
						BetterListViewItem CurrentTarget = TargetParent;
						// Walks from the new parent up to the root, checking each ancestor against
						// every source item. Example: dragging A into its grandchild C visits C,
						// then B, then A; A matches, so PutInItself is set. The condition re-reads
						// IsValid on every pass, so the walk also stops once the arguments are
						// invalid.
						while (eventArgs.IsValid && (CurrentTarget != null))
						{
							foreach (BetterListViewItem SourceItem in eventArgs.SourceItems)
								if (object.ReferenceEquals(SourceItem, CurrentTarget))
								{
									// This break leaves only the inner foreach; the while
									// condition then decides whether the climb continues.
									eventArgs.InvalidationReasons |= BetterListViewItemReorderInvalidationReasons.PutInItself;
									break;
								}

							// Reaching a null parent ends the climb at the top level.
							CurrentTarget = CurrentTarget.ParentItem;
						}
					}
				}

				// This check runs for group addresses as well as item addresses, so dropping onto
				// a group header also requires each dragged item to already belong to that group.
				if ((itemReorderOptions & BetterListViewItemReorderOptions.KeepGroups) == BetterListViewItemReorderOptions.KeepGroups)
				{
					BetterListViewGroup TargetGroup = GetGroupFromAddress(eventArgs.InsertionLocation.Address);
					foreach (BetterListViewItem SourceItem in eventArgs.SourceItems)
						if (!object.ReferenceEquals(SourceItem.Group, TargetGroup))
							{
								eventArgs.InvalidationReasons |= BetterListViewItemReorderInvalidationReasons.AnotherGroup;
								break;
							}
				}
			}

			// Subscribers run after the built-in reasons are filled in, so they can read or change
			// them; in Custom mode nothing has been set beforehand.
			if (checkItemReorderHandler != null)
				checkItemReorderHandler(this, eventArgs);

			}
			catch (Exception ex)
			{
				// The diagnostics are written into the builder passed by reference, and its text
				// becomes the new exception's message.
				StringBuilder ErrorDetails = new StringBuilder();
				AppendDiagnostics(ref ErrorDetails);
				throw new ApplicationException(ErrorDetails.ToString(), ex);
			}
		}

		/// <summary>
		/// Both out values are set on every path. Selection, focus and hover masking is applied
		/// before any style is chosen, so hidden states never reach the decision. The expand button
		/// is drawn hot only when the last hit test lies on this item's expand button and the state
		/// is Normal, ItemDrag or ItemBeforeExpand. The button style is resolved even when
		/// DrawEnabled is false.
		/// </summary>
		private void ResolveItemStyle(bool DrawEnabled, bool DrawFocused, BetterListViewItem Item, BetterListViewItemStateInfo ItemInfo, out ItemLayoutInfo ItemStyle, out BetterListViewItemExpandButtonState ButtonStyle)
		{
			// The masking below works on this local copy, so ItemInfo keeps the item's real state
			// for other callers.
			BetterListViewItemState ItemState = ItemInfo.ItemState;

			// Hide selection and focus when the control has no focus
			if (HideSelectionMode == BetterListViewHideSelectionMode.Hide && !DrawFocused)
				ItemState &= ~(BetterListViewItemState.Selected | BetterListViewItemState.Focused);

			// Hide hover while drag/drop operation
			if (SelectionState.State == BetterListViewState.ItemDrag && GetDropDisplayForItem(Item) != BetterListViewDragDropDisplay.Highlight)
				ItemState &= ~BetterListViewItemState.Hot;

			// Collect item's state
			ItemStyle = ItemLayoutInfo.Normal;
			// These four flags are read after masking, so a hidden selection, focus or hover
			// cannot influence the chosen style.
			bool IsSelected = (ItemState & BetterListViewItemState.Selected) == BetterListViewItemState.Selected;
			bool IsHot = (ItemState & BetterListViewItemState.Hot) == BetterListViewItemState.Hot;
			bool IsFocused = (ItemState & BetterListViewItemState.Focused) == BetterListViewItemState.Focused;
			// Droppable needs both an active item drag and the DropHighlight flag; a DropHighlight
			// flag left over outside a drag has no effect.
			bool IsDroppable = SelectionState.State == BetterListViewState.ItemDrag && (ItemState & BetterListViewItemState.DropHighlight) == BetterListViewItemState.DropHighlight;

			// Decide view paradigm
			if (DrawEnabled)
			{
				// Precedence is drop target, then selected, then hot, then focused; the first that
				// applies decides the style and the rest only pick a variant.
				if (IsDroppable)
				{
					// A selected drop target keeps a distinct style so the user can still tell it
					// was part of the selection.
					if (IsSelected)
						// Selected and droppable
						ItemStyle = ItemLayoutInfo.DropTargetSelected;
					else
						// Droppable
						ItemStyle = ItemLayoutInfo.DropTarget;
				}
				else if (IsSelected)
				{
					// Example: a selected, hot, focused item gives SelectedHotFocused while the
					// control has focus. Without focus it gives SelectedHot under KeepSelection
					// and SelectedHotInactive otherwise. Under Hide mode without focus the
					// Selected flag was already removed, so this branch never sees that mode
					// unfocused.
					if (IsHot)
					{
						// Item focus alone is not enough for the focused variant; the control
						// itself must be drawn as focused.
						if (DrawFocused)
							// Selected and hot, possibly focused
							ItemStyle = IsFocused ? ItemLayoutInfo.SelectedHotFocused : ItemLayoutInfo.SelectedHot;
						else
							// Selected and hot without control focus
							ItemStyle = (HideSelectionMode == BetterListViewHideSelectionMode.KeepSelection) ? ItemLayoutInfo.SelectedHot : ItemLayoutInfo.SelectedHotInactive;
					}
					else
					{
						// Without hover the same pattern applies: SelectedFocused or
						// SelectedActive with control focus, and SelectedActive or
						// SelectedInactive without it, depending on whether the selection is kept.
						if (DrawFocused)
							// Selected, possibly focused
							ItemStyle = IsFocused ? ItemLayoutInfo.SelectedFocused : ItemLayoutInfo.SelectedActive;
						else
							// Selected without control focus
							ItemStyle = (HideSelectionMode == BetterListViewHideSelectionMode.KeepSelection) ? ItemLayoutInfo.SelectedActive : ItemLayoutInfo.SelectedInactive;
					}
				}
				else if (IsHot)
				{
					// Hot, possibly focused
					ItemStyle = IsFocused ? ItemLayoutInfo.HotFocused : ItemLayoutInfo.Hot;
				}
				else if (IsFocused)
					// Just focused
					ItemStyle = ItemLayoutInfo.Focused;
			}
			else
			{
				// When disabled, only Selected or Normal is produced; hot and focus do not
				// affect the result.
				if (IsSelected)
					// Just selected
					ItemStyle = ItemLayoutInfo.Selected;
			}

			// No button when expand buttons are hidden
			if (!ShowItemExpandButtons)
				ButtonStyle = BetterListViewItemExpandButtonState.None;
			else if ((SelectionState.State == BetterListViewState.ItemBeforeExpand || SelectionState.State == BetterListViewState.ItemDrag || SelectionState.State == BetterListViewState.Normal) && object.ReferenceEquals(HitTestResult.ItemDisplay, Item) && (HitTestResult.Locations & BetterListViewHitTestLocations.ItemExpandButton) == BetterListViewHitTestLocations.ItemExpandButton)
				ButtonStyle = Item.IsExpanded ? BetterListViewItemExpandButtonState.ExpandedHot : BetterListViewItemExpandButtonState.CollapsedHot;
			else
				ButtonStyle = Item.IsExpanded ? BetterListViewItemExpandButtonState.Expanded : BetterListViewItemExpandButtonState.Collapsed;
		}

		#region Event OnColumnClick
		/// <summary>
		/// Raised before the column click is handled; a derived class that overrides without
		/// calling this base method keeps subscribers from being called.
		/// </summary>
		protected virtual void OnColumnClick(BetterListViewColumnClickEventArgs eventArgs)
		{
			if (columnClickHandler != null)
				columnClickHandler(this, eventArgs);
		}
		#endregion

		#region Event OnColumnClicked
		/// <summary>
		/// Raised after the click has been handled, with its own argument type.
		/// </summary>
		protected virtual void OnColumnClicked(BetterListViewColumnClickedEventArgs eventArgs)
		{
			if (columnClickedHandler != null)
				columnClickedHandler(this, eventArgs);
		}
		#endregion

		#region Event OnColumnReorder
		/// <summary>
		/// Raised while a column header is being moved, before the reorder is complete.
		/// </summary>
		protected virtual void OnColumnReorder(BetterListViewColumnReorderEventArgs eventArgs)
		{
			if (columnReorderHandler != null)
				columnReorderHandler(this, eventArgs);
		}

		/// <summary>
		/// Raised once the column order has changed.
		/// </summary>
		protected virtual void OnColumnReordered(BetterListViewColumnReorderedEventArgs eventArgs)
		{
			if (columnReorderedHandler != null)
				columnReorderedHandler(this, eventArgs);
		}
		#endregion

		#region Event OnGroupCollapse
		/// <summary>
		/// Subscribers are called first; accessibility clients are told afterwards that the
		/// control's state changed, with child id 0.
		/// </summary>
		protected virtual void OnGroupCollapse(BetterListViewGroupCollapseEventArgs eventArgs)
		{
			// Raise event
			if (groupCollapseHandler != null)
				groupCollapseHandler(this, eventArgs);

			// Notify accessibility clients about the structural change
			AccessibilityNotifyClients(AccessibleEvents.StateChange, 0);
		}

		#region Event OnGroupExpand
		/// <summary>
		/// Same order as collapse: handlers first, then a StateChange notification with child id 0.
		/// </summary>
		protected virtual void OnGroupExpand(BetterListViewGroupExpandEventArgs eventArgs)
		{
			// Raise event
			if (groupExpandHandler != null)
				groupExpandHandler(this, eventArgs);

			// Notify accessibility clients about the structural change
			AccessibilityNotifyClients(AccessibleEvents.StateChange, 0);
		}
		#endregion
		#endregion

		#region Event OnHitTestChanged
		/// <summary>
		/// Raised when the element under the pointer, as reported by hit testing, differs from the
		/// previous result.
		/// </summary>
		protected virtual void OnHitTestChanged(BetterListViewHitTestChangedEventArgs eventArgs)
		{
			if (hitTestChangedHandler != null)
				hitTestChangedHandler(this, eventArgs);
		}
		#endregion

		#region Event OnItemActivate
		/// <summary>
		/// Only forwards the arguments to subscribers; activation itself is decided by the caller.
		/// </summary>
		protected virtual void OnItemActivate(BetterListViewItemActivateEventArgs eventArgs)
		{
			if (itemActivateHandler != null)
				itemActivateHandler(this, eventArgs);
		}
		#endregion

		#region Event OnItemCheck
		/// <summary>
		/// Raised before the check state changes, so subscribers get a chance to act on the
		/// arguments before the new state is applied.
		/// </summary>
		protected virtual void OnItemCheck(BetterListViewItemCheckEventArgs eventArgs)
		{
			if (itemCheckHandler != null)
				itemCheckHandler(this, eventArgs);
		}
		#endregion

		#region Event OnItemChecked
		/// <summary>
		/// Raised after the check state has changed.
		/// </summary>
		protected virtual void OnItemChecked(BetterListViewItemCheckedEventArgs eventArgs)
		{
			if (itemCheckedHandler != null)
				itemCheckedHandler(this, eventArgs);
		}
		#endregion

		#region Event OnExpand
		#region Event OnItemCollapse
		/// <summary>
		/// Subscribers run before the accessibility notification, so any changes they make to the
		/// tree happen first.
		/// </summary>
		protected virtual void OnItemCollapse(BetterListViewItemCollapseEventArgs eventArgs)
		{
			// Raise event
			if (itemCollapseHandler != null)
				itemCollapseHandler(this, eventArgs);

			// Notify accessibility clients about the structural change
			AccessibilityNotifyClients(AccessibleEvents.StateChange, 0);
		}
		#endregion

		#region Event OnItemExpand
		/// <summary>
		/// Mirrors item collapse: handlers first, then a StateChange notification with child id 0.
		/// </summary>
		protected virtual void OnItemExpand(BetterListViewItemExpandEventArgs eventArgs)
		{
			// Raise event
			if (itemExpandHandler != null)
				itemExpandHandler(this, eventArgs);

			// Notify accessibility clients about the structural change
			AccessibilityNotifyClients(AccessibleEvents.StateChange, 0);
		}
		#endregion
		#endregion

		#region Event OnItemReorder
		/// <summary>
		/// Raised while items are being reordered, before ItemReordered.
		/// </summary>
		protected virtual void OnItemReorder(BetterListViewItemReorderEventArgs eventArgs)
		{
			// Raise event
			if (itemReorderHandler != null)
				itemReorderHandler(this, eventArgs);
		}
		#endregion

		#region Event OnItemReordered
		/// <summary>
		/// Raised after the reorder, through a field separate from ItemReorder's.
		/// </summary>
		protected virtual void OnItemReordered(BetterListViewItemReorderEventArgs eventArgs)
		{
			// Raise event
			if (itemReorderedHandler != null)
				itemReorderedHandler(this, eventArgs);
		}
		#endregion

		#region Event OnItemSearch
		/// <summary>
		/// Raised after an item search has run, with its results in the arguments.
		/// </summary>
		protected virtual void OnItemSearch(BetterListViewItemSearchEventArgs eventArgs)
		{
			if (itemSearchHandler != null)
				itemSearchHandler(this, eventArgs);
		}
		#endregion

		#region Event OnDrawBackground
		/// <summary>
		/// The sorted-column flag is masked before painting, so outside the details view with
		/// columns both the painter and the subscribers see it as false. Subscribers draw over the
		/// default background because they run after BackgroundPainter.
		/// </summary>
		protected virtual void OnDrawBackground(BetterListViewDrawBackgroundEventArgs eventArgs)
		{
			// Draw sorted column only in details view with columns
			eventArgs.DrawSortedColumn = eventArgs.DrawSortedColumn & (ViewInternal == BetterListViewViewInternal.DetailsColumns);

			// Draw background
			BackgroundPainter.PaintBackground(eventArgs, BackgroundImage, BackgroundImageAlignment, BackgroundImageLayout, BackgroundImageOpacity, BackColor, ColorSortedColumn, Enabled);

			// Raise event
			if (drawBackgroundHandler != null)
				drawBackgroundHandler(this, eventArgs);
		}
		#endregion

		#region Event OnRequestEmbeddedControl
		/// <summary>
		/// Column index 0 stands for the item's own label and any other index for a sub-item, so
		/// each side follows its own label-edit mode. Null arguments or a missing sub-item are
		/// treated as column 0.
		/// </summary>
		protected virtual IBetterListViewEmbeddedControl OnRequestEmbeddedControl(BetterListViewRequestEmbeddedControlEventArgs eventArgs)
		{
			// Obtain column index
			int ColumnIndex = (eventArgs == null || eventArgs.SubItem == null) ? 0 : eventArgs.SubItem.Index;

			// First look for specified editor
			if (((ColumnIndex == 0) && (LabelEditModeItems == BetterListViewLabelEditMode.CustomControl)) || ((ColumnIndex != 0) && (LabelEditModeSubItems == BetterListViewLabelEditMode.CustomControl)))
			{
				// In CustomControl mode the subscriber alone supplies the editor, and its return
				// value is passed back as is.
				if (requestEmbeddedControlHandler != null)
					return requestEmbeddedControlHandler(this, eventArgs);

				// With no subscriber in CustomControl mode, no editor is created and the built-in
				// text box is not used in its place.
				return null;
			}

			// Create default editor otherwise
			if (((ColumnIndex == 0) && (LabelEditModeItems == BetterListViewLabelEditMode.Text)) || ((ColumnIndex != 0) && (LabelEditModeSubItems == BetterListViewLabelEditMode.Text)))
			{
				// Adjust position to match text alignment
				ContentAlignment TextAlign;
				// The sub-item's own alignment is used unless it is Default, in which case the
				// layout's default alignment is taken; for example, a sub-item set to Default
				// under a layout default of Right gives MiddleRight. A missing sub-item falls
				// through to MiddleLeft.
				switch ((eventArgs.SubItem == null) ? TextAlignmentHorizontal.Default : eventArgs.SubItem.AlignHorizontal == TextAlignmentHorizontal.Default ? LayoutItemsCurrent.DefaultTextAlignmentHorizontal : eventArgs.SubItem.AlignHorizontal)
				{
					// Centre and right alignment change the editor's alignment; default produces
					// MiddleLeft.
					case TextAlignmentHorizontal.Center:
					{
						// The editor is always vertically centred; only the horizontal part
						// follows the text.
						TextAlign = ContentAlignment.MiddleCenter;
						break;
					}
					case TextAlignmentHorizontal.Right:
					{
						TextAlign = ContentAlignment.MiddleRight;
						break;
					}
					// Left, Default and any other value all give MiddleLeft.
					default:
					{
						TextAlign = ContentAlignment.MiddleLeft;
						break;
					}
				}

				// Create control with specific text alignment
				eventArgs.ControlPlacement = new BetterListViewEmbeddedControlPlacement(eventArgs.ControlPlacement.BoundsText, eventArgs.ControlPlacement.BoundsCell, false, TextAlign);
				// The placement was replaced just above, keeping the text and cell bounds and
				// changing only the alignment, so the caller positions this text box using the new
				// placement.
				return new BetterListViewTextBoxEmbeddedControl();
			}

			// No editor
			return null;
		}
		#endregion
	}
}
