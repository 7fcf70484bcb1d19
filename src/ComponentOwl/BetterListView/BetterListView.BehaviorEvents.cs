using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
	public partial class BetterListView : BetterListViewBase
	{
		#region //Events

		#region //Protected event raisers

		/// <summary>
		/// Draws a column header.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewDrawColumnHeaderEventArgs that represents event data.</param>
		protected virtual void OnDrawColumnHeader(BetterListViewDrawColumnHeaderEventArgs eventArgs)
		{
			BetterListViewColumnHeaderStyle columnHeaderStyle = eventArgs.ColumnHeader.GetEffectiveStyle(this);

			// Built-in painting is skipped when the header style is None, yet the handler below
			// still runs. A custom handler can therefore draw such headers itself. A disabled
			// control passes None, so no sort order is shown while it is disabled.
			if (columnHeaderStyle != BetterListViewColumnHeaderStyle.None)
				BackgroundPainter.DrawColumnHeader(eventArgs, ImageListColumns, this.Enabled ? eventArgs.ColumnHeaderStateInfo.SortOrder : BetterListViewSortOrder.None, this.Enabled, this.LayoutColumns.MaximumTextLines);

			// Handlers run after the built-in painting, so anything they draw lands on top of it.
			if (drawColumnHeaderHandler != null)
				drawColumnHeaderHandler(this, eventArgs);
		}

		/// <summary>
		/// Draws the column header background.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewDrawColumnHeaderBackgroundEventArgs that represents event data.</param>
		protected virtual void OnDrawColumnHeaderBackground(BetterListViewDrawColumnHeaderBackgroundEventArgs eventArgs)
		{
			int columnIndex = eventArgs.ColumnHeader.Index;
			BetterListViewColumnHeaderStateInfo stateInfo = eventArgs.ColumnHeaderStateInfo;

			ColumnHeaderBrushes brushes;
			this.GetColumnHeaderStyle(columnIndex, stateInfo, out brushes);

			// The background fills the outer bounds with brushes chosen for this column index and
			// its current state.
			BackgroundPainter.DrawColumnHeaderBackground(eventArgs.Graphics, eventArgs.ColumnHeaderBounds.BoundsOuter, brushes);

			if (drawColumnHeaderBackgroundHandler != null)
				drawColumnHeaderBackgroundHandler(this, eventArgs);
		}

		/// <summary>
		/// Draws a rectangle marking the items selected with the mouse drag.
		/// </summary>
		/// <param name="eventArgs">Instance of BetterListViewDrawDragSelectionEventArgs that represents event data.</param>
		protected virtual void OnDrawDragSelection(BetterListViewDrawDragSelectionEventArgs eventArgs)
		{
			Graphics g = eventArgs.Graphics;
			// The rectangle is built from the live cursor position, converted from screen to
			// client coordinates, and not from the event data. It follows the mouse at paint time.
			Rectangle rectangle = this.GetSelectionRectangle(PointToClient(MousePosition));

			BackgroundPainter.DrawDragSelection(g, rectangle);

			if (drawDragSelectionHandler != null)
				drawDragSelectionHandler(this, eventArgs);
		}

		/// <summary>
		/// Draws the group header.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewDrawGroupEventArgs that represents event data.</param>
		protected virtual void OnDrawGroup(BetterListViewDrawGroupEventArgs eventArgs)
		{
			BetterListViewGroup group = eventArgs.Group;
			BetterListViewGroupStateInfo stateInfo = eventArgs.GroupStateInfo;

			GroupDrawBounds groupBounds;
			ExpandButtonImage expandButtonImage;
			this.ComputeGroupDrawState(group, stateInfo, out groupBounds, out expandButtonImage);

			BetterListViewLayoutGroups layoutGroupsCurrent = this.LayoutGroupsCurrent;

			// Group headers use the current group layout's default text and image alignments and
			// the control's back color. The enabled state is passed through to the painter.
			BackgroundPainter.DrawGroupHeader(eventArgs, ImageListGroups, layoutGroupsCurrent.DefaultTextAlignmentHorizontal, layoutGroupsCurrent.DefaultImageAlignmentHorizontal, groupBounds, expandButtonImage, BackColor, this.Enabled);

			if (drawGroupHandler != null)
				drawGroupHandler(this, eventArgs);
		}

		/// <summary>
		/// Draws the group header background.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewDrawGroupBackgroundEventArgs that represents event data.</param>
		protected virtual void OnDrawGroupBackground(BetterListViewDrawGroupBackgroundEventArgs eventArgs)
		{
			// Hit-test locations count only when the last hit test landed on this same group.
			// Every other group gets its state as if the mouse touched none of its parts.
			BetterListViewGroupStateInfo stateInfo = GetGroupStateInfo(eventArgs.Group, Object.ReferenceEquals(HitTestResult.Group, eventArgs.Group) ? HitTestResult.Locations : BetterListViewHitTestLocations.None);

			GroupDrawBounds groupBounds;
			ExpandButtonImage expandButtonImage;
			this.ComputeGroupDrawState(eventArgs.Group, stateInfo, out groupBounds, out expandButtonImage);

			BackgroundPainter.DrawGroupBackground(eventArgs.Graphics, eventArgs.Group, eventArgs.GroupBounds);

			if (drawGroupBackgroundHandler != null)
				drawGroupBackgroundHandler(this, eventArgs);
		}

		/// <summary>
		/// Draws the insertion mark for Drag&amp;Drop operation.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewDrawInsertionMarkEventArgs that represents event data.</param>
		protected virtual void OnDrawInsertionMark(BetterListViewDrawInsertionMarkEventArgs eventArgs)
		{
			Graphics g = eventArgs.Graphics;
			Point location = eventArgs.Location;
			int length = eventArgs.Length;
			bool isHorizontal = eventArgs.IsHorizontal;
			Color color = eventArgs.Color;
			bool isEnabled = eventArgs.IsEnabled;

			// The mark is painted from the event data alone: location, length, orientation, color
			// and enabled flag. The handler then draws over it.
			ImageHelper.DrawInsertionMark(g, location, length, isHorizontal, color, isEnabled);

			if (drawInsertionMarkHandler != null)
				drawInsertionMarkHandler(this, eventArgs);
		}

		/// <summary>
		/// Draws the item.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewDrawItemEventArgs that represents event data.</param>
		protected virtual void OnDrawItem(BetterListViewDrawItemEventArgs eventArgs)
		{
			bool drawEnabled = eventArgs.DrawEnabled;
			bool drawFocused = eventArgs.DrawFocused;
			BetterListViewItem item = eventArgs.Item;
			BetterListViewItemStateInfo stateInfo = eventArgs.ItemStateInfo;

			ItemLayoutInfo layoutInfo;
			BetterListViewItemExpandButtonState expandButtonStyle;
			// Fills layoutInfo and the expand button style. Both are used by the selection
			// painting and the content painting that follow.
			this.ResolveItemStyle(drawEnabled, drawFocused, item, stateInfo, out layoutInfo, out expandButtonStyle);

			bool drawSelection = eventArgs.DrawSelection;

			// Selection is skipped when the event asks for no selection, or when the resolved
			// layout info is Normal. It is painted before the item content below, so text and images
			// land on top of it.
			if (drawSelection && layoutInfo != ItemLayoutInfo.Normal)
			{
				// Selection is painted only for an item that is its own SelectableItem. An item
				// whose SelectableItem is a different object gets no selection here.
				if (Object.ReferenceEquals(eventArgs.Item, eventArgs.Item.SelectableItem))
				{
					ItemDrawFlags drawSelectionRectangleOptions = ItemDrawFlags.FullOuterBounds;

					if (FocusRectangleDisplay)
						drawSelectionRectangleOptions |= ItemDrawFlags.FocusRectangle;

					// Inner bounds are added only in a single-boundary layout, and only while the
					// item is not drop-highlighted. A drop-highlighted item keeps the outer-bounds
					// flag without the inner one.
					if (LayoutItemsCurrent.SingleBoundary)
						if ((eventArgs.ItemStateInfo.ItemState & BetterListViewItemState.DropHighlight) != BetterListViewItemState.DropHighlight)
							drawSelectionRectangleOptions |= ItemDrawFlags.FullInnerBounds;

					// The focused column index is passed only when the control has input focus,
					// focus is not empty and focus rests on this very item. In every other
					// case -1 is passed, so no column is marked as focused.
					BackgroundPainter.DrawItemSelection(eventArgs.Graphics, eventArgs.ItemBounds, layoutInfo, BackColor, drawSelectionRectangleOptions, (Focused && !CurrentFocus.IsEmpty && Object.ReferenceEquals(CurrentFocus.Element, eventArgs.Item)) ? CurrentFocus.ColumnIndex : -1);
				}
			}

			BetterListViewLayoutItems layout = this.LayoutItemsCurrent;
			// In Details view the column count is Columns.Count, or 1 when columns are hidden. In
			// other views it is the item's own sub-item count. The full-row flag is true in every
			// view except Details, where FullRowSelect decides. The label edit index is -1 unless
			// a label edit is running on this item.
			BackgroundPainter.DrawItem(eventArgs, ImageListCurrent, layout.ImageBorderType, layout.ImageBorderThickness, layout.ImageBorderColor, ColorSearchHighlight, ColorSearchHighlightBorder, ColorSearchHighlightText, layout.DefaultTextAlignmentHorizontal, layout.DefaultTextAlignmentVertical, layoutInfo, expandButtonStyle, eventArgs.ItemStateInfo.CheckBoxStates, View == BetterListViewView.Details ? (ColumnsVisible ? Columns.Count : 1) : eventArgs.Item.SubItems.Count, Enabled, View != BetterListViewView.Details || FullRowSelect, (SelectionState.State == BetterListViewState.LabelEdit && Object.ReferenceEquals(eventArgs.Item, SelectionState.ItemEdit.SubItem.Item)) ? SelectionState.ItemEdit.SubItem.Index : -1, CacheImages);

			if (drawItemHandler != null)
				drawItemHandler(this, eventArgs);
		}

		/// <summary>
		/// Draws the item background.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewDrawItemBackgroundEventArgs that represents event data.</param>
		protected virtual void OnDrawItemBackground(BetterListViewDrawItemBackgroundEventArgs eventArgs)
		{
			// Background painting happens only while Enabled; the handler below is raised in both
			// states. When columns are hidden the column count passed is 0, while OnDrawItem
			// passes 1 in that case in Details view.
			if (Enabled)
				BackgroundPainter.DrawItemBackground(eventArgs.Graphics, eventArgs.Item, eventArgs.ItemBounds, ColumnsVisible ? Columns.Count : 0);

			if (drawItemBackgroundHandler != null)
				drawItemBackgroundHandler(this, eventArgs);
		}

		/// <summary>
		/// Raises the FormatItem event.
		/// </summary>
		/// <param name="eventArgs">A BetterListViewFormatItemEventArgs instance that contains event args.</param>
		protected internal virtual void OnFormatItem(BetterListViewFormatItemEventArgs eventArgs)
		{
			// Only raises FormatItem; no built-in formatting happens here. Being protected
			// internal, it can also be called from code in the same assembly.
			if (formatItemHandler != null)
				formatItemHandler(this, eventArgs);
		}
		#endregion

		#region //Public events

		#region //AfterItemSort

		/// <summary>
		/// Occurs when the item is sorted.
		/// </summary>
		[Description("Occurs when items has been sorted"), Category("Behavior")]
		public event BetterListViewAfterItemSortEventHandler AfterItemSort
		{
			// Synchronized accessors lock on this instance, so concurrent adds and removes are
			// serialized. Raising the event takes no such lock. Every event below follows the same
			// pattern.
			[MethodImpl(MethodImplOptions.Synchronized)] add { afterItemSortHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { afterItemSortHandler -= value; }
		}

		/// <summary>
		/// Called after the item has been sorted.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewAfterItemSortEventArgs that represents event data.</param>
		protected virtual void OnAfterItemSort(BetterListViewAfterItemSortEventArgs eventArgs)
		{
			if (afterItemSortHandler != null)
				afterItemSortHandler(this, eventArgs);
		}

		#endregion

		#region //AfterLabelEdit

		/// <summary>
		/// Occurs when the label for an item is edited by the user.
		/// </summary>
		[Description("Occurs when the label for an item is edited by the user"), Category("Behavior")]
		public event BetterListViewLabelEditEventHandler AfterLabelEdit
		{
			// AfterLabelEdit keeps its subscribers in afterLabelEditHandler, apart from both
			// cancellable label edit events.
			[MethodImpl(MethodImplOptions.Synchronized)] add { afterLabelEditHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { afterLabelEditHandler -= value; }
		}

		/// <summary>
		/// Called after the label for an item is edited by the user.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewLabelEditEventArgs that represents event data.</param>
		protected virtual void OnAfterLabelEdit(BetterListViewLabelEditEventArgs eventArgs)
		{
			if (afterLabelEditHandler != null)
				afterLabelEditHandler(this, eventArgs);
		}

		#endregion

		#region //AfterLabelEditCancel

		/// <summary>
		/// Occurs when the label for an item is edited by the user.
		/// </summary>
		[Description("Occurs when the label for an item is edited by the user; label edit still can be cancelled"), Category("Behavior")]
		public event BetterListViewLabelEditCancelEventHandler AfterLabelEditCancel
		{
			// AfterLabelEditCancel has its own list in afterLabelEditCancelHandler, so subscribing here
			// does not subscribe to BeforeLabelEdit.
			[MethodImpl(MethodImplOptions.Synchronized)] add { afterLabelEditCancelHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { afterLabelEditCancelHandler -= value; }
		}

		/// <summary>
		/// Called after the label for an item is edited by the user.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewLabelEditCancelEventArgs that represents event data.</param>
		protected virtual void OnAfterLabelEditCancel(BetterListViewLabelEditCancelEventArgs eventArgs)
		{
			if (afterLabelEditCancelHandler != null)
				afterLabelEditCancelHandler(this, eventArgs);
		}

		#endregion

		#region //AfterLabelEditEmbeddedControl

		/// <summary>
		/// Called after the item or subitem label is edited by the user using embedded control.
		/// </summary>
		[Description("Occurs after item/sub-item label is edited by the user with embedded control"), Category("Behavior")]
		public event BetterListViewAfterLabelEditEmbeddedControlEventHandler AfterLabelEditEmbeddedControl
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { afterLabelEditEmbeddedControlHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { afterLabelEditEmbeddedControlHandler -= value; }
		}

		/// <summary>
		/// Called after the item or subitem label is edited by the user using embedded control.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewAfterLabelEditEmbeddedControlEventArgs that represents event data.</param>
		protected virtual void OnAfterLabelEditEmbeddedControl(BetterListViewAfterLabelEditEmbeddedControlEventArgs eventArgs)
		{
			if (afterLabelEditEmbeddedControlHandler != null)
				afterLabelEditEmbeddedControlHandler(this, eventArgs);
		}

		#endregion

		#region //BeforeDragSelection

		/// <summary>
		/// Occurs before the drag selection is being drawn.
		/// </summary>
		[Description("Occurs before items are being selected by the mouse"), Category("Behavior")]
		public event CancelEventHandler BeforeDragSelection
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { beforeDragSelectionHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { beforeDragSelectionHandler -= value; }
		}

		/// <summary>
		/// Called before the drag selection is being drawn.
		/// </summary>
		/// <param name="eventArgs">An instance of CancelEventArgs that represents event data.</param>
		protected virtual void OnBeforeDragSelection(CancelEventArgs eventArgs)
		{
			if (beforeDragSelectionHandler != null)
				beforeDragSelectionHandler(this, eventArgs);
		}

		#endregion

		#region //BeforeItemSort

		/// <summary>
		/// Occurs when the item is sorting.
		/// </summary>
		[Description("Occurs before items are sorted"), Category("Behavior")]
		public event BetterListViewBeforeItemSortEventHandler BeforeItemSort
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { beforeItemSortHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { beforeItemSortHandler -= value; }
		}

		/// <summary>
		/// Called before the item is sorted.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewBeforeItemSortEventArgs that represents event data.</param>
		protected virtual void OnBeforeItemSort(BetterListViewBeforeItemSortEventArgs eventArgs)
		{
			if (beforeItemSortHandler != null)
				beforeItemSortHandler(this, eventArgs);
		}

		#endregion

		#region //BeforeLabelEdit

		/// <summary>
		/// Occurs when an item's label editing begins.
		/// </summary>
		[Description("Occurs when the user starts editing the label of an item"), Category("Behavior")]
		public event BetterListViewLabelEditCancelEventHandler BeforeLabelEdit
		{
			// BeforeLabelEdit keeps its subscribers in beforeLabelEditHandler. That field is
			// separate from afterLabelEditCancelHandler, which AfterLabelEditCancel uses, even though
			// both events share one handler type.
			[MethodImpl(MethodImplOptions.Synchronized)] add { beforeLabelEditHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { beforeLabelEditHandler -= value; }
		}

		/// <summary>
		/// Called before the label of an item is edited.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewLabelEditCancelEventArgs that represents event data.</param>
		protected virtual void OnBeforeLabelEdit(BetterListViewLabelEditCancelEventArgs eventArgs)
		{
			if (beforeLabelEditHandler != null)
				beforeLabelEditHandler(this, eventArgs);
		}

		#endregion

		#region //CheckedItemsChanged

		/// <summary>
		/// Occurs when CheckedItems collection has changed.
		/// </summary>
		[Description("Occurs when the CheckedItems collection changes"), Category("Behavior")]
		public event BetterListViewCheckedItemsChangedEventHandler CheckedItemsChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { checkedItemsChangedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { checkedItemsChangedHandler -= value; }
		}

		/// <summary>
		/// Called after items have been added to, or removed from, the CheckedItems collection.
		/// </summary>
		/// <param name="eventArgs">A BetterListViewCheckedItemsChangedEventArgs instance that contains event args.</param>
		protected virtual void OnCheckedItemsChanged(BetterListViewCheckedItemsChangedEventArgs eventArgs)
		{
			if (checkedItemsChangedHandler != null)
				checkedItemsChangedHandler(this, eventArgs);
		}

		#endregion

		#region //DrawToolTip

		/// <summary>
		/// Occurs when owner-drawn ToolTip is being drawn.
		/// </summary>
		[Description("Occurs when owner-drawn ToolTip is being drawn"), Category("Behavior")]
		public event DrawToolTipEventHandler DrawToolTip
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { drawToolTipHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { drawToolTipHandler -= value; }
		}

		/// <summary>
		/// Called when owner-drawn ToolTip is being drawn.
		/// </summary>
		/// <param name="eventArgs">Instance of DrawToolTipEventArgs that represents event data.</param>
		protected virtual void OnDrawToolTip(DrawToolTipEventArgs eventArgs)
		{
			if (drawToolTipHandler != null)
				drawToolTipHandler(this, eventArgs);
		}

		#endregion

		#region //FocusedItemChanged

		/// <summary>
		/// Occurs when selection focused item has been changed.
		/// </summary>
		[Description("Occurs when selection focused element has been changed"), Category("Behavior")]
		public event BetterListViewFocusedItemChangedEventHandler FocusedItemChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { focusedItemChangedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { focusedItemChangedHandler -= value; }
		}

		/// <summary>
		/// Called when the focused item has been changed.
		/// </summary>
		/// <param name="eventArgs">A BetterListViewFocusedItemChangedEventArgs instance that contains event args.</param>
		protected virtual void OnFocusedItemChanged(BetterListViewFocusedItemChangedEventArgs eventArgs)
		{
			if (focusedItemChangedHandler != null)
				focusedItemChangedHandler(this, eventArgs);
		}

		#endregion

		#region //ItemSelectionChanged

		/// <summary>
		/// Occurs when selection state of an item changed.
		/// </summary>
		[Description("Occurs when selection state of an item change"), Category("Behavior")]
		public event BetterListViewItemSelectionChangedEventHandler ItemSelectionChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { itemSelectionChangedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { itemSelectionChangedHandler -= value; }
		}

		/// <summary>
		/// Called when selection state of an item has been changed.
		/// </summary>
		/// <param name="eventArgs">A BetterListViewItemSelectionChangedEventArgs instance that contains event args.</param>
		protected virtual void OnItemSelectionChanged(BetterListViewItemSelectionChangedEventArgs eventArgs)
		{
			if (itemSelectionChangedHandler != null)
				itemSelectionChangedHandler(this, eventArgs);
		}

		#endregion

		#region //PopupToolTip

		/// <summary>
		/// Occurs when ToolTip pops up.
		/// </summary>
		[Description("Occurs when ToolTip pops up"), Category("Behavior")]
		public event PopupEventHandler PopupToolTip
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { popupToolTipHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { popupToolTipHandler -= value; }
		}

		/// <summary>
		/// Called when the ToolTip pops up.
		/// </summary>
		/// <param name="eventArgs">Instance of PopupEventArgs that represents event data.</param>
		protected virtual void OnPopupToolTip(PopupEventArgs eventArgs)
		{
			if (popupToolTipHandler != null)
				popupToolTipHandler(this, eventArgs);
		}

		#endregion

		#region //SelectedIndexChanged

		/// <summary>
		/// Occurs when selected item index has changed.
		/// </summary>
		[Description("Occurs when selected item index has changed"), Category("Behavior")]
		public event EventHandler SelectedIndexChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { selectedIndexChangedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { selectedIndexChangedHandler -= value; }
		}

		/// <summary>
		/// Called when selected item has been changed.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="eventArgs">An EventArgs instance that contains event args.</param>
		protected virtual void OnSelectedIndexChanged(object sender, EventArgs eventArgs)
		{
			// The caller's sender is passed on as given, whereas the other raisers always pass
			// this.
			if (selectedIndexChangedHandler != null)
				selectedIndexChangedHandler(sender, eventArgs);
		}

		#endregion

		#region //SelectedItemsChanged

		/// <summary>
		/// Occurs when Indicies collection changed.
		/// </summary>
		[Description("Occurs when Indices collection changes"), Category("Behavior")]
		public event BetterListViewSelectedItemsChangedEventHandler SelectedItemsChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { selectedItemsChangedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { selectedItemsChangedHandler -= value; }
		}

		/// <summary>
		/// Called when selected items have been changed.
		/// </summary>
		/// <param name="eventArgs">A BetterListViewSelectedItemsChangedEventArgs instance that contains event args.</param>
		protected virtual void OnSelectedItemsChanged(BetterListViewSelectedItemsChangedEventArgs eventArgs)
		{
			if (selectedItemsChangedHandler != null)
				selectedItemsChangedHandler(this, eventArgs);
		}

		#endregion

		#region //DataSourceChanged

		/// <summary>
		/// Occurs when DataSource property changes.
		/// </summary>
		[Description("Occurs when DataSource property changes"), Category("Data")]
		public event EventHandler DataSourceChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { dataSourceChangedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { dataSourceChangedHandler -= value; }
		}

		/// <summary>
		/// Called when the DataSource property changes.
		/// </summary>
		/// <param name="eventArgs">An instance of EventArgs that represents event data.</param>
		protected virtual void OnDataSourceChanged(EventArgs eventArgs)
		{
			if (dataSourceChangedHandler != null)
				dataSourceChangedHandler(this, eventArgs);
		}

		#endregion

		#region //DisplayMemberChanged

		/// <summary>
		/// Occurs when the DisplayMember property changes.
		/// </summary>
		[Description("Occurs when DisplayMember property changed"), Category("Data")]
		public event EventHandler DisplayMemberChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { displayMemberChangedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { displayMemberChangedHandler -= value; }
		}

		/// <summary>
		/// Called when the DisplayMember property changes.
		/// </summary>
		/// <param name="eventArgs">An instance of EventArgs that represents event data.</param>
		protected virtual void OnDisplayMemberChanged(EventArgs eventArgs)
		{
			if (displayMemberChangedHandler != null)
				displayMemberChangedHandler(this, eventArgs);
		}

		#endregion

		#region //BeforeDrag

		/// <summary>
		/// Occurs before Drag and Drop operation is initiated.
		/// </summary>
		[Description("Occurs before Drag and Drop operation is initiated"), Category("Drag Drop")]
		public event BetterListViewBeforeDragEventHandler BeforeDrag
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { beforeDragHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { beforeDragHandler -= value; }
		}

		/// <summary>
		/// Called before Drag and Drop operation is initiated.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewBeforeDragEventArgs that represents event data.</param>
		protected virtual void OnBeforeDrag(BetterListViewBeforeDragEventArgs eventArgs)
		{
			if (beforeDragHandler != null)
				beforeDragHandler(this, eventArgs);
		}

		#endregion

		#region //DragDropEffectSetting

		/// <summary>
		/// Occurs when Drag and Drop effect is being set.
		/// </summary>
		[Description("Occurs when Drag and Drop effect is being set"), Category("Drag Drop")]
		public event BetterListViewDragDropEffectSettingEventHandler DragDropEffectSetting
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { dragDropEffectSettingHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { dragDropEffectSettingHandler -= value; }
		}

		/// <summary>
		/// Called when Drag and Drop effect is being set; item reordering gets the Move effect when it is allowed.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewDragDropEffectSettingEventArgs that represents event data.</param>
		protected virtual void OnDragDropEffectSetting(BetterListViewDragDropEffectSettingEventArgs eventArgs)
		{
			// Move is the default only for item reordering, and only when the allowed effects
			// include Move. Every other case starts as None. With AllowedEffect Copy|Move and
			// reordering the result is Move; with AllowedEffect Copy alone it is None.
			if (eventArgs.IsItemReorder && (eventArgs.AllowedEffect & DragDropEffects.Move) == DragDropEffects.Move)
				eventArgs.Effect = DragDropEffects.Move;
			else
				eventArgs.Effect = DragDropEffects.None;

			// Handlers run after the default is set, so a handler can overwrite Effect.
			if (dragDropEffectSettingHandler != null)
				dragDropEffectSettingHandler(this, eventArgs);
		}

		#endregion

		#region //DragDropException

		/// <summary>
		/// Occurs when an exception is thrown during Drag and Drop operation.
		/// </summary>
		[Description("Occurs when an exception is thrown during Drag and Drop operation"), Category("Drag Drop")]
		public event BetterListViewDragDropExceptionEventHandler DragDropException
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { dragDropExceptionHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { dragDropExceptionHandler -= value; }
		}

		/// <summary>
		/// Called when an exception is thrown during Drag and Drop operation.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewDragDropExceptionEventArgs that represents event data.</param>
		protected virtual void OnDragDropException(BetterListViewDragDropExceptionEventArgs eventArgs)
		{
			if (dragDropExceptionHandler != null)
				dragDropExceptionHandler(this, eventArgs);
		}

		#endregion

		#region //ItemDrag

		/// <summary>
		/// Occurs when an item is being dragged.
		/// </summary>
		[Description("Occurs when an item is being dragged"), Category("Drag Drop")]
		public event BetterListViewItemDragEventHandler ItemDrag
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { itemDragHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { itemDragHandler -= value; }
		}

		/// <summary>
		/// Called when an item is being dragged.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewItemDragEventArgs that represents event data.</param>
		protected virtual void OnItemDrag(BetterListViewItemDragEventArgs eventArgs)
		{
			if (itemDragHandler != null)
				itemDragHandler(this, eventArgs);
		}

		#endregion

		#region //ItemDrop

		/// <summary>
		/// Occurs when an item is dropped on the control.
		/// </summary>
		[Description("Occurs when an item is dropped on the control"), Category("Drag Drop")]
		public event BetterListViewItemDropEventHandler ItemDrop
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { itemDropHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { itemDropHandler -= value; }
		}

		/// <summary>
		/// Called when an item is dropped on the control.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewItemDropEventArgs that represents event data.</param>
		protected virtual void OnItemDrop(BetterListViewItemDropEventArgs eventArgs)
		{
			if (itemDropHandler != null)
				itemDropHandler(this, eventArgs);
		}

		#endregion

		#region //ItemMouseHover

		/// <summary>
		/// Occurs when mouse hovers over an item.
		/// </summary>
		[Description("Occurs when mouse hovers over an item"), Category("Mouse")]
		public event BetterListViewItemMouseHoverEventHandler ItemMouseHover
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { itemMouseHoverHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { itemMouseHoverHandler -= value; }
		}

		/// <summary>
		/// Called when mouse hovers over an item.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewItemMouseHoverEventArgs that represents event data.</param>
		protected virtual void OnItemMouseHover(BetterListViewItemMouseHoverEventArgs eventArgs)
		{
			if (itemMouseHoverHandler != null)
				itemMouseHoverHandler(this, eventArgs);
		}

		#endregion

		#region //ColumnWidthChanged

		/// <summary>
		/// Occurs when column header width has been changed.
		/// </summary>
		[Description("Occurs when column header width has been changed"), Category("Property Changed")]
		public event BetterListViewColumnWidthChangedEventHandler ColumnWidthChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { columnWidthChangedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { columnWidthChangedHandler -= value; }
		}

		/// <summary>
		/// Called when column header width has been changed.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewColumnWidthChangedEventArgs that represents event data.</param>
		protected virtual void OnColumnWidthChanged(BetterListViewColumnWidthChangedEventArgs eventArgs)
		{
			if (columnWidthChangedHandler != null)
				columnWidthChangedHandler(this, eventArgs);
		}

		#endregion

		#region //ColumnWidthChanging

		/// <summary>
		/// Occurs when column header width is being changed.
		/// </summary>
		[Description("Occurs when column header width is being changed"), Category("Property Changed")]
		public event BetterListViewColumnWidthChangingEventHandler ColumnWidthChanging
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { columnWidthChangingHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { columnWidthChangingHandler -= value; }
		}

		/// <summary>
		/// Called when column header width is being changed.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewColumnWidthChangingEventArgs that represents event data.</param>
		protected virtual void OnColumnWidthChanging(BetterListViewColumnWidthChangingEventArgs eventArgs)
		{
			if (columnWidthChangingHandler != null)
				columnWidthChangingHandler(this, eventArgs);
		}

		#endregion

		#region //ViewChanged

		/// <summary>
		/// Occurs when View property value has been changed.
		/// </summary>
		[Description("Occurs when View property value has been changed"), Category("Property Changed")]
		public event BetterListViewViewChangedEventHandler ViewChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { viewChangedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { viewChangedHandler -= value; }
		}

		/// <summary>
		/// Called when View property value has been changed.
		/// </summary>
		/// <param name="eventArgs">An instance of BetterListViewViewChangedEventArgs that represents event data.</param>
		protected virtual void OnViewChanged(BetterListViewViewChangedEventArgs eventArgs)
		{
			if (viewChangedHandler != null)
				viewChangedHandler(this, eventArgs);
		}

		#endregion

		#endregion

		#endregion

		#region //Private methods

		/// <summary>
		/// Creates the default group and sets its properties.
		/// </summary>
		private void CreateDefaultGroup()
		{
			defaultGroup = new BetterListViewGroup(null, ResourceStrings.Get(21116), TextAlignmentHorizontal.Left, this);

			try
			{
				// Setting the property happens between BeginUpdate and EndUpdate. EndUpdate sits
				// in finally, so the update is closed even when the setter throws.
				BeginUpdate();
				// The default group never offers an expand button.
				defaultGroup.AllowShowExpandButton = false;
			}
			finally
			{
				// The true argument is passed on every exit path, normal or exceptional.
				EndUpdate(true);
			}
		}

		/// <summary>
		/// Returns the group used to lay out the specified item.
		/// </summary>
		/// <param name="item">An item for which find owner group.</param>
		/// <param name="excludeDefault">TRUE to return null instead of the default group when the default group is not displayed; otherwise, FALSE.</param>
		/// <returns>Group used to lay out the specified item.</returns>
		private BetterListViewGroup GetLayoutGroupOf(BetterListViewItem item, bool excludeDefault)
		{
			// With groups hidden, every item lays out in the default group and item is never read.
			// With excludeDefault, null is returned in that case.
			if (!ShowGroups)
				return excludeDefault ? null : defaultGroup;

			// An item with no group falls into the default group. From here on item must be
			// non-null.
			BetterListViewGroup group = item.Group ?? defaultGroup;

			// The default group is dropped only when its header is hidden. For example, with
			// ShowGroups true, item.Group null and ShowDefaultGroupHeader false, excludeDefault
			// true gives null and excludeDefault false gives defaultGroup.
			if (excludeDefault && Object.ReferenceEquals(group, defaultGroup) && !ShowDefaultGroupHeader)
				return null;

			return group;
		}

		/// <summary>
		/// Returns a list of unique groups of the items.
		/// </summary>
		/// <param name="items">An enumeration of items used to get a list of unique groups out of them.</param>
		/// <returns>A list of unique groups of the items.</returns>
		private IEnumerable<BetterListViewGroup> GetUniqueGroupsOf(IEnumerable<BetterListViewItem> items)
		{
			// The set is ordered by GroupComparer.Default, so groups come back in comparer order
			// and not input order. Empty input gives an empty set.
			ComponentOwl.BetterListView.Collections.SortedSet<BetterListViewGroup> result = new ComponentOwl.BetterListView.Collections.SortedSet<BetterListViewGroup>(GroupComparer<BetterListViewGroup>.Default);

			foreach (BetterListViewItem item in items)
			{
				// A null group maps to the default group, the same mapping GetLayoutGroupOf uses
				// when groups are shown.
				BetterListViewGroup itemGroup = item.Group ?? defaultGroup;

				// Each group appears once. Items in groups A, null, A, null yield A and the
				// default group.
				if (result.Contains(itemGroup)) continue;

				result.Add(itemGroup);
			}

			return result;
		}

		#endregion
	}
}
