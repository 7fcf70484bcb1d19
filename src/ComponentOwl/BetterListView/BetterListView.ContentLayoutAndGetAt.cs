/*
 * Computes the content layout and the scroll bar visibility of the list view, and answers hit
 * tests against the bounds that layout stores. UpdateScrollBarVisibility measures the content area
 * and decides which bars are needed. It stores the result in layoutMetrics and, in details view
 * with auto-sized items and no columns, calls LayoutContent to measure the items again.
 * LayoutContent measures columns, then groups, then items, because the items are placed in the
 * area the group placement reports. The hit-test methods read the stored layout bounds, shift them
 * into client coordinates and classify where a point falls. The auto-resize methods run at once
 * inside their own update block, or queue a postponed call while an update is already running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
	public partial class BetterListView
	{
		/// <summary>
		/// Settles the scroll bars by repeating a measure: the content size depends on which bars
		/// take space, and which bars are needed depends on the content size. UpdateScrollOverflow
		/// fills the four flags by ref. When it returns true, the content bounds are recomputed
		/// with the flagged bars reserved and the flags are evaluated up to twice more before
		/// layoutMetrics is stored.
		/// </summary>
		private void UpdateScrollBarVisibility()
		{
			// Any label edit in progress is ended before the layout and scroll bars change.
			if (SelectionState.State == BetterListViewState.LabelEdit)
			{
				FinishLabelEdit(true);
			}

			// The needed flags come from content overflow and the forced flags are kept apart from
			// them; under ShowIfNeeded either one shows a bar.
			bool hScrollNeeded = false;
			bool vScrollNeeded = false;
			bool hScrollForced = false;
			bool vScrollForced = false;

			// The first measure reserves no scroll bar space, since both arguments are false.
			Size size = GetContentBounds(false, false).Size;

			// With no columns, visible items or groups, or with a content area that has no
			// positive width and height, layoutMetrics becomes LayoutMetrics.Empty instead.
			if ((columnHeaders.Count != 0 || visibleItems.Count != 0 || groups.Count != 0) && size.Width > 0 && size.Height > 0)
			{
				if (UpdateScrollOverflow(size, ref hScrollNeeded, ref vScrollNeeded, ref hScrollForced, ref vScrollForced))
				{
					size = GetContentBounds(hScrollNeeded | hScrollForced, vScrollNeeded | vScrollForced).Size;

					if (size.Width > 0 && size.Height > 0)
					{
						// Visible items are set to ClearDirty and laid out again with the vertical
						// bar flag, so their sizes follow the reduced area before overflow is
						// checked once more.
						if (columnHeaders.Count == 0 && visibleItems.Count != 0 && View == BetterListViewView.Details && AutoSizeItemsInDetailsView)
						{
							foreach (BetterListViewItem item in visibleItems)
							{
								((IBetterListViewStateElement)item).SetState(BetterListViewElementState.ClearDirty);
							}

							LayoutContent(false, vScrollNeeded | vScrollForced);
						}

						UpdateScrollOverflow(size, ref hScrollNeeded, ref vScrollNeeded, ref hScrollForced, ref vScrollForced);
					}

					// The bounds are taken again with the latest flags; a non-positive result
					// stores a content size of 0x0, which hides both bars below.
					size = GetContentBounds(hScrollNeeded | hScrollForced, vScrollNeeded | vScrollForced).Size;

					if (size.Width > 0 && size.Height > 0)
					{
						UpdateScrollOverflow(size, ref hScrollNeeded, ref vScrollNeeded, ref hScrollForced, ref vScrollForced);
						size = GetContentBounds(hScrollNeeded | hScrollForced, vScrollNeeded | vScrollForced).Size;
					}
					else
					{
						size = new Size(0, 0);
					}
				}
				else if (columnHeaders.Count == 0 && visibleItems.Count != 0 && View == BetterListViewView.Details && AutoSizeItemsInDetailsView)
				{
					foreach (BetterListViewItem item in visibleItems)
					{
						((IBetterListViewStateElement)item).SetState(BetterListViewElementState.ClearDirty);
					}

					LayoutContent(false, vScrollNeeded | vScrollForced);
				}

				layoutMetrics = new LayoutMetrics(hScrollNeeded, vScrollNeeded, hScrollForced, vScrollForced, size);
			}
			else
			{
				layoutMetrics = LayoutMetrics.Empty;
			}

			// Display modes apply only when the stored content width is positive; otherwise the
			// horizontal bar is hidden whatever the mode is.
			if (layoutMetrics.ContentSize.Width > 0)
			{
				switch (HScrollBarDisplayMode)
				{
				case BetterListViewScrollBarDisplayMode.Hide:
					HScrollBarVisible = false;
					break;
				case BetterListViewScrollBarDisplayMode.ShowIfNeeded:
					// Shown when overflow or the forced flag asks for it.
					HScrollBarVisible = layoutMetrics.HScrollNeeded | layoutMetrics.HScrollForced;
					break;
				case BetterListViewScrollBarDisplayMode.ShowAlways:
					HScrollBarVisible = true;
					break;
				}
			}
			else
			{
				HScrollBarVisible = false;
			}

			// Same rule as above for the vertical bar, keyed on the content height.
			if (layoutMetrics.ContentSize.Height > 0)
			{
				switch (VScrollBarDisplayMode)
				{
				case BetterListViewScrollBarDisplayMode.Hide:
					VScrollBarVisible = false;
					break;
				case BetterListViewScrollBarDisplayMode.ShowIfNeeded:
					VScrollBarVisible = layoutMetrics.VScrollNeeded | layoutMetrics.VScrollForced;
					break;
				case BetterListViewScrollBarDisplayMode.ShowAlways:
					VScrollBarVisible = true;
					break;
				}
			}
			else
			{
				VScrollBarVisible = false;
			}
		}

		/// <summary>
		/// Measures all element types inside a BeginUpdate/EndUpdate pair. The hScrollBar and
		/// vScrollBar flags reserve scroll bar space when the content bounds are taken for group
		/// placement. Only elements in the NeedsMeasure state are measured again; the others are
		/// only moved on to ClearDirty when a placement result is empty.
		/// </summary>
		private void LayoutContent(bool hScrollBar, bool vScrollBar)
		{
			// These values are read once, so every step of this pass uses the same graphics and
			// image lists.
			Graphics graphics = CachedGraphics;
			BetterListViewLayoutColumns layoutColumns = LayoutColumns;
			BetterListViewLayoutItems layoutItems = LayoutItemsCurrent;
			BetterListViewLayoutGroups layoutGroups = LayoutGroupsCurrent;
			ImageList imageListColumns = ImageListColumns;
			ImageList imageListItems = ImageListCurrent;
			ImageList imageListGroups = ImageListGroups;

			// Create a font height cache for this call
			Dictionary<int, int> fontHeightCache = new Dictionary<int, int>();

			try
			{
				BeginUpdate();

				// Column measuring is skipped entirely when there are no columns, which leaves
				// columnsExtent as it was.
				if (Columns.Count != 0)
				{
					// Handle column image sizes
					if (layoutColumns.AutoSizeImages)
					{
						// The image size is the per-axis maximum over all column images: images of
						// 16x24 and 32x16 give 32x24. With no images it stays 0x0.
						int maxWidth = 0;
						int maxHeight = 0;

						foreach (BetterListViewColumnHeader columnHeader in Columns)
						{
							Image columnImage = ImageHelper.GetElementImage(columnHeader, imageListColumns);

							if (columnImage != null)
							{
								maxWidth = Math.Max(maxWidth, columnImage.Width);
								maxHeight = Math.Max(maxHeight, columnImage.Height);
							}
						}

						layoutColumns.ImageSize = new BetterListViewImageSize(Size.Empty, new Size(maxWidth, maxHeight));
					}

					// Handle column text height
					if (layoutColumns.AutoSizeText)
					{
						int maxTextHeight = 0;

						foreach (BetterListViewColumnHeader columnHeader in Columns)
						{
							Font columnHeaderFont = columnHeader.Font;
							// Heights are cached by the font's hash code, so fonts with equal hash
							// codes share one measurement during this call. Each measurement is
							// for a single text line.
							int columnHeaderFontHashCode = columnHeaderFont.GetHashCode();
							int fontHeight;

							if (!fontHeightCache.TryGetValue(columnHeaderFontHashCode, out fontHeight))
							{
								fontHeight = TextMeasurer.GetTextHeight(graphics, columnHeaderFont, 1);
								fontHeightCache.Add(columnHeaderFontHashCode, fontHeight);
							}

							maxTextHeight = Math.Max(maxTextHeight, fontHeight);
						}

						layoutColumns.MinimumTextHeight = maxTextHeight;
					}

					// Recalculate all column sizes
					bool allSortkeysUndefined = true;

					// allSortkeysUndefined stays true only if no column has a sort key for this
					// list view; the scan stops at the first defined key.
					foreach (BetterListViewColumnHeader columnHeader in columnHeaders)
					{
						if (columnHeader.GetSortKey(this) != BetterListViewSortKey.Undefined)
						{
							allSortkeysUndefined = false;
							break;
						}
					}

					ColumnSizing columnsCalcResult = layoutColumns.Calculate(columnHeaders, graphics, sortList, columnImageList, allSortkeysUndefined);

					// An empty sizing result skips measuring: the columns are set to ClearDirty
					// and columnsExtent is cleared.
					if (!columnsCalcResult.IsEmpty)
					{
						foreach (BetterListViewColumnHeader columnHeader in columnHeaders)
						{
							layoutColumns.CalcColumnSize(columnHeader, graphics, imageListColumns, sortList, columnsCalcResult);
							((IBetterListViewStateElement)columnHeader).SetState(BetterListViewElementState.Measure);
						}

						// Heights and offsets cover the whole range 0 to Count-1 and use the
						// content size last stored in layoutMetrics.
						columnsExtent = LayoutColumns.CalcHeightsAndOffsets(columnHeaders, 0, columnHeaders.Count - 1, layoutMetrics.ContentSize);
					}
					else
					{
						foreach (BetterListViewColumnHeader columnHeader in columnHeaders)
						{
							((IBetterListViewStateElement)columnHeader).SetState(BetterListViewElementState.ClearDirty);
						}

						columnsExtent = LayoutExtent.Empty;
					}
				}

				// Group image and text sizes are derived the same way as for the columns above.
				if (Groups.Count != 0)
				{
					// Handle Group image sizes
					if (layoutGroups.AutoSizeImages)
					{
						int maxWidth = 0;
						int maxHeight = 0;

						foreach (BetterListViewGroup group in Groups)
						{
							Image groupImage = ImageHelper.GetElementImage(group, imageListGroups);

							if (groupImage != null)
							{
								maxWidth = Math.Max(maxWidth, groupImage.Width);
								maxHeight = Math.Max(maxHeight, groupImage.Height);
							}
						}

						layoutGroups.ImageSize = new BetterListViewImageSize(Size.Empty, new Size(maxWidth, maxHeight));
					}

					// Handle Group text height
					if (layoutGroups.AutoSizeText)
					{
						int maxTextHeight = 0;

						foreach (BetterListViewGroup group in Groups)
						{
							Font groupFont = group.Font;
							int groupFontHashCode = groupFont.GetHashCode();
							int fontHeight;

							if (!fontHeightCache.TryGetValue(groupFontHashCode, out fontHeight))
							{
								fontHeight = TextMeasurer.GetTextHeight(graphics, groupFont, 1);
								fontHeightCache.Add(groupFontHashCode, fontHeight);
							}

							maxTextHeight = Math.Max(maxTextHeight, fontHeight);
						}

						layoutGroups.MinimumTextHeight = maxTextHeight;
					}
				}

				// This is the area, with the requested bars reserved, in which the groups are
				// placed.
				Size preCalcGroupsContentSize = GetContentBounds(hScrollBar, vScrollBar).Size;

				// Recalculate all Group sizes
				Size postCalcGroupsContentSize;

				if (ShowGroups)
				{
					// Only groups still in NeedsMeasure get their header measured and then move to
					// Measure. The default group's header counts as shown only when
					// ShowDefaultGroupHeader is set; every other group passes true.
					LayoutMetrics groupPlacement = layoutGroups.PlaceGroups(groups, graphics, preCalcGroupsContentSize, ShowGroupExpandButtons);

					if (!groupPlacement.IsEmpty)
					{
						foreach (BetterListViewGroup group in groups)
						{
							if (((IBetterListViewStateElement)group).State == ElementState.NeedsMeasure)
							{
								layoutGroups.MeasureGroupHeader(group, graphics, groupPlacement, imageListGroups, !ReferenceEquals(group, defaultGroup) || ShowDefaultGroupHeader);
								((IBetterListViewStateElement)group).SetState(BetterListViewElementState.Measure);
							}
						}

						// The items are later placed in the content size the group placement
						// returns, not in the raw area.
						postCalcGroupsContentSize = groupPlacement.ContentSize;
					}
					else
					{
						foreach (BetterListViewGroup group in groups)
						{
							((IBetterListViewStateElement)group).SetState(BetterListViewElementState.ClearDirty);
						}

						postCalcGroupsContentSize = preCalcGroupsContentSize;
					}
				}
				else
				{
					// Without groups, or when the group placement is empty, the items use the
					// whole content area.
					postCalcGroupsContentSize = preCalcGroupsContentSize;
				}

				// Handle Item sizes (complete images and text)
				if (Items.Count != 0)
				{
					// With columns visible, each column binds one sub-item slot; otherwise only
					// the first sub-item counts. If ColumnsVisible is set while there are no
					// columns, this gives zero slots and empty arrays.
					int numberOfBoundSubItems = (ColumnsVisible ? Columns.Count : 1);

					if (layoutItems.AutoSizeImages)
					{
						Size[] sizes = new Size[numberOfBoundSubItems];

						for (int i = 0; i < sizes.Length; i++)
						{
							sizes[i] = Size.Empty;
						}

						foreach (BetterListViewItem item in this)
						{
							// An item with fewer sub-items than slots only adds to the slots it
							// has.
							for (int j = 0; j < Math.Min(item.SubItems.Count, numberOfBoundSubItems); j++)
							{
								Image subItemImage = ImageHelper.GetElementImage(item.SubItems[j], imageListItems);

								if (subItemImage != null)
								{
									Size size = sizes[j];
									// Each slot keeps its largest width and largest height
									// separately, so a slot may end up wider and taller than any
									// single image in it.
									sizes[j] = new Size(Math.Max(size.Width, subItemImage.Width), Math.Max(size.Height, subItemImage.Height));
								}
							}
						}

						BetterListViewImageSize[] imageSizes = new BetterListViewImageSize[numberOfBoundSubItems];

						for (int i = 0; i < numberOfBoundSubItems; i++)
						{
							imageSizes[i] = new BetterListViewImageSize(Size.Empty, sizes[i]);
						}

						layoutItems.SubItemImageSizes = imageSizes;
					}

					if (layoutItems.AutoSizeText)
					{
						int maxTextHeight = 0;

						foreach (BetterListViewItem item in this)
						{
							for (int n = Math.Min(item.SubItems.Count, numberOfBoundSubItems), j = 0; j < n; j++)
							{
								Font subitemfont = item.SubItems[j].Font;
								int subItemFontHashCode = subitemfont.GetHashCode();
								int fontHeight;

								if (!fontHeightCache.TryGetValue(subItemFontHashCode, out fontHeight))
								{
									fontHeight = TextMeasurer.GetTextHeight(graphics, subitemfont, 1);
									fontHeightCache.Add(subItemFontHashCode, fontHeight);
								}

								maxTextHeight = Math.Max(maxTextHeight, fontHeight);
							}
						}

						// In vertical orientation the empty-text height is one line. Otherwise it
						// is the tallest line times MaximumTextLines, for example 15 x 2 = 30. The
						// width is kept unchanged in both cases.
						if (layoutItems.OrientationVertical)
						{
							layoutItems.EmptyTextSize = new Size(layoutItems.EmptyTextSize.Width, maxTextHeight);
						}
						else
						{
							layoutItems.EmptyTextSize = new Size(layoutItems.EmptyTextSize.Width, maxTextHeight * layoutItems.MaximumTextLines);
						}
					}

					// Recalculate all item sizes and locations
					ImageList currentImageList = ImageListCurrent;
					// Only visible items still in NeedsMeasure are passed to PlaceItems and
					// CalcItemSize.
					List<BetterListViewItem> itemsToMeasure = new List<BetterListViewItem>();

					foreach (BetterListViewItem item in visibleItems)
					{
						if (((IBetterListViewStateElement)item).State == ElementState.NeedsMeasure)
						{
							itemsToMeasure.Add(item);
						}
					}

					LayoutMetrics itemsPlacement = layoutItems.PlaceItems(itemsToMeasure, graphics, postCalcGroupsContentSize, columnHeaders, expandButtonsEnabled, CheckBoxesVisible, Indent);

					// levelCount is the deepest Level plus one, and at least 1. Levels 0, 2 and 1
					// give three indents, each computed from the level index and the collapse
					// button size.
					if (View == BetterListViewView.Details && visibleItems.Count != 0)
					{
						// Recalculate Level Indents
						int levelCount = 1;

						foreach (BetterListViewItem item in visibleItems)
						{
							levelCount = Math.Max(levelCount, item.Level + 1);
						}

						int[] levelIndents = new int[levelCount];
						int collapseButtonDimension = layoutItems.CalcCollapseButtonDimension(graphics, Indent);

						for (int i = 0; i < levelIndents.Length; i++)
						{
							levelIndents[i] = layoutItems.CalcLevelIndent(i, collapseButtonDimension);
						}

						levelOffsets = new ReadOnlyCollection<int>(levelIndents);
					}
					else
					{
						// Outside details view, or with no visible items, a single offset of zero
						// is stored.
						levelOffsets = new ReadOnlyCollection<int>(new int[1]);
					}

					// Measured results are applied only for a non-empty placement. itemLayout is
					// then replaced before CalcItemSize reads it.
					if (!itemsPlacement.IsEmpty)
					{
						itemLayout = itemsPlacement;
						// While a column is being resized by dragging, that column's index is
						// passed on; otherwise the value is -1.
						int draggedColumn = (SelectionState.State == BetterListViewState.ColumnResize ? SelectionState.ColumnResize.ColumnHeader.Index : -1);

						foreach (BetterListViewItem item in itemsToMeasure)
						{
							bool showCheckBox = item.CheckBoxAppearance != BetterListViewCheckBoxAppearance.Hide;

							// The expand button needs the feature enabled, the item allowing it,
							// and at least one child item. With CheckBoxesAlign set, checkbox
							// space is reserved even for an item whose box is hidden, but the box
							// is drawn only when it is not hidden.
							layoutItems.CalcItemSize(item, graphics, currentImageList, columnHeaders, FullRowSelect, expandButtonsEnabled && ShowItemExpandButtons, ShowItemExpandButtons && item.AllowShowExpandButton && item.ChildItems.Count != 0, CheckBoxesVisible && (CheckBoxesAlign || showCheckBox), CheckBoxesVisible && showCheckBox, GroupLayoutPadding, itemLayout, levelOffsets, fontHeightCache, draggedColumn);
							((IBetterListViewStateElement)item).SetState(BetterListViewElementState.Arrange);
						}

						// The minimum item size is recomputed only after a non-empty item
						// placement.
						ComputeMinimumItemSize();
					}
				}
			}
			finally
			{
				// EndUpdate(true) also runs when measuring throws.
				EndUpdate(true);
			}
		}

		/// <summary>
		/// Takes the smallest width and smallest height, each on its own, over visible items that
		/// are measured, awaiting layout or displayed. The result is never below EmptyTextSize.
		/// With no such item both stay int.MaxValue, and so does minimumItemSize.
		/// </summary>
		private void ComputeMinimumItemSize()
		{
			int minItemWidth = int.MaxValue;
			int minItemHeight = int.MaxValue;

			foreach (BetterListViewItem item in visibleItems)
			{
				ElementState state = ((IBetterListViewStateElement)item).State;

				// Only items in the Measured, NeedsLayout or Displayed states count toward the
				// minimum.
				if (state != ElementState.Measured && state != ElementState.NeedsLayout && state != ElementState.Displayed)
				{
					continue;
				}

				Rectangle bounds = ((IBetterListViewLayoutElementDisplayable)item).LayoutBounds.BoundsOuter;
				minItemWidth = Math.Min(minItemWidth, bounds.Width);
				minItemHeight = Math.Min(minItemHeight, bounds.Height);
			}

			// Example: item widths of 80 and 120 with an EmptyTextSize width of 100 give a width
			// of 100.
			minimumItemSize = new Size(Math.Max(minItemWidth, LayoutItemsCurrent.EmptyTextSize.Width), Math.Max(minItemHeight, LayoutItemsCurrent.EmptyTextSize.Height));
		}

		public void AutoResizeColumn(int columnIndex, BetterListViewColumnHeaderAutoResizeStyle columnHeaderAutoResizeStyle)
		{
			AutoResizeColumn(columnIndex, columnHeaderAutoResizeStyle, 0);
		}

		/// <summary>
		/// Checks that columns exist, that the index is in range and that the padding is not
		/// negative before doing anything; the style None then returns without work. While an
		/// update is running, the resize is queued; otherwise it runs at once between BeginUpdate
		/// and EndUpdate.
		/// </summary>
		public void AutoResizeColumn(int columnIndex, BetterListViewColumnHeaderAutoResizeStyle columnHeaderAutoResizeStyle, int extraPadding)
		{
			ArgumentGuard.Assert(Columns.Count != 0, "There are no columns.");
			ArgumentGuard.Range(columnIndex, 0, Columns.Count - 1, "columnIndex");
			ArgumentGuard.IsTrue(extraPadding >= 0, "The value of parameter \"extraPadding\" is not allowed to be negative.");

			if (columnHeaderAutoResizeStyle == BetterListViewColumnHeaderAutoResizeStyle.None)
				return;

			Dictionary<BetterListViewColumnHeader, BetterListViewColumnHeaderAutoResizeStyle> resizeDictionary = new Dictionary<BetterListViewColumnHeader, BetterListViewColumnHeaderAutoResizeStyle>();
			resizeDictionary.Add(Columns[columnIndex], columnHeaderAutoResizeStyle);

			if (IsUpdating)
			{
				// The argument array holds the same values, in the same order, as the direct call
				// to AutoResizeColumnsCore below.
				QueuePostponedCall(BetterListViewPostponedCallType.AutoResizeColumns, new ColumnAutoResizeHandler(AutoResizeColumnsCore), new object[] { resizeDictionary, extraPadding, true }, PostponedCallKind.Default);
			}
			else
			{
				try
				{
					BeginUpdate();
					AutoResizeColumnsCore(resizeDictionary, extraPadding, true);
				}
				finally
				{
					EndUpdate();
				}
			}
		}

		public void AutoResizeColumns(BetterListViewColumnHeaderAutoResizeStyle columnHeaderAutoResizeStyle)
		{
			AutoResizeColumns(columnHeaderAutoResizeStyle, 0);
		}

		/// <summary>
		/// Unlike the single-column overload, this one does not check the column count; with no
		/// columns the dictionary is simply empty.
		/// </summary>
		public void AutoResizeColumns(BetterListViewColumnHeaderAutoResizeStyle columnHeaderAutoResizeStyle, int extraPadding)
		{
			ArgumentGuard.IsTrue(extraPadding >= 0, "The value of parameter \"extraPadding\" is not allowed to be negative.");

			if (columnHeaderAutoResizeStyle == BetterListViewColumnHeaderAutoResizeStyle.None)
				return;

			Dictionary<BetterListViewColumnHeader, BetterListViewColumnHeaderAutoResizeStyle> resizeDictionary = new Dictionary<BetterListViewColumnHeader, BetterListViewColumnHeaderAutoResizeStyle>();

			// Every column gets the same style.
			foreach (BetterListViewColumnHeader columnHeader in Columns)
			{
				resizeDictionary.Add(columnHeader, columnHeaderAutoResizeStyle);
			}

			if (IsUpdating)
			{
				QueuePostponedCall(BetterListViewPostponedCallType.AutoResizeColumns, new ColumnAutoResizeHandler(AutoResizeColumnsCore), new object[] { resizeDictionary, extraPadding, true }, PostponedCallKind.Default);
			}
			else
			{
				try
				{
					BeginUpdate();
					AutoResizeColumnsCore(resizeDictionary, extraPadding, true);
				}
				finally
				{
					EndUpdate();
				}
			}
		}

		public BetterListViewColumnHeader GetColumnHeaderAt(int x, int y)
		{
			return GetColumnHeaderAt(new Point(x, y));
		}

		public BetterListViewColumnHeader GetColumnHeaderAt(Point location)
		{
			BetterListViewColumnHeader columnHeader;
			BetterListViewHitPart columnHeaderPart;

			GetColumnHeaderAt(location, out columnHeader, out columnHeaderPart);

			return columnHeader;
		}

		public void GetColumnHeaderAt(Point location, out BetterListViewColumnHeader columnHeader, out BetterListViewHitPart columnHeaderPart)
		{
			GetColumnHeaderAt(location, false, out columnHeader, out columnHeaderPart);
		}

		/// <summary>
		/// Only points inside the vertical range of the header band are tested. On any miss, the
		/// out values stay null and Undefined.
		/// </summary>
		public void GetColumnHeaderAt(Point location, bool includeBorders, out BetterListViewColumnHeader columnHeader, out BetterListViewHitPart columnHeaderPart)
		{
			columnHeader = null;
			columnHeaderPart = BetterListViewHitPart.Undefined;

			Rectangle columnHeaderBounds = ColumnsArea;

			if (!ShowColumnHeaders || columnHeaderBounds.Height == 0 || location.Y < columnHeaderBounds.Top || location.Y >= columnHeaderBounds.Bottom)
				return;

			bool isInBounds = false;
			int i = columnRange.End;

			// Scans from the last column in columnRange back to index 0. After a hit, the scan goes
			// on: the next visible column that misses ends it, while one that also contains the
			// point replaces the hit. With borders included, the left column of two overlapping at
			// a border therefore wins.
			for (; i >= 0; --i)
			{
				BetterListViewColumnHeader currentHeader = columnHeaders[i];
				BetterListViewColumnHeaderBounds bounds = (BetterListViewColumnHeaderBounds)((IBetterListViewLayoutElementDisplayable)currentHeader).LayoutBounds;

				if (!currentHeader.Visible)
					continue;

				Rectangle hitBounds = bounds.BoundsOuter;
				Rectangle boundsBorder = bounds.BoundsBorder;

				// For a resizable column with borders included, the hit rectangle reaches out to
				// the right edge of the border bounds.
				if (includeBorders && currentHeader.AllowResize)
				{
					hitBounds = new Rectangle(hitBounds.Left, hitBounds.Top, boundsBorder.Right - hitBounds.Left, hitBounds.Height);
				}

				// Layout bounds are shifted by ItemsOrigin so that they can be compared with the
				// client-space point.
				Point itemsOrigin = ItemsOrigin;
				hitBounds.Offset(itemsOrigin);
				boundsBorder.Offset(itemsOrigin);

				if (!hitBounds.Contains(location))
				{
					if (isInBounds)
						return;

					continue;
				}

				columnHeader = currentHeader;
				columnHeaderPart = BetterListViewHitPart.Other;

				// Check for vertical positioning
				if (location.Y >= (hitBounds.Top + hitBounds.Bottom) >> 1)
				{
					columnHeaderPart |= BetterListViewHitPart.Bottom;
				}

				// Check for horizontal positioning
				if (location.X >= (hitBounds.Left + hitBounds.Right) >> 1)
				{
					columnHeaderPart |= BetterListViewHitPart.Right;
				}

				// Check if the header is hit in the middle third
				if (location.Y >= hitBounds.Top + (hitBounds.Height / 3) && location.Y < hitBounds.Top + (2 * hitBounds.Height / 3))
				{
					columnHeaderPart |= BetterListViewHitPart.VCenter;
				}

				if (location.X >= hitBounds.Left + (hitBounds.Width / 3) && location.X < hitBounds.Left + (2 * hitBounds.Width / 3))
				{
					columnHeaderPart |= BetterListViewHitPart.HCenter;
				}

				Rectangle boundsOuter = bounds.BoundsOuter;

				// A header of zero width ends the scan at once, after it has been recorded as the
				// hit.
				if (boundsOuter.Width == 0)
					return;

				isInBounds = true;
			}
		}

		public BetterListViewItem GetItemAt(int x, int y)
		{
			return GetItemAt(new Point(x, y));
		}

		public BetterListViewItem GetItemAt(Point location)
		{
			BetterListViewItem item;
			BetterListViewHitPart itemPart;

			GetItemAt(location, out item, out itemPart);

			return item;
		}

		public void GetItemAt(Point location, out BetterListViewItem item, out BetterListViewHitPart itemPart)
		{
			// Exact hit test; GetItemAtNearest differs only in passing true as the third argument.
			HitTestItem(location, false, false, out item, out itemPart);
		}

		public BetterListViewItem GetItemAtNearest(int x, int y)
		{
			return GetItemAtNearest(new Point(x, y));
		}

		public BetterListViewItem GetItemAtNearest(Point location)
		{
			BetterListViewItem item;
			BetterListViewHitPart itemPart;

			GetItemAtNearest(location, out item, out itemPart);

			return item;
		}

		public void GetItemAtNearest(Point location, out BetterListViewItem item, out BetterListViewHitPart itemPart)
		{
			HitTestItem(location, false, true, out item, out itemPart);
		}

		public BetterListViewSubItem GetSubItemAt(int x, int y)
		{
			return GetSubItemAt(new Point(x, y));
		}

		public BetterListViewSubItem GetSubItemAt(Point location)
		{
			BetterListViewSubItem subItem;
			BetterListViewHitPart subItemPart;

			GetSubItemAt(location, out subItem, out subItemPart);

			return subItem;
		}

		/// <summary>
		/// Returns null and Undefined when items are hidden, the point is outside BoundsContent, no
		/// item is at the point, or no sub-item bounds contain it.
		/// </summary>
		public void GetSubItemAt(Point location, out BetterListViewSubItem subItem, out BetterListViewHitPart subItemPart)
		{
			if (!ShowItems)
			{
				subItem = null;
				subItemPart = BetterListViewHitPart.Undefined;
				return;
			}

			Rectangle boundsContent = BoundsContent;

			if (!boundsContent.Contains(location))
			{
				subItem = null;
				subItemPart = BetterListViewHitPart.Undefined;
				return;
			}

			BetterListViewItem item;
			BetterListViewHitPart itemPart;

			GetItemAt(location, out item, out itemPart);

			if (item == null)
			{
				subItem = null;
				subItemPart = BetterListViewHitPart.Undefined;
				return;
			}

			// Sub-item bounds are read by index j and paired with item.SubItems[j], then shifted
			// by ContentOffset into client coordinates.
			ReadOnlyCollection<BetterListViewSubItemBounds> subItemsBounds = ((BetterListViewItemBounds)((IBetterListViewLayoutElementDisplayable)item).LayoutBounds).SubItemBounds;
			Point contentOffset = ContentOffset;

			for (int j = 0; j < subItemsBounds.Count; j++)
			{
				BetterListViewSubItemBounds bounds = subItemsBounds[j];

				Rectangle boundsOuter = bounds.BoundsOuter;
				Rectangle subItemBounds = new Rectangle(boundsOuter.Left + contentOffset.X, boundsOuter.Top + contentOffset.Y, bounds.BoundsOuter.Width, bounds.BoundsOuter.Height);

				// The part flags follow the same midpoint and middle-third rules as for column
				// headers.
				if (subItemBounds.Contains(location))
				{
					subItem = item.SubItems[j];
					subItemPart = BetterListViewHitPart.Other;

					// Check for vertical positioning
					if (location.Y >= (subItemBounds.Top + subItemBounds.Bottom) >> 1)
					{
						subItemPart |= BetterListViewHitPart.Bottom;
					}

					// Check for horizontal positioning
					if (location.X >= (subItemBounds.Left + subItemBounds.Right) >> 1)
					{
						subItemPart |= BetterListViewHitPart.Right;
					}

					// Check if the sub item is hit in the middle third
					if (location.Y >= subItemBounds.Top + (subItemBounds.Height / 3) && location.Y < subItemBounds.Top + (2 * subItemBounds.Height / 3))
					{
						subItemPart |= BetterListViewHitPart.VCenter;
					}

					if (location.X >= subItemBounds.Left + (subItemBounds.Width / 3) && location.X < subItemBounds.Left + (2 * subItemBounds.Width / 3))
					{
						subItemPart |= BetterListViewHitPart.HCenter;
					}

					return;
				}
			}

			subItem = null;
			subItemPart = BetterListViewHitPart.Undefined;
		}

		public BetterListViewGroup GetGroupAt(Point location)
		{
			BetterListViewGroup group;
			BetterListViewHitPart groupPart;

			GetGroupAt(location, out group, out groupPart);

			return group;
		}

		public void GetGroupAt(Point location, out BetterListViewGroup group, out BetterListViewHitPart groupPart)
		{
			// Group hits are reported only while group headers are shown.
			if (!ShowGroupHeaders)
			{
				group = null;
				groupPart = BetterListViewHitPart.Undefined;
				return;
			}

			Rectangle boundsContent = BoundsContent;

			if (!boundsContent.Contains(location))
			{
				group = null;
				groupPart = BetterListViewHitPart.Undefined;
				return;
			}

			BetterListViewLayoutGroups layoutGroups = LayoutGroupsCurrent;
			// Adding ContentToClientOffset turns the client point into content coordinates for
			// HitTest. The selection bounds of a hit group are then shifted by ContentOffset so
			// they can be compared in client space.
			Point contentToClientOffset = ContentToClientOffset;
			BetterListViewGroup hitGroup;

			if (groupRange.IsEmpty)
			{
				hitGroup = null;
			}
			else
			{
				// The hit test runs in content coordinates and only over the groups in groupRange.
				// An empty range means no group is hit.
				hitGroup = layoutGroups.HitTest(groups, new Point(location.X + contentToClientOffset.X, location.Y + contentToClientOffset.Y), groupRange.Start, groupRange.End);
			}

			if (hitGroup != null)
			{
				group = hitGroup;

				BetterListViewGroupBounds bounds = (BetterListViewGroupBounds)((IBetterListViewLayoutElementDisplayable)hitGroup).LayoutBounds;
				Point contentOffset = ContentOffset;
				Rectangle boundsSelection = new Rectangle(bounds.BoundsSelection.Left + contentOffset.X, bounds.BoundsSelection.Top + contentOffset.Y, bounds.BoundsSelection.Width, bounds.BoundsSelection.Height);

				// A hit counts only inside the group's selection bounds, and the upper half gives
				// Top. Example: Top 100 and Bottom 121 split at 110, so a Y of 110 is Bottom.
				if (boundsSelection.Contains(location))
				{
					groupPart = location.Y < (boundsSelection.Top + boundsSelection.Bottom) >> 1 ? BetterListViewHitPart.Top : BetterListViewHitPart.Bottom;
					return;
				}
			}

			group = null;
			groupPart = BetterListViewHitPart.Undefined;
		}

		/// <summary>
		/// Returns null while updating, while column headers are hidden, for a header with no list
		/// view, or for a header whose state is not NeedsLayout. A header owned by another list
		/// view is forwarded to that view. The stored bounds are cloned before being shifted by
		/// ItemsOrigin.
		/// </summary>
		public BetterListViewColumnHeaderBounds GetColumnHeaderBounds(BetterListViewColumnHeader columnHeader)
		{
			ArgumentGuard.NotNull(columnHeader, "columnHeader");

			if (IsUpdating || !ShowColumnHeaders)
			{
				return null;
			}

			BetterListView listView = columnHeader.ListView;
			if (listView == null)
				return null;

			if (!ReferenceEquals(listView, this))
			{
				return listView.GetColumnHeaderBounds(columnHeader);
			}

			if (((IBetterListViewStateElement)columnHeader).State != ElementState.NeedsLayout)
			{
				return null;
			}

			BetterListViewColumnHeaderBounds bounds = (BetterListViewColumnHeaderBounds)((IBetterListViewLayoutElementDisplayable)columnHeader).LayoutBounds.Clone();

			bounds.Offset(ItemsOrigin);

			return bounds;
		}
	}
}
