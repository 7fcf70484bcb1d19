using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Mouse press and movement: they enter the interaction states (SelectionState) that OnMouseUp, OnDoubleClick,
	/// the keyboard handlers and the painting read, and carry on column resize, column reorder, drag selection and
	/// item drag while the button is held.
	/// </summary>
	public partial class BetterListView
	{
		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (IsUpdating || ReadOnly || DesignMode)
			{
				base.OnMouseDown(e);
				return;
			}

			bool gotFocus = !Focused;

			// Taking the focus ends a running label edit through the editor's Leave handler; a pending
			// (delayed) edit is ended here.
			if (gotFocus)
			{
				Focus();
			}

			if (SelectionState.State == BetterListViewState.LabelEditInit)
			{
				FinishLabelEdit(true);
			}

			InteractionState state = SelectionState;

			// An editor that refused to end the edit keeps it; the press does nothing else.
			if (state.State == BetterListViewState.LabelEdit)
			{
				base.OnMouseDown(e);
				return;
			}

			BetterListViewHitTestInfo info = HitTest(e.Location);
			BetterListViewHitTestLocations locations = info.Locations;
			bool left = e.Button == MouseButtons.Left;

			// OnMouseUp compares the release with the elements pressed here.
			mouseDownHitTestInfo = info;

			state.State = BetterListViewState.Normal;
			state.GotFocusOnClick = gotFocus;

			if ((locations & BetterListViewHitTestLocations.ColumnHeader) == BetterListViewHitTestLocations.ColumnHeader && info.ColumnHeader != null)
			{
				BetterListViewColumnHeader columnHeader = info.ColumnHeader;

				if ((locations & BetterListViewHitTestLocations.ColumnHeaderBorder) == BetterListViewHitTestLocations.ColumnHeaderBorder)
				{
					if (left && columnHeader.AllowResize)
					{
						state.State = BetterListViewState.ColumnBeforeResize;
						state.ColumnResize = new ColumnResizeState(columnHeader, e.Button, e.Location, columnHeader.Width);
					}
				}
				else if (left || e.Button == MouseButtons.Middle)
				{
					state.State = BetterListViewState.ColumnBeforeClick;
					state.ColumnReorder = new ColumnReorderState(columnHeader, e.Button, e.Location, ScrollPositionHorizontal);
				}
			}
			else if ((locations & BetterListViewHitTestLocations.GroupExpandButton) == BetterListViewHitTestLocations.GroupExpandButton)
			{
				if (left)
				{
					state.State = BetterListViewState.GroupBeforeExpand;
				}
			}
			else if ((locations & BetterListViewHitTestLocations.Group) == BetterListViewHitTestLocations.Group)
			{
				// A right press too: OnMouseUp opens ContextMenuStripGroups from this state.
				if (left || e.Button == MouseButtons.Right)
				{
					state.State = BetterListViewState.GroupBeforeSelection;
				}
			}
			else if ((locations & BetterListViewHitTestLocations.ItemExpandButton) == BetterListViewHitTestLocations.ItemExpandButton)
			{
				if (left)
				{
					state.State = BetterListViewState.ItemBeforeExpand;
				}
			}
			else if ((locations & BetterListViewHitTestLocations.SubItemCheckBox) == BetterListViewHitTestLocations.SubItemCheckBox && info.SubItem != null && info.ItemDisplay != null)
			{
				if (left)
				{
					BetterListViewItem item = info.ItemDisplay;

					// A selected item's check box changes the check state of all selected items.
					state.State = BetterListViewState.ItemBeforeCheckMouse;
					state.CheckBox = new CheckBoxToggleState(info.SubItem, item.Selected
						? new BetterListViewReadOnlyItemSet(SelectedItemKeys)
						: new BetterListViewReadOnlyItemSet(new BetterListViewItem[] { item }));
				}
			}
			else if (info.ItemSelection != null && (left || e.Button == MouseButtons.Right))
			{
				BetterListViewItem item = info.ItemSelection;

				state.DragSelection = CreateDragSelection(e.Location);

				// OnMouseUp selects the clicked item only with MultiSelect; a single selection, and a plain press on an
				// unselected item (so that a click can start a label edit), follow the press.
				Keys modifiers = Control.ModifierKeys;

				if (left && (!MultiSelect || !item.Selected && (modifiers & (Keys.Control | Keys.Shift)) == Keys.None))
				{
					SelectionTarget focus = CurrentFocus;
					SelectionSnapshot selection = CurrentSelection;

					UpdateSelection(item, (modifiers & Keys.Control) == Keys.Control, (modifiers & Keys.Shift) == Keys.Shift, SelectionFlags.UpdateFocus | SelectionFlags.ResetSearch, BetterListViewSelectionChangeMode.MouseButton, ref selection, ref focus);
					SetFocusedElement(focus, BetterListViewSelectionChangeMode.MouseButton);
					SetSelection(selection, BetterListViewSelectionChangeMode.MouseButton);
				}

				if (left && AllowDrag)
				{
					BetterListViewItemCollection items = item.Selected
						? new BetterListViewItemCollection(SelectedItemKeys)
						: new BetterListViewItemCollection(new BetterListViewItem[] { item });
					Rectangle bounds = ((IBetterListViewLayoutElementDisplayable)item).LayoutBounds.BoundsOuter;

					state.State = BetterListViewState.ItemBeforeDrag;
					state.DragControllerState = new ItemGroupDragState(item, bounds, items);
				}
				else
				{
					state.State = BetterListViewState.ItemBeforeSelection;
				}
			}
			else if ((locations & BetterListViewHitTestLocations.ContentArea) == BetterListViewHitTestLocations.ContentArea && left)
			{
				// A press on the empty content area clears the selection on release, or starts a drag selection.
				state.State = BetterListViewState.ItemBeforeSelection;
				state.DragSelection = CreateDragSelection(e.Location);
			}

			SetSelectionState(state);
			UpdateHitTest(info);
			RefreshView();

			base.OnMouseDown(e);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (IsUpdating || DesignMode)
			{
				base.OnMouseMove(e);
				return;
			}

			InteractionState state = SelectionState;
			bool left = (e.Button & MouseButtons.Left) == MouseButtons.Left;

			switch (state.State)
			{
				case BetterListViewState.ColumnBeforeResize:
				case BetterListViewState.ColumnResize:
					if (left)
					{
						state.State = BetterListViewState.ColumnResize;
						state.ColumnResize = TrackColumnResize(state.ColumnResize, e.X);
						Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
					}
					break;

				case BetterListViewState.ColumnBeforeClick:
					if (left && ColumnReorderMode != BetterListViewColumnReorderMode.Disabled && Columns.Count > 1 && IsBeyondDragSize(state.ColumnReorder.StartLocation, e.Location))
					{
						ColumnReorderState reorderState = state.ColumnReorder;
						reorderState.ColumnImage = CreateColumnImage(reorderState.ColumnHeader);
						state.ColumnReorder = reorderState;
						state.State = BetterListViewState.ColumnReorder;
						ApplyCursor(CursorKind.Move);
						Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
					}
					break;

				case BetterListViewState.ColumnReorder:
					state.ColumnReorder = TrackColumnReorder(state.ColumnReorder, e.X);
					Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
					break;

				case BetterListViewState.ItemBeforeDrag:
					if (left && IsBeyondDragSize(state.DragSelection.StartLocation, e.Location))
					{
						StartItemDrag(state);
						base.OnMouseMove(e);
						return;
					}
					break;

				case BetterListViewState.ItemBeforeSelection:
					if (left && MultiSelect && IsBeyondDragSize(state.DragSelection.StartLocation, e.Location))
					{
						CancelEventArgs args = new CancelEventArgs();
						OnBeforeDragSelection(args);

						if (!args.Cancel)
						{
							state.State = BetterListViewState.ItemSelection;
							SetSelectionState(state);
							SelectByDrag(state, e.Location);
						}
					}
					break;

				case BetterListViewState.ItemSelection:
					SelectByDrag(state, e.Location);
					break;

				case BetterListViewState.Normal:
				{
					BetterListViewHitTestInfo info = HitTest(e.Location);
					bool overBorder = (info.Locations & BetterListViewHitTestLocations.ColumnHeaderBorder) == BetterListViewHitTestLocations.ColumnHeaderBorder &&
						info.ColumnHeader != null && info.ColumnHeader.AllowResize;

					ApplyCursor(overBorder ? CursorKind.ColumnResize : CursorKind.Default);
					break;
				}
			}

			SetSelectionState(state);
			UpdateHitTest(HitTest(e.Location));

			if (state.State == BetterListViewState.Normal)
			{
				UpdateToolTip();
			}

			RefreshView();

			base.OnMouseMove(e);
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			if (!IsUpdating && SelectionState.State == BetterListViewState.Normal)
			{
				UpdateHitTest(BetterListViewHitTestInfo.Empty);
				ClearToolTip();
				RefreshView();
			}

			base.OnMouseLeave(e);
		}

		protected override void OnMouseHover(EventArgs e)
		{
			BetterListViewItem item = HitTestResult.ItemDisplay;

			if (item != null)
			{
				OnItemMouseHover(new BetterListViewItemMouseHoverEventArgs(item));
			}

			base.OnMouseHover(e);
		}

		/// <summary>
		/// Handle of the window that has captured the mouse, or IntPtr.Zero: user32's GetCapture on Windows;
		/// elsewhere (Mono, where user32 is missing) only this control's own capture is known.
		/// </summary>
		private IntPtr GetCaptureHandle()
		{
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				return NativeMethods.GetCapture();
			}

			return Capture ? Handle : IntPtr.Zero;
		}

		/// <summary>Drag selection data for a press at the location: the selection of that moment, which a drag
		/// rectangle inverts with Control or extends with Shift.</summary>
		private global::SelectionState CreateDragSelection(Point location)
		{
			Keys modifiers = Control.ModifierKeys;

			return new global::SelectionState(location, ScrollOffset, new BetterListViewReadOnlyItemSet(SelectedItemKeys),
				(modifiers & Keys.Control) == Keys.Control, (modifiers & Keys.Shift) == Keys.Shift);
		}

		private static bool IsBeyondDragSize(Point start, Point location)
		{
			Size dragSize = SystemInformation.DragSize;

			return Math.Abs(location.X - start.X) > dragSize.Width / 2 || Math.Abs(location.Y - start.Y) > dragSize.Height / 2;
		}

		/// <summary>New width of the resized column for the mouse at x; ColumnWidthChanging may change or refuse it.</summary>
		private ColumnResizeState TrackColumnResize(ColumnResizeState resizeState, int x)
		{
			int width = Math.Max(0, resizeState.StartWidth + x - resizeState.StartLocation.X);

			if (width != resizeState.Width)
			{
				BetterListViewColumnWidthChangingEventArgs args = new BetterListViewColumnWidthChangingEventArgs(resizeState.ColumnHeader, width, BetterListViewColumnWidthChangeSource.ResizeMouse);
				OnColumnWidthChanging(args);

				if (!args.Cancel)
				{
					resizeState.Width = Math.Max(0, args.NewWidth);
				}
			}

			return resizeState;
		}

		/// <summary>Index where the dragged column would go for the mouse at x.</summary>
		private ColumnReorderState TrackColumnReorder(ColumnReorderState reorderState, int x)
		{
			Rectangle boundsColumns = ColumnsArea;
			BetterListViewColumnHeader hintColumnHeader;
			BetterListViewHitPart hintPart;

			GetColumnHeaderAt(new Point(Math.Min(Math.Max(x, boundsColumns.Left), boundsColumns.Right - 1), boundsColumns.Top), out hintColumnHeader, out hintPart);

			if (hintColumnHeader != null)
			{
				reorderState.TargetIndex = (hintPart & BetterListViewHitPart.Right) == BetterListViewHitPart.Right ? hintColumnHeader.Index + 1 : hintColumnHeader.Index;
			}

			return reorderState;
		}

		/// <summary>Image of a column header drawn under the mouse while the column is dragged.</summary>
		private Bitmap CreateColumnImage(BetterListViewColumnHeader columnHeader)
		{
			Rectangle bounds = ((IBetterListViewLayoutElementDisplayable)columnHeader).LayoutBounds.BoundsOuter;
			Bitmap bitmap = new Bitmap(Math.Max(bounds.Width, 1), Math.Max(bounds.Height, 1));

			using (Graphics graphics = Graphics.FromImage(bitmap))
			{
				Rectangle area = new Rectangle(Point.Empty, bitmap.Size);

				using (Brush brush = new SolidBrush(Color.FromArgb(160, SystemColors.ControlDark)))
				{
					graphics.FillRectangle(brush, area);
				}

				using (Pen pen = new Pen(SystemColors.ControlDarkDark))
				{
					graphics.DrawRectangle(pen, 0, 0, bitmap.Width - 1, bitmap.Height - 1);
				}

				TextRenderer.DrawText(graphics, columnHeader.Text, columnHeader.Font ?? Font, Rectangle.Inflate(area, -4, 0), SystemColors.ControlText,
					TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
			}

			return bitmap;
		}

		/// <summary>Selects the items under the drag rectangle from the press location to the mouse.</summary>
		private void SelectByDrag(InteractionState state, Point location)
		{
			SelectionSnapshot selection = CurrentSelection;

			SelectByDragRectangle(state.DragSelection, location, ref selection);
			SetSelection(selection, BetterListViewSelectionChangeMode.MouseDragSelection);
		}

		/// <summary>
		/// Starts dragging the selected items (the pressed item is selected first when it is not). BeforeDrag may
		/// cancel; the drop target (this control or another) handles the drop.
		/// </summary>
		private void StartItemDrag(InteractionState state)
		{
			BetterListViewItem startItem = state.DragControllerState.StartItem;

			state.State = BetterListViewState.Normal;
			state.DragControllerState = ItemGroupDragState.Empty;
			SetSelectionState(state);

			if (startItem != null && !startItem.Selected)
			{
				SelectElement(startItem, SelectionFlags.Replace | SelectionFlags.SetAnchor | SelectionFlags.UpdateFocus | SelectionFlags.ResetSearch, BetterListViewSelectionChangeMode.MouseButton);
			}

			BetterListViewItemCollection items = new BetterListViewItemCollection(SelectedItemKeys);
			items.Sort(ItemComparers.Default);

			if (items.Count == 0)
			{
				return;
			}

			BetterListViewBeforeDragEventArgs args = new BetterListViewBeforeDragEventArgs(items);
			OnBeforeDrag(args);

			if (args.Cancel)
			{
				return;
			}

			DataObject data = new DataObject();
			data.SetData(typeof(BetterListViewItemDragData), new BetterListViewItemDragData(items, DragSourceID));

			DoDragDrop(data, AllowedDragEffects);

			// The drop or leave handlers reset an item-drag state, and may run after DoDragDrop has returned
			// (as under Mono); any other state, of a drag that never entered this control, is reset here.
			InteractionState stateAfter = SelectionState;

			if (stateAfter.State != BetterListViewState.Normal && stateAfter.State != BetterListViewState.ItemDrag)
			{
				stateAfter.State = BetterListViewState.Normal;
				SetSelectionState(stateAfter);
			}

			UpdateHitTest(HitTest());
			RefreshView();
		}
	}
}
