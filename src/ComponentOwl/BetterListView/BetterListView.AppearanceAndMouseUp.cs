using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using ComponentOwl.BetterListView;
using ComponentOwl.BetterListView.Collections;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Ultimate <i>ListView</i> control replacement
	/// </summary>
	public partial class BetterListView
	{
		#region Properties

		#region Accessibility

		/// <summary>
		/// Gets or sets the default action to description that is used for screen readers (Microsoft Active Accessibility).
		/// </summary>
		/// <value>
		/// The action to description.
		/// </value>
		[Category("Accessibility")]
		[DefaultValue("")]
		public string AccessibleDefaultActionDescription
		{
			get { return base.AccessibleDefaultActionDescription; }
			set { base.AccessibleDefaultActionDescription = value; }
		}

		/// <summary>
		/// Gets or sets the description that will be reported by accessibility client applications (Microsoft Active Accessibility).
		/// </summary>
		/// <value>
		/// The description.
		/// </value>
		[Category("Accessibility")]
		[DefaultValue("List Control")]
		public string AccessibleDescription
		{
			get { return base.AccessibleDescription; }
			set { base.AccessibleDescription = value; }
		}

		/// <summary>
		/// Gets or sets the description that will be reported by accessibility client applications and used as default name of the child control (Microsoft Active Accessibility).
		/// </summary>
		/// <value>
		/// The name of the accessible.
		/// </value>
		[Category("Accessibility")]
		[DefaultValue("BetterListView")]
		public string AccessibleName
		{
			get { return base.AccessibleName; }
			set { base.AccessibleName = value; }
		}

		/// <summary>
		/// Gets or sets the role of the control that will be reported by accessibility client applications (Microsoft Active Accessibility).
		/// </summary>
		/// <value>
		/// The accessible role.
		/// </value>
		[Category("Accessibility")]
		[DefaultValue(AccessibleRole.List)]
		public AccessibleRole AccessibleRole
		{
			get { return base.AccessibleRole; }
			set { base.AccessibleRole = value; }
		}

		#endregion

		#region Appearance

		/// <summary>
		/// Gets or sets the background alignment.
		/// </summary>
		/// <value>
		/// The background alignment.
		/// </value>
		[Category("Appearance")]
		[Description("Background image alignment; works with BackgroundImageLayout.None")]
		public ContentAlignment BackgroundImageAlignment
		{
			get
			{
				return backgroundImageAlignment;
			}
			set
			{
				// Setting the current value again returns early, with no invalidate or refresh.
				if (backgroundImageAlignment == value)
				{
					return;
				}

				this.backgroundImageAlignment = value;

				this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);

				this.RefreshView();
			}
		}

		/// <summary>
		/// Gets or sets the background image opacity
		/// </summary>
		/// <value>
		/// The background image opacity.
		/// </value>
		[Category("Appearance")]
		[Description("Background image opacity")]
		public byte BackgroundImageOpacity
		{
			get
			{
				return backgroundImageOpacity;
			}
			set
			{
				if (backgroundImageOpacity == value)
				{
					return;
				}

				this.backgroundImageOpacity = value;

				this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);

				this.RefreshView();
			}
		}

		#region BackgroundImageLayout

		/// <summary>
		/// Gets or sets the background image layout as defined in the <see cref="T:System.Windows.Forms.ImageLayout"/> enumeration.
		/// </summary>
		/// <value>
		/// One of the <see cref="T:System.Windows.Forms.ImageLayout"/> values. The default is Tile.
		/// </value>
		/// <exception cref="T:System.ComponentModel.InvalidEnumArgumentException">
		/// The assigned value is not one of the <see cref="T:System.Windows.Forms.ImageLayout"/> values.
		/// </exception>
		[Description("Gets or sets the background image layout as defined in the System.Windows.Forms.ImageLayout enumeration.")]
		[Category("Appearance")]
		public override ImageLayout BackgroundImageLayout
		{
			get
			{
				return base.BackgroundImageLayout;
			}
			set
			{
				if (base.BackgroundImageLayout == value)
				{
					return;
				}

				base.BackgroundImageLayout = value;

				this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);

				this.RefreshView();
			}
		}

		#endregion

		/// <summary>
		/// Gets or sets a value indicating whether each item in the control has a corresponding checkbox.
		/// </summary>
		/// <value>
		/// The type of check boxes.
		/// </value>
		[Category("Appearance")]
		[Description("Display of the check boxes")]
		public BetterListViewCheckBoxes CheckBoxes
		{
			get
			{
				return checkBoxes;
			}
			set
			{
				if (checkBoxes == value)
				{
					return;
				}

				this.checkBoxes = value;

				// Two-state check boxes cannot show Indeterminate, so such items are switched to
				// Unchecked when this mode is chosen.
				if (value == BetterListViewCheckBoxes.TwoState)
				{
					foreach (BetterListViewItem item in this.Items)
					{
						if (item.CheckState == CheckState.Indeterminate)
						{
							item.SetCheckStateInner(CheckState.Unchecked, BetterListViewCheckStateChangeMode.UserCode, false);
						}
					}
				}

				// Item dirty state is cleared so each item is measured again with the new check
				// box layout.
				foreach (BetterListViewItem item in this)
				{
					((IBetterListViewStateElement)item).SetState(BetterListViewElementState.ClearDirty);
				}

				this.Invalidate(BetterListViewInvalidationLevel.MeasureElements, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);

				this.RefreshView();
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether items with hidden check box are aligned the same way as items with visible check box.
		/// </summary>
		/// <value>
		///   <c>true</c> if items with hidden check box are aligned; otherwise, <c>false</c>.
		/// </value>
		[Category("Appearance")]
		[DefaultValue(true)]
		[Description("Keep items with hidden check box aligned the same way as items with visible check box")]
		public bool CheckBoxesAlign
		{
			get
			{
				return checkBoxesAlign;
			}
			set
			{
				if (checkBoxesAlign == value)
				{
					return;
				}

				this.checkBoxesAlign = value;

				foreach (BetterListViewItem item in this)
				{
					((IBetterListViewStateElement)item).SetState(BetterListViewElementState.ClearDirty);
				}

				this.Invalidate(BetterListViewInvalidationLevel.MeasureElements, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);

				this.RefreshView();
			}
		}

		/// <summary>
		/// Gets or sets the color of the column resizing line.
		/// </summary>
		/// <value>
		/// The color of the column resizing line.
		/// </value>
		[Category("Appearance")]
		[Description("Color of the column resizing line")]
		public Color ColorColumnResizeLine
		{
			get
			{
				return colorColumnResizeLine;
			}
			set
			{
				// An empty color falls back to defaultColorColumnResizeLine.
				this.colorColumnResizeLine = value.IsEmpty ? defaultColorColumnResizeLine : value;
			}
		}

		/// <summary>
		/// Gets or sets the color of the grid lines.
		/// </summary>
		/// <value>
		/// The color of the grid lines.
		/// </value>
		[Category("Appearance")]
		[Description("Color of the grid lines")]
		public Color ColorGridLines
		{
			get
			{
				return colorGridLines;
			}
			set
			{
				if (colorGridLines == value)
				{
					return;
				}

				// An empty color falls back to defaultColorGridLines.
				this.colorGridLines = value.IsEmpty ? defaultColorGridLines : value;

				this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);

				this.RefreshView();
			}
		}

		/// <summary>
		/// Gets or sets the color of the column headers insertion mark.
		/// </summary>
		/// <value>
		/// The color of the column headers insertion mark.
		/// </value>
		[Category("Appearance")]
		[Description("Color of the insertion mark (column headers)")]
		public Color ColorInsertionMark
		{
			get
			{
				return insertionMarkColor;
			}
			set
			{
				if (insertionMarkColor == value)
				{
					return;
				}

				// An empty color falls back to the color of BetterListViewInsertionMark.Empty.
				this.insertionMarkColor = value.IsEmpty ? BetterListViewInsertionMark.Empty.Color : value;
			}
		}

		/// <summary>
		/// Gets or sets the color of the search highlight.
		/// </summary>
		/// <value>
		/// The color of the search highlight.
		/// </value>
		[Category("Appearance")]
		[Description("Color of the label highlight rectangle.")]
		public Color ColorSearchHighlight
		{
			get
			{
				return colorSearchHighlight;
			}
			set
			{
				if (colorSearchHighlight == value)
				{
					return;
				}

				// An empty color falls back to defaultColorSearchHighlight.
				this.colorSearchHighlight = value.IsEmpty ? defaultColorSearchHighlight : value;

				this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);

				this.RefreshView();
			}
		}

		#endregion
		#endregion

		#region Event handlers

		#region OnDoubleClick

		/// <summary>
		/// Raises the <see cref="E:System.Windows.Forms.Control.DoubleClick"/> event.
		/// </summary>
		/// <param name="e">An <see cref="T:System.EventArgs"/> that contains the event data.</param>
		protected override void OnDoubleClick(EventArgs e)
		{
			// DoubleClick is not processed at all while isDoubleClick is set.
			if (isDoubleClick)
			{
				return;
			}

			MouseEventArgs mouseArgs = e as MouseEventArgs;
			InteractionState state = SelectionState;
			BetterListViewHitTestInfo downInfo = mouseArgs != null ? this.HitTest(mouseArgs.Location) : HitTestResult;

			// Double-clicks that are not plain left-button mouse double-clicks only raise the base
			// event, with no resize or activation.
			if (base.IsUpdating || this.ReadOnly || mouseArgs == null || mouseArgs.Button != MouseButtons.Left)
			{
				base.OnDoubleClick(e);
				return;
			}

			if (SelectionState.State == BetterListViewState.ColumnBeforeResize)
			{
				if ((downInfo.Locations & BetterListViewHitTestLocations.ColumnHeaderBorder) == BetterListViewHitTestLocations.ColumnHeaderBorder)
				{
					if (this.View == BetterListViewView.Details)
					{
						// Auto-resizing needs the Details view and at least one item, and then
						// fits the column to both its header and its content.
						if (this.Items.Count != 0)
						{
							// The double-click must fall within SystemInformation.DoubleClickSize
							// of SelectionState.ColumnResize.StartLocation. For example, with a 4-pixel width and a
							// stored X of 100, X from 96 to 104 is accepted.
							if (Math.Abs(mouseArgs.X - SelectionState.ColumnResize.StartLocation.X) <= SystemInformation.DoubleClickSize.Width)
							{
								if (Math.Abs(mouseArgs.Y - SelectionState.ColumnResize.StartLocation.Y) <= SystemInformation.DoubleClickSize.Height)
								{
									Dictionary<BetterListViewColumnHeader, BetterListViewColumnHeaderAutoResizeStyle> resizeColumns = new Dictionary<BetterListViewColumnHeader, BetterListViewColumnHeaderAutoResizeStyle>();
									resizeColumns.Add(downInfo.ColumnHeader, BetterListViewColumnHeaderAutoResizeStyle.HeaderSize | BetterListViewColumnHeaderAutoResizeStyle.ColumnContent);

									this.AutoResizeColumnsCore(resizeColumns, 0, false);
								}
							}
						}
					}
				}
			}

			if (SelectionState.State == BetterListViewState.ItemBeforeDrag || SelectionState.State == BetterListViewState.ItemBeforeLabelEdit || SelectionState.State == BetterListViewState.ItemBeforeSelection || SelectionState.State == BetterListViewState.ItemSelection)
			{
				if ((downInfo.Locations & BetterListViewHitTestLocations.ItemSelection) == BetterListViewHitTestLocations.ItemSelection)
				{
					// Double-click activates only in Standard and TwoClick modes, since OneClick
					// activates on release in OnMouseUp.
					if (this.Activation == ItemActivation.Standard || this.Activation == ItemActivation.TwoClick)
					{
						if (Math.Abs(mouseArgs.X - SelectionState.DragSelection.StartLocation.X) <= SystemInformation.DoubleClickSize.Width)
						{
							if (Math.Abs(mouseArgs.Y - SelectionState.DragSelection.StartLocation.Y) <= SystemInformation.DoubleClickSize.Height)
							{
								BetterListViewItemActivateEventArgs args = new BetterListViewItemActivateEventArgs(downInfo.ItemSelection, BetterListViewItemActivationSource.Mouse);

								state.State = BetterListViewState.Normal;
								this.SetSelectionState(state);

								this.OnItemActivate(args);
							}
						}
					}
				}
			}

			// DoubleClick is raised only for hits inside the content area, so double-clicks on
			// column headers outside it never reach handlers.
			if ((downInfo.Locations & BetterListViewHitTestLocations.ContentArea) == BetterListViewHitTestLocations.ContentArea)
			{
				state.State = BetterListViewState.Normal;

				this.SetSelectionState(state);

				base.OnDoubleClick(e);
			}
		}

		#endregion

		#region OnMouseCaptureChanged

		/// <summary>
		/// Raises the <see cref="E:System.Windows.Forms.Control.MouseCaptureChanged"/> event.
		/// </summary>
		/// <param name="e">An <see cref="T:System.EventArgs"/> that contains the event data.</param>
		protected override void OnMouseCaptureChanged(EventArgs e)
		{
			InteractionState state = SelectionState;

			// When capture is lost during a drag selection, the selection change is still
			// reported.
			if (state.State == BetterListViewState.ItemSelection)
			{
				this.RaiseSelectedItemsChanged(SelectionState.DragSelection.InitialItems);
			}

			// Losing capture keeps item drag and label edit states, and any other state returns to
			// Normal.
			if (SelectionState.State != BetterListViewState.ItemDrag && SelectionState.State != BetterListViewState.LabelEditInit && SelectionState.State != BetterListViewState.LabelEdit)
			{
				InteractionState newState = SelectionState;

				newState.State = BetterListViewState.Normal;

				this.SetSelectionState(newState);
			}

			base.OnMouseCaptureChanged(e);
		}

		#endregion

		#region OnMouseUp

		/// <summary>
		/// Raises the <see cref="E:System.Windows.Forms.Control.MouseUp"/> event.
		/// </summary>
		/// <param name="e">A <see cref="T:System.Windows.Forms.MouseEventArgs"/> that contains the event data.</param>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			// During an update no interaction state is processed, but MouseUp is still raised
			// below.
			bool isUpdating = base.IsUpdating;
			ContextMenuStrip contextMenu = null;

			if (!isUpdating)
			{
				InteractionState state = SelectionState;
				SelectionTarget focusTarget = CurrentFocus;
				SelectionSnapshot selection = CurrentSelection;
				BetterListViewSelectionChangeMode selectMode = BetterListViewSelectionChangeMode.Undefined;
				BetterListViewHitTestInfo info = this.HitTest(e.Location);

				#region Reset cursor
				this.ResetCursor();
				#endregion

				#region Button and modifier
				// A single click clears isDoubleClick so that the next double-click is handled by
				// OnDoubleClick.
				if (e.Clicks == 1)
				{
					lastClickTime = DateTime.Now;
					isDoubleClick = false;
				}
				#endregion

				#region ContextMenuStrip (ContentArea)
				if (state.State == BetterListViewState.Normal)
				{
					if (this.ColumnsArea.Contains(e.Location) && e.Button == MouseButtons.Right && this.ContextMenuStripColumns != null)
					{
						contextMenu = this.ContextMenuStripColumns;
					}
					else if (this.BoundsContent.Contains(e.Location) && e.Button == MouseButtons.Right && this.ContextMenuStrip != null)
					{
						selection = new SelectionSnapshot(new BetterListViewGroup[0], new BetterListViewItem[0], selection.Anchor);

						contextMenu = this.ContextMenuStrip;
					}
				}
				#endregion
				#region ColumnBeforeClick
				if (state.State == BetterListViewState.ColumnBeforeClick)
				{
					// The column action runs only when the release lands on the same header as
					// state.ColumnReorder.ColumnHeader. Releasing elsewhere only redraws the header.
					if (ReferenceEquals(info.ColumnHeader, state.ColumnReorder.ColumnHeader))
					{
						BetterListViewColumnHeaderStyle style = info.ColumnHeader.GetEffectiveStyle(this);

						if (style == BetterListViewColumnHeaderStyle.Clickable || style == BetterListViewColumnHeaderStyle.Sortable || style == BetterListViewColumnHeaderStyle.Unsortable)
						{
							// A middle-button release passes true to DoDefaultAction, and left or
							// right passes false.
							this.DoDefaultAction(state.ColumnReorder.ColumnHeader, e.Button == MouseButtons.Middle);
						}
						else
						{
							// just redraw header to remove pushed appearance
							this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
						}
					}
					else
					{
						this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
					}
				}
				#endregion
				#region ColumnResize
				if (state.State == BetterListViewState.ColumnResize)
				{
					try
					{
						// BeginUpdate and EndUpdate are paired in try/finally so the update level
						// is restored even if SetWidth or an event handler throws.
						this.BeginUpdate();

						ColumnResizeState resizeState = state.ColumnResize;

						// When resizeState.Resized is set the width is not applied here, but
						// ColumnWidthChanged is still raised below.
						if (!resizeState.Resized)
						{
							resizeState.ColumnHeader.SetWidth(resizeState.Width, BetterListViewColumnWidthChangeSource.ResizeMouse, false);

							// Only the Details view clears item dirty state and re-measures after
							// a width change; other views just redraw.
							if (this.View == BetterListViewView.Details)
							{
								foreach (BetterListViewItem item in this)
								{
									((IBetterListViewStateElement)item).SetState(BetterListViewElementState.ClearDirty);
								}

								this.Invalidate(BetterListViewInvalidationLevel.MeasureElements, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
							}
							else
							{
								this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
							}
						}

						OnColumnWidthChanged(new BetterListViewColumnWidthChangedEventArgs(state.ColumnResize.ColumnHeader, BetterListViewColumnWidthChangeSource.ResizeMouse));
					}
					finally
                    {
                        this.EndUpdate(true);
                    }
				}
				#endregion
				#region ColumnReorder
				if (state.State == BetterListViewState.ColumnReorder)
				{
					ColumnReorderState reorderState = state.ColumnReorder;
					Rectangle boundsColumns = this.ColumnsArea;
					BetterListViewColumnHeader activeColumnHeader = reorderState.ColumnHeader;
					BetterListViewColumnHeaderBounds columnHeaderBounds = (BetterListViewColumnHeaderBounds)((IBetterListViewLayoutElementDisplayable)activeColumnHeader).LayoutBounds;
					Point origin = this.ItemsOrigin;
					BetterListViewColumnHeader hintColumnHeader;
					BetterListViewHitPart hintPart;

					// The X coordinate is clamped into [boundsColumns.Left, Left +
					// columnsExtent.Width - 1] and Y is pinned to the dragged header's row, so a
					// release outside the header strip still finds a header. For example, with
					// Left 0 and Width 300, X -20 becomes 0 and X 500 becomes 299.
					this.GetColumnHeaderAt(new Point(Math.Min(Math.Max(e.X, boundsColumns.Left), boundsColumns.Left + this.columnsExtent.Width - 1), columnHeaderBounds.BoundsOuter.Top + origin.Y), out hintColumnHeader, out hintPart);

					if (hintColumnHeader != null)
					{
						BetterListViewColumnReorderedEventArgs reorderedArgs = null;

						try
						{
							this.BeginUpdate();

							int indexOld = reorderState.ColumnHeader.Index;
							// Dropping on the right part of a header inserts after it. For
							// example, hint index 2 with HitPart.Right gives indexNew 3, and the
							// left part gives 2.
							int indexNew = (hintPart & BetterListViewHitPart.Right) == BetterListViewHitPart.Right ? hintColumnHeader.Index + 1 : hintColumnHeader.Index;
							BetterListViewColumnReorderEventArgs args = new BetterListViewColumnReorderEventArgs(activeColumnHeader, indexOld, indexNew);

							this.OnColumnReorder(args);

							// In Custom mode, or when a ColumnReorder handler cancels, the columns
							// stay as they are and ColumnReordered is not raised.
							if (this.ColumnReorderMode != BetterListViewColumnReorderMode.Custom && args.Cancel == false)
							{
								this.ReorderColumns(indexOld, indexNew, BetterListViewColumnReorderOptions.ReorderItems | (this.ColumnReorderMode == BetterListViewColumnReorderMode.Enabled ? BetterListViewColumnReorderOptions.Animate : BetterListViewColumnReorderOptions.Default));

								reorderedArgs = new BetterListViewColumnReorderedEventArgs(activeColumnHeader, indexOld, indexNew);
							}
						}
						finally
						{
							this.EndUpdate(true);
						}

						// ColumnReordered is raised only after EndUpdate, so handlers see the
						// finished column order.
						if (reorderedArgs != null)
						{
							this.OnColumnReordered(reorderedArgs);
						}
					}

					// The reorder state is disposed and reset even when no header was hit, so a
					// new reorder always starts from Empty.
					reorderState.Dispose();
					state.ColumnReorder = ColumnReorderState.Empty;

					this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
				}
				#endregion
				#region GroupBeforeExpand
				if (state.State == BetterListViewState.GroupBeforeExpand && (info.Locations & BetterListViewHitTestLocations.GroupExpandButton) == BetterListViewHitTestLocations.GroupExpandButton)
				{
					try
					{
						this.BeginUpdate();

						BetterListViewGroup group = info.Group;

						group.IsExpanded = !group.IsExpanded;
					}
					finally
					{
						this.EndUpdate(true);
					}
				}
				#endregion
				// Group selection requires the release on the same group as the stored
				// mouseDownHitTestInfo.
				if (state.State == BetterListViewState.GroupBeforeSelection && (info.Locations & BetterListViewHitTestLocations.Group) == BetterListViewHitTestLocations.Group && ReferenceEquals(info.Group, mouseDownHitTestInfo.Group))
				{
					selectMode = BetterListViewSelectionChangeMode.MouseButton;

					#region Group.SelectMouse
					// MouseSelect takes precedence, and MouseFocus then only adds focus to it.
					// With MouseFocus alone, the focus target moves and the selection stays.
					if ((this.GroupHeaderBehavior & BetterListViewGroupHeaderBehavior.MouseSelect) == BetterListViewGroupHeaderBehavior.MouseSelect)
					{
						SelectionFlags flags = SelectionFlags.ResetSearch;

						if ((this.GroupHeaderBehavior & BetterListViewGroupHeaderBehavior.MouseFocus) == BetterListViewGroupHeaderBehavior.MouseFocus)
						{
							flags |= SelectionFlags.UpdateFocus;
						}

						this.UpdateSelection(info.Group, (Control.ModifierKeys & Keys.Control) == Keys.Control, (Control.ModifierKeys & Keys.Shift) == Keys.Shift, flags, BetterListViewSelectionChangeMode.MouseButton, ref selection, ref focusTarget);
					}
					#endregion
					#region Group.MouseFocus
					else if ((this.GroupHeaderBehavior & BetterListViewGroupHeaderBehavior.MouseFocus) == BetterListViewGroupHeaderBehavior.MouseFocus)
					{
						focusTarget = new SelectionTarget(info.Group);
					}
					#endregion
				}
				#region ItemBeforeCheckBoxMouse
				// A check box toggles only when the release hits the same displayed item as the
				// stored mouseDownHitTestInfo, and only for the left button.
				if (state.State == BetterListViewState.ItemBeforeCheckMouse && ReferenceEquals(info.ItemDisplay, mouseDownHitTestInfo.ItemDisplay))
				{
					CheckBoxToggleState pendingCheck = state.CheckBox;

					if (e.Button == MouseButtons.Left)
					{
						if ((info.Locations & BetterListViewHitTestLocations.SubItemCheckBox) == BetterListViewHitTestLocations.SubItemCheckBox)
						{
							if (pendingCheck.Items.Contains(info.ItemDisplay))
							{
								BetterListViewSubItem subItem;

								subItem = pendingCheck.SubItem;

								try
								{
									this.BeginUpdate();

									// Clicking the check box of a selected item changes the check
									// state of all selected items. An unselected item changes
									// alone.
									if (subItem.Item.Selected)
									{
										this.ChangeCheckState(subItem, this.SelectedItems, BetterListViewCheckStateChangeMode.Mouse);
									}
									else
									{
										this.ChangeCheckState(subItem, new BetterListViewItemCollection(new BetterListViewItem[] { subItem.Item }), BetterListViewCheckStateChangeMode.Mouse);
									}
								}
								finally
								{
									this.EndUpdate(true);
								}

								this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
							}
						}
					}
				}
				#endregion
				if (state.State == BetterListViewState.GroupBeforeSelection || state.State == BetterListViewState.ItemBeforeSelection || state.State == BetterListViewState.ItemSelection || state.State == BetterListViewState.ItemBeforeDrag || state.State == BetterListViewState.ItemBeforeLabelEdit)
				{
					#region Activation.OneClick
					if (this.Activation == ItemActivation.OneClick)
					{
						if (e.Button == MouseButtons.Left)
						{
							if (e.Clicks == 1)
							{
								if (info.ItemSelection != null)
								{
									// One-click activation requires the release at exactly the
									// same point as SelectionState.DragSelection.StartLocation, with no double-click
									// tolerance.
									if (e.Location.X == state.DragSelection.StartLocation.X)
									{
										if (e.Location.Y == state.DragSelection.StartLocation.Y)
										{
											BetterListViewItemActivateEventArgs args = new BetterListViewItemActivateEventArgs(info.ItemSelection, BetterListViewItemActivationSource.Mouse);

											try
											{
												this.BeginUpdate();

												// The state is set to Normal before ItemActivate is
												// raised, so handlers run outside the pending click
												// or drag state.
												state.State = BetterListViewState.Normal;
												this.SetSelectionState(state);

												this.OnItemActivate(args);
											}
											finally
											{
												this.EndUpdate(true);
											}
										}
									}
								}
							}
						}
					}
					#endregion
					#region Button.Left or state==ItemSelection
					// This handles a left release of any pending item state except drag selection,
					// or a right release that ends a drag selection.
					if (e.Button == MouseButtons.Left && state.State != BetterListViewState.ItemSelection
						|| e.Button == MouseButtons.Right && state.State == BetterListViewState.ItemSelection)
					{
						if (info.Group == null && ReferenceEquals(info.ItemSelection, mouseDownHitTestInfo.ItemSelection))
						{
							Rectangle eligibleBounds = this.GetSelectionRectangle(e.Location);
							BetterListViewItem eligibleItem = null;
							int eligibleCount = 0;

							if (this.ShowSelectableItems)
							{
								Point offset = this.ContentOffset;

								// Only items from selectableItemRange.Start to selectableItemRange.End, both
								// inclusive, are tested against the selection rectangle.
								for (int index = selectableItemRange.Start; index <= selectableItemRange.End; index++)
								{
									BetterListViewItem item = selectableItems[index];
									Rectangle _itemBounds = ((IBetterListViewLayoutElementDisplayable)item).LayoutBounds.BoundsOuterExtended;

									_itemBounds.Offset(offset);

									if (eligibleBounds.IntersectsWith(_itemBounds))
									{
										eligibleItem = item;
										eligibleCount++;
									}
								}
							}

							// A release that hit nothing but the bare content area, with no item
							// under the selection rectangle, empties the selected items.
							if (eligibleCount == 0)
							{
								if (info.Locations == BetterListViewHitTestLocations.ContentArea)
								{
									SelectedItemKeys = new BetterListViewItem[0];
								}
							}
							// Exactly one candidate item is required, and releases over column
							// headers or subitem check boxes are skipped.
							if (eligibleCount == 1)
							{
								if ((info.Locations & BetterListViewHitTestLocations.ColumnHeader) != BetterListViewHitTestLocations.ColumnHeader)
								{
									if ((info.Locations & BetterListViewHitTestLocations.SubItemCheckBox) != BetterListViewHitTestLocations.SubItemCheckBox)
									{
										bool clickActivated = (this.LabelEditActivation & BetterListViewLabelEditActivation.SingleClick) == BetterListViewLabelEditActivation.SingleClick;
										bool clickThrough = (this.LabelEditActivation & BetterListViewLabelEditActivation.ClickThrough) == BetterListViewLabelEditActivation.ClickThrough;
										bool edited = false;
										bool editing = false;
										BetterListViewSubItem subItem = info.SubItem ?? (info.ItemSelection != null ? info.ItemSelection.SubItems[0] : null);

										#region LabelEdit.Start
										// A label edit needs LabelEdit on, a subitem, the left
										// button, no modifier keys and exactly one selected item.
										if (this.LabelEdit && subItem != null && e.Button == MouseButtons.Left && Control.ModifierKeys == Keys.None && selection.Items.Count == 1)
										{
											if (clickThrough || (!clickThrough && !SelectionState.GotFocusOnClick))
											{
												BetterListViewItemBounds editBounds;

												editBounds = (BetterListViewItemBounds)((IBetterListViewLayoutElementDisplayable)subItem.Item).LayoutBounds.Clone();
												editBounds.Offset(this.ContentOffset);

												if ((info.Locations & BetterListViewHitTestLocations.SubItem) == BetterListViewHitTestLocations.SubItem)
												{
													if ((info.SubItem.Index == 0 && this.LabelEditModeItems != BetterListViewLabelEditMode.None) || (info.SubItem.Index != 0 && this.LabelEditModeSubItems != BetterListViewLabelEditMode.None))
													{
														// The release must fall inside the subitem's cell
														// bounds, offset by ContentOffset into client
														// coordinates.
														editing = editBounds.SubItemBounds[subItem.Index].BoundsCell.Contains(e.Location);

														// The edit proceeds only if the clicked subitem
														// belongs to the single selected item.
														BetterListViewItem[] items = new BetterListViewItem[selection.Items.Count];
														selection.Items.Keys.CopyTo(items, 0);

														editing &= ReferenceEquals(subItem.Item, items[0]);
													}
													else
													{
														editing = false;
													}
												}
												else if ((info.Locations & BetterListViewHitTestLocations.Item) == BetterListViewHitTestLocations.Item)
												{
													if (this.LabelEditModeItems != BetterListViewLabelEditMode.None)
													{
														editing = editBounds.SubItemBounds[0].BoundsCell.Contains(e.Location);

														BetterListViewItem[] items = new BetterListViewItem[selection.Items.Count];
														selection.Items.Keys.CopyTo(items, 0);

														editing &= ReferenceEquals(info.ItemSelection, items[0]);
													}
													else
													{
														editing = false;
													}
												}
												else
												{
													editing = false;
												}
											}
											else
											{
												editing = false;
											}
										}
										else
										{
											editing = false;
										}

										if (editing)
										{
											// With SingleClick activation the edit starts at once.
											// Otherwise it starts only when SelectionState.DragSelection.InitialItems
											// holds the same items as the current selection.
											if (clickActivated || SelectionState.DragSelection.InitialItems.EqualsContent(new Set<BetterListViewItem>(selection.Items.Keys)))
											{
												this.BeginSubItemEdit(subItem, (this.LabelEditActivation & BetterListViewLabelEditActivation.Immediate) == BetterListViewLabelEditActivation.Immediate);
												// BeginSubItemEdit changes SelectionState, so it is
												// read again here. Otherwise the SetSelectionState
												// call below would overwrite the edit state with the
												// stale copy.
												state = SelectionState;
												edited = true;
											}
										}
										#endregion
										#region MultiSelect
										if (!edited && this.MultiSelect)
										{
											SelectionFlags flags = SelectionFlags.ResetSearch;

											// Focus moves with the selection only when ending a
											// click. Ending a drag selection changes the selection
											// without moving focus.
											if (state.State == BetterListViewState.ItemBeforeDrag || state.State == BetterListViewState.ItemBeforeSelection)
											{
												flags |= SelectionFlags.UpdateFocus;
											}

											if (state.State == BetterListViewState.ItemSelection)
											{
												selectMode = BetterListViewSelectionChangeMode.MouseDragSelection;
											}
											else
											{
												selectMode = BetterListViewSelectionChangeMode.MouseButton;
											}

											this.UpdateSelection(eligibleItem, (Control.ModifierKeys & Keys.Control) == Keys.Control, (Control.ModifierKeys & Keys.Shift) == Keys.Shift, flags, selectMode, ref selection, ref focusTarget);
										}
										#endregion
									}
								}
							}
						}
					}
					#endregion
					#region Button.Right
					if (e.Button == MouseButtons.Right)
					{
						if ((info.Locations & BetterListViewHitTestLocations.Item) == BetterListViewHitTestLocations.Item)
						{
							// Right-clicking a selected item keeps the selection and prefers
							// ContextMenuStripItems, falling back to ContextMenuStrip. An
							// unselected item gets ContextMenuStrip.
							if (info.ItemDisplay != null && info.ItemDisplay.Selected)
                            {
                            	if (this.ContextMenuStripItems != null)
                            		contextMenu = this.ContextMenuStripItems;
                            	else
                            		contextMenu = this.ContextMenuStrip;
                            }
							else
							{
								selection = new SelectionSnapshot(new BetterListViewGroup[0], new BetterListViewItem[0], selection.Anchor);

								contextMenu = this.ContextMenuStrip;
							}
						}
						else if ((info.Locations & BetterListViewHitTestLocations.Group) == BetterListViewHitTestLocations.Group && this.ContextMenuStripGroups != null)
						{
							contextMenu = this.ContextMenuStripGroups;
						}
						else if (this.BoundsContent.Contains(e.Location) && this.ContextMenuStrip != null)
						{
							selection = new SelectionSnapshot(new BetterListViewGroup[0], new BetterListViewItem[0], selection.Anchor);

							contextMenu = this.ContextMenuStrip;
						}
					}
					#endregion
					// Ending a drag selection reports the change with state.DragSelection.InitialItems before the state
					// is reset.
					if (state.State == BetterListViewState.ItemSelection)
					{
						this.RaiseSelectedItemsChanged(state.DragSelection.InitialItems);
					}
				}
				#region ItemBeforeExpand
				if (state.State == BetterListViewState.ItemBeforeExpand && (info.Locations & BetterListViewHitTestLocations.ItemExpandButton) == BetterListViewHitTestLocations.ItemExpandButton)
				{
					try
					{
						this.BeginUpdate();
						
						BetterListViewItem item = info.ItemDisplay;

						item.IsExpanded = !item.IsExpanded;
					}
					finally
					{
						this.EndUpdate(true);
					}
				}
				#endregion

				#region Reset selected state
				// The LabelEditInit and LabelEdit states are kept so an edit started during this
				// release is not cancelled by the reset to Normal.
				if (state.State != BetterListViewState.LabelEditInit && state.State != BetterListViewState.LabelEdit)
				{
					state.State = BetterListViewState.Normal;
				}
				#endregion

				this.SetSelectionState(state);

				#region itemUpdates
				// Focus is applied before the selection, and both are applied only when a branch
				// above chose a change mode.
				if (selectMode != BetterListViewSelectionChangeMode.Undefined)
				{
					this.SetFocusedElement(focusTarget, selectMode);
					this.SetSelection(selection, selectMode);
				}
				#endregion

				// The hit test is refreshed at the current cursor position because expand, reorder
				// or resize may have moved elements under it.
				this.UpdateHitTest(this.HitTest());
				this.RefreshView();
			}

			// The menu is handed over only after all state updates. While updating, contextMenu
			// stays null, so no menu is passed.
			if (contextMenu != null)
            {
            	this.ShowContextMenu(contextMenu, this.PointToScreen(e.Location), this.ContextMenuStripPlacement);
            }
			
			base.OnMouseUp(e);
		}

		#endregion

		#region OnMouseWheel

		/// <summary>
		/// Raises the <see cref="E:System.Windows.Forms.Control.MouseWheel"/> event.
		/// </summary>
		/// <param name="e">A <see cref="T:System.Windows.Forms.MouseEventArgs"/> that contains the event data.</param>
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			// The wheel is ignored while updating, when read-only, and whenever a modifier key
			// other than Shift is held. base.OnMouseWheel is still called below, so the MouseWheel
			// event is always raised.
			if (!base.IsUpdating && !this.ReadOnly && (Control.ModifierKeys == Keys.None || Control.ModifierKeys == Keys.Shift))
			{
				// A zero delta would produce no movement, so nothing is computed.
				if (e.Delta != 0)
				{
					if (this.HScrollBarVisible || this.VScrollBarVisible)
					{
						// Wheel deltas come in multiples of 120 per notch, so one notch forward
						// (Delta 120) with MouseWheelScrollExtent 3 gives extent -3. The sign is
						// flipped so that rolling forward moves toward the start.
						float extent = -e.Delta * this.MouseWheelScrollExtent / 120f;
						bool vertical = this.LayoutItemsCurrent.OrientationVertical;

						// When the scroll bar along the layout's orientation is hidden, the wheel
						// scrolls along the other axis, which is known to have a visible bar.
						if (Control.ModifierKeys == Keys.Shift || (vertical && !this.VScrollBarVisible) || (!vertical && !this.HScrollBarVisible))
						{
							vertical = !vertical;
						}

						if (vertical)
						{
							int oldPosition = this.ScrollPositionVertical;
							int delta = (int)Math.Round(this.VScrollBar.SmallChange * extent);
							// The position is clamped to [Minimum, Maximum - LargeChange + 1], the
							// highest value a Windows Forms scroll bar can reach. For example,
							// Maximum 1000 and LargeChange 200 give an upper limit of 801, and
							// with SmallChange 20 and extent -3 the delta is -60.
							int newPosition = Math.Min(Math.Max(this.ScrollPositionVertical + delta, this.VScrollBar.Minimum), this.VScrollBar.Maximum - this.VScrollBar.LargeChange + 1);

							// When clamping leaves the position where it was, such as at either
							// end of the range, no new position is assigned.
							if (!(newPosition == oldPosition))
							{
								this.ScrollPositionVertical = newPosition;
							}
						}
						else
						{
							int oldPosition = this.ScrollPositionHorizontal;
							int delta = (int)Math.Round(this.HScrollBar.SmallChange * extent);
							// This uses the same clamp as the vertical case, applied to the
							// horizontal scroll bar's range.
							int newPosition = Math.Min(Math.Max(this.ScrollPositionHorizontal + delta, this.HScrollBar.Minimum), this.HScrollBar.Maximum - this.HScrollBar.LargeChange + 1);

							if (newPosition != oldPosition)
							{
								this.ScrollPositionHorizontal = newPosition;
							}
						}
					}
				}
			}

			base.OnMouseWheel(e);
		}

		#endregion

		#endregion

		#region Cursor

		private void ApplyCursor(CursorKind cursorKind)
		{
			switch (cursorKind)
			{
				case CursorKind.Move:
					base.Cursor = Cursors.SizeAll;
					return;

				case CursorKind.ColumnResize:
					base.Cursor = Cursors.VSplit;
					return;

				case CursorKind.Default:
					// Default restores the cursor stored in the cursor field rather than a system
					// cursor.
					base.Cursor = cursor;
					return;

				case CursorKind.Hand:
					// Hand sets the native cursor directly and leaves base.Cursor as it is.
					BetterListView.NativeMethods.SetCursor(BetterListView.NativeMethods.LoadCursor(0, BetterListView.NativeMethods.IDC_HAND));
					return;

				default:
					return;
			}
		}

		#endregion
	}
}
