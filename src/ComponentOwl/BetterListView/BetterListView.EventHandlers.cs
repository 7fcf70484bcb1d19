/*
 * Delegate types for the control's events, one for each event-args class, each taking the sender
 * and that args instance. The control builds the args, calls every handler with the same instance,
 * and then reads back whatever the handlers wrote into it. Cancelable events derive their args
 * from CancelEventArgs, and a handler sets Cancel to stop the change. Other events take their
 * answer from writable properties on the args, such as IsValid, NewWidth or Effect.
 */
using System;

namespace ComponentOwl.BetterListView
{
	public delegate void BetterListViewAfterItemSortEventHandler(object sender, BetterListViewAfterItemSortEventArgs eventArgs);

	public delegate void BetterListViewAfterLabelEditEmbeddedControlEventHandler(object sender, BetterListViewAfterLabelEditEmbeddedControlEventArgs eventArgs);

	/// <summary>
	/// The args derive from CancelEventArgs, so setting Cancel stops the drag of Items before it
	/// begins.
	/// </summary>
	public delegate void BetterListViewBeforeDragEventHandler(object sender, BetterListViewBeforeDragEventArgs eventArgs);

	/// <summary>
	/// Cancel stops the sort. SortList still holds the order from before the requested change.
	/// </summary>
	public delegate void BetterListViewBeforeItemSortEventHandler(object sender, BetterListViewBeforeItemSortEventArgs eventArgs);

	/// <summary>
	/// IsValid starts as true, so a handler that leaves it untouched keeps the control's own
	/// verdict.
	/// </summary>
	public delegate void BetterListViewCheckAutoExpandEventHandler(object sender, BetterListViewCheckAutoExpandEventArgs eventArgs);

	/// <summary>
	/// Setting IsValid to true also clears InvalidationReasons. Setting it to false leaves them as
	/// they are. For example, with a reason set, IsValid reads false, and assigning true sets the
	/// reasons to 0 and makes it read true.
	/// </summary>
	public delegate void BetterListViewCheckItemReorderEventHandler(object sender, BetterListViewCheckItemReorderEventArgs eventArgs);

	public delegate void BetterListViewCheckedItemsChangedEventHandler(object sender, BetterListViewCheckedItemsChangedEventArgs eventArgs);

	public delegate void BetterListViewColumnClickEventHandler(object sender, BetterListViewColumnClickEventArgs eventArgs);

	public delegate void BetterListViewColumnClickedEventHandler(object sender, BetterListViewColumnClickedEventArgs eventArgs);

	/// <summary>
	/// Cancel keeps the column where it is. IndexNew is counted before the column is taken out.
	/// </summary>
	public delegate void BetterListViewColumnReorderEventHandler(object sender, BetterListViewColumnReorderEventArgs eventArgs);

	public delegate void BetterListViewColumnReorderedEventHandler(object sender, BetterListViewColumnReorderedEventArgs eventArgs);

	public delegate void BetterListViewColumnWidthChangedEventHandler(object sender, BetterListViewColumnWidthChangedEventArgs eventArgs);

	/// <summary>
	/// RaiseColumnWidthChanging passes a column's SetWidth request through here, and a handler may
	/// cancel it or rewrite NewWidth.
	/// </summary>
	public delegate void BetterListViewColumnWidthChangingEventHandler(object sender, BetterListViewColumnWidthChangingEventArgs eventArgs);

	/// <summary>
	/// The control reads Effect and UpdateInsertionMark back once the handlers have returned.
	/// </summary>
	public delegate void BetterListViewDragDropEffectSettingEventHandler(object sender, BetterListViewDragDropEffectSettingEventArgs eventArgs);

	/// <summary>
	/// ShowExceptionDialog starts as true, so the dialog appears unless a handler clears it.
	/// </summary>
	public delegate void BetterListViewDragDropExceptionEventHandler(object sender, BetterListViewDragDropExceptionEventArgs eventArgs);

	/// <summary>
	/// DrawSortedColumn starts as true only when ColumnHeaderBounds is not null.
	/// </summary>
	public delegate void BetterListViewDrawBackgroundEventHandler(object sender, BetterListViewDrawBackgroundEventArgs eventArgs);

	public delegate void BetterListViewDrawColumnHeaderBackgroundEventHandler(object sender, BetterListViewDrawColumnHeaderBackgroundEventArgs eventArgs);

	public delegate void BetterListViewDrawColumnHeaderEventHandler(object sender, BetterListViewDrawColumnHeaderEventArgs eventArgs);

	public delegate void BetterListViewDrawDragSelectionEventHandler(object sender, BetterListViewDrawDragSelectionEventArgs eventArgs);

	public delegate void BetterListViewDrawGroupBackgroundEventHandler(object sender, BetterListViewDrawGroupBackgroundEventArgs eventArgs);

	public delegate void BetterListViewDrawGroupEventHandler(object sender, BetterListViewDrawGroupEventArgs eventArgs);

	public delegate void BetterListViewDrawInsertionMarkEventHandler(object sender, BetterListViewDrawInsertionMarkEventArgs eventArgs);

	public delegate void BetterListViewDrawItemBackgroundEventHandler(object sender, BetterListViewDrawItemBackgroundEventArgs eventArgs);

	/// <summary>
	/// DrawSelection starts as true on every new instance.
	/// </summary>
	public delegate void BetterListViewDrawItemEventHandler(object sender, BetterListViewDrawItemEventArgs eventArgs);

	public delegate void BetterListViewFocusedItemChangedEventHandler(object sender, BetterListViewFocusedItemChangedEventArgs eventArgs);

	public delegate void BetterListViewFormatItemEventHandler(object sender, BetterListViewFormatItemEventArgs eventArgs);

	public delegate void BetterListViewGroupCollapseEventHandler(object sender, BetterListViewGroupCollapseEventArgs eventArgs);

	public delegate void BetterListViewGroupExpandEventHandler(object sender, BetterListViewGroupExpandEventArgs eventArgs);

	public delegate void BetterListViewHitTestChangedEventHandler(object sender, BetterListViewHitTestChangedEventArgs eventArgs);

	public delegate void BetterListViewItemActivateEventHandler(object sender, BetterListViewItemActivateEventArgs eventArgs);

	/// <summary>
	/// For a CheckState change made in code, RaiseItemCheck wraps the single item in a one-item
	/// collection with one current state. It returns false when a handler sets Cancel.
	/// </summary>
	public delegate void BetterListViewItemCheckEventHandler(object sender, BetterListViewItemCheckEventArgs eventArgs);

	public delegate void BetterListViewItemCheckedEventHandler(object sender, BetterListViewItemCheckedEventArgs eventArgs);

	public delegate void BetterListViewItemCollapseEventHandler(object sender, BetterListViewItemCollapseEventArgs eventArgs);

	public delegate void BetterListViewItemDragEventHandler(object sender, BetterListViewItemDragEventArgs eventArgs);

	public delegate void BetterListViewItemDropEventHandler(object sender, BetterListViewItemDropEventArgs eventArgs);

	public delegate void BetterListViewItemExpandEventHandler(object sender, BetterListViewItemExpandEventArgs eventArgs);

	public delegate void BetterListViewItemMouseHoverEventHandler(object sender, BetterListViewItemMouseHoverEventArgs eventArgs);

	public delegate void BetterListViewItemReorderEventHandler(object sender, BetterListViewItemReorderEventArgs eventArgs);

	public delegate void BetterListViewItemSearchEventHandler(object sender, BetterListViewItemSearchEventArgs eventArgs);

	public delegate void BetterListViewItemSelectionChangedEventHandler(object sender, BetterListViewItemSelectionChangedEventArgs eventArgs);

	/// <summary>
	/// Only this args type exposes setters for CancelEdit and Label, which the base class keeps
	/// protected.
	/// </summary>
	public delegate void BetterListViewLabelEditCancelEventHandler(object sender, BetterListViewLabelEditCancelEventArgs eventArgs);

	public delegate void BetterListViewLabelEditEventHandler(object sender, BetterListViewLabelEditEventArgs eventArgs);

	/// <summary>
	/// Returns the editor for the requested label edit, or null to show none: OnRequestEmbeddedControl
	/// hands the handler's result back to the control.
	/// </summary>
	public delegate IBetterListViewEmbeddedControl BetterListViewRequestEmbeddedControlEventHandler(object sender, BetterListViewRequestEmbeddedControlEventArgs eventArgs);

	/// <summary>
	/// Both the new and the old selected-item collections are passed, so handlers can compare them
	/// without tracking the selection themselves.
	/// </summary>
	public delegate void BetterListViewSelectedItemsChangedEventHandler(object sender, BetterListViewSelectedItemsChangedEventArgs eventArgs);

	public delegate void BetterListViewViewChangedEventHandler(object sender, BetterListViewViewChangedEventArgs eventArgs);
}
