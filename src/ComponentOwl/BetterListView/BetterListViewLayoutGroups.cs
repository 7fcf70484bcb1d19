using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Layout of groups: measures group headers (expand button, image, text) and places each header with the items of
	/// its group, using the current item layout for the items.
	/// </summary>
	public abstract class BetterListViewLayoutGroups : BetterListViewLayoutBase
	{
		protected const int ContentGap = 4;

		private Padding headerPadding = new Padding(4, 3, 4, 3);
		private TextAlignmentHorizontal defaultImageAlignmentHorizontal = TextAlignmentHorizontal.Left;
		private Size lastPageSize;
		private BetterListViewGroup hiddenGroup;

		protected BetterListViewLayoutGroups(BetterListView listView)
			: base(listView)
		{
			InitializeDefaults(new Padding(8, 2, 0, 6), 4, 1, TextAlignmentHorizontal.Left);
		}

		/// <summary>Whether groups can be collapsed and expanded in this layout.</summary>
		public abstract bool AllowsExpandableGroups { get; }

		/// <summary>Space around the content of a group header.</summary>
		public Padding HeaderPadding
		{
			get { return headerPadding; }
			set { SetProperty(ref headerPadding, value, LayoutPropertyKind.Bounds); }
		}

		/// <summary>Alignment of header images whose own alignment is Default.</summary>
		public TextAlignmentHorizontal DefaultImageAlignmentHorizontal
		{
			get { return defaultImageAlignmentHorizontal; }
			set { SetProperty(ref defaultImageAlignmentHorizontal, value, LayoutPropertyKind.Refresh); }
		}

		/// <summary>What a resize of the control requires, given what the item layout requires.</summary>
		internal BetterListViewInvalidationInfo InvalidationInfoRedirect(BetterListViewInvalidationInfo info)
		{
			// Headers span the content width, so their bounds and the positions of everything after them change.
			BetterListViewInvalidationLevel level = (BetterListViewInvalidationLevel)Math.Max((int)info.Level, (int)BetterListViewInvalidationLevel.ElementBounds);
			return new BetterListViewInvalidationInfo(level, info.Flags | BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw, info.Region);
		}

		#region Measuring

		/// <summary>Prepares measuring of group headers in the given content size; Empty when there are no groups.</summary>
		internal LayoutMetrics PlaceGroups(IList<BetterListViewGroup> groups, Graphics graphics, Size contentSize, bool showExpandButtons)
		{
			if (groups.Count == 0 || graphics == null)
			{
				return LayoutMetrics.Empty;
			}

			// Items of a group are measured in the same content size; group padding is passed to them apart.
			return new LayoutMetrics(contentSize, 0);
		}

		/// <summary>Measures the header of a group: the height it needs and the sizes of its parts.</summary>
		internal void MeasureGroupHeader(BetterListViewGroup group, Graphics graphics, LayoutMetrics groupLayout, ImageList imageList, bool showHeader)
		{
			BetterListViewGroupBounds bounds = (BetterListViewGroupBounds)((IBetterListViewLayoutElementDisplayable)group).LayoutBounds;
			bool showExpandButton = ListView != null && ListView.ShowGroupExpandButtons && AllowsExpandableGroups && group.AllowShowExpandButton;

			bounds.HeaderVisible = showHeader;
			bounds.ExpandButtonVisible = showExpandButton;
			bounds.TextSize = TextMeasurer.MeasureText(graphics, group.Header, group.Font);
			bounds.ImageSize = GetImageFrame(ImageSize, ImageHelper.GetElementImage(group, imageList));

			int textHeight = Math.Max(TextMeasurer.GetTextHeight(graphics, group.Font, 1), MinimumTextHeight);
			int height = Math.Max(textHeight, bounds.ImageSize.Height);

			if (showExpandButton)
			{
				height = Math.Max(height, GetExpandButtonDimension(graphics, group.Font));
			}

			bounds.HeaderHeight = showHeader ? height + headerPadding.Vertical : 0;
		}

		private static int GetExpandButtonDimension(Graphics graphics, Font font)
		{
			return Math.Max(BetterListViewLayoutItems.DefaultCollapseButtonDimension, TextMeasurer.GetTextHeight(graphics, font, 1));
		}

		/// <summary>Sets which group shows no header and measures headers whose visibility changed.</summary>
		internal void UpdateHeaderVisibility(IList<BetterListViewGroup> groups, Size layoutSize, Graphics graphics, ImageList imageList, bool showExpandButtons, BetterListViewGroup groupHidden)
		{
			hiddenGroup = groupHidden;

			foreach (BetterListViewGroup group in groups)
			{
				BetterListViewGroupBounds bounds = (BetterListViewGroupBounds)((IBetterListViewLayoutElementDisplayable)group).LayoutBounds;
				bool visible = !ReferenceEquals(group, groupHidden);

				if (visible != bounds.HeaderVisible)
				{
					MeasureGroupHeader(group, graphics, LayoutMetrics.Empty, imageList, visible);
				}

				bounds.ExpandButtonVisible = showExpandButtons && AllowsExpandableGroups && group.AllowShowExpandButton;
			}
		}

		#endregion

		#region Placement

		/// <summary>Places groups from first to last with their items in pages of the given size; returns the content extent.</summary>
		internal LayoutExtent LayoutGroups(IList<BetterListViewGroup> groups, int first, int last, Size pageSize)
		{
			lastPageSize = pageSize;

			if (ListView == null)
			{
				return LayoutExtent.Empty;
			}

			return LayoutGroupsCore(groups, Math.Max(first, 0), Math.Min(last, groups.Count - 1), pageSize, ListView.ItemList, ListView.LayoutItemsCurrent);
		}

		/// <summary>Places all groups and their items again with the last page size.</summary>
		internal void Update(IList<BetterListViewGroup> groups, IList<BetterListViewItem> items, BetterListViewColumnHeaderBounds columnBounds, int itemHeight, BetterListViewLayoutItems layoutItems)
		{
			Size pageSize = lastPageSize;

			if ((pageSize.Width <= 0 || pageSize.Height <= 0) && ListView != null)
			{
				pageSize = ListView.BoundsContent.Size;
			}

			LayoutGroupsCore(groups, 0, groups.Count - 1, pageSize, items, layoutItems);
		}

		/// <summary>Whether groups with their items, placed in the given size, overflow it.</summary>
		internal void CheckOverflows(IList<BetterListViewGroup> groups, IList<BetterListViewItem> items, BetterListViewLayoutItems layoutItems, Size size, ref bool widthExceeded, ref bool heightExceeded)
		{
			LayoutExtent extent = LayoutGroupsCore(groups, 0, groups.Count - 1, size, items, layoutItems);
			widthExceeded = extent.Width > size.Width;
			heightExceeded = extent.Height > size.Height;
		}

		/// <summary>Places the groups from first to last (within the list) and their items; returns groups per line and the size of the content.</summary>
		protected abstract LayoutExtent LayoutGroupsCore(IList<BetterListViewGroup> groups, int first, int last, Size pageSize, IList<BetterListViewItem> items, BetterListViewLayoutItems layoutItems);

		/// <summary>Width of the headers in a page of the given width: at least the width of the column headers.</summary>
		protected int GetHeaderWidth(int pageWidth)
		{
			int columnsWidth = 0;

			if (ListView != null && ListView.ColumnHeaderList.Count != 0)
			{
				IList<BetterListViewColumnHeader> columns = ListView.ColumnHeaderList;
				columnsWidth = ((IBetterListViewLayoutElementDisplayable)columns[columns.Count - 1]).LayoutBounds.BoundsOuter.Right;
			}

			return Math.Max(pageWidth, columnsWidth);
		}

		/// <summary>Places the items of a group at the origin; returns their extent (Empty for a group without shown items).</summary>
		protected LayoutExtent LayoutGroupItems(BetterListViewGroup group, IList<BetterListViewItem> items, BetterListViewLayoutItems layoutItems, Point origin, Size area)
		{
			bool expanded = !AllowsExpandableGroups || group.IsExpanded;
			int first = group.DisplayIndexFirst;
			int last = group.DisplayIndexLast;

			if (!expanded || first < 0 || last < first || last >= items.Count)
			{
				group.ItemsExtent = LayoutExtent.Empty;
				return LayoutExtent.Empty;
			}

			LayoutExtent extent = layoutItems.LayoutItemsAt(items, first, last, origin, area);
			group.ItemsExtent = extent;
			return extent;
		}

		/// <summary>Places a header at the rectangle and arranges its expand button, image and text.</summary>
		protected void PlaceHeader(BetterListViewGroup group, Rectangle header)
		{
			BetterListViewGroupBounds bounds = (BetterListViewGroupBounds)((IBetterListViewLayoutElementDisplayable)group).LayoutBounds;

			bounds.BoundsOuter = header;
			bounds.BoundsSelection = header;

			Rectangle inner = Deflate(header, headerPadding);
			bounds.BoundsInner = inner;

			if (!bounds.HeaderVisible || header.Height == 0)
			{
				bounds.BoundsExpandButton = Rectangle.Empty;
				bounds.BoundsImageFrame = Rectangle.Empty;
				bounds.BoundsImage = Rectangle.Empty;
				bounds.BoundsText = Rectangle.Empty;
				bounds.IsTextShrunk = false;
				return;
			}

			int left = inner.Left;
			int right = inner.Right;
			int middle = inner.Top + (inner.Height >> 1);

			if (bounds.ExpandButtonVisible)
			{
				int dimension = Math.Min(GetExpandButtonDimension(ListView != null ? ListView.CachedGraphics : null, group.Font), inner.Height);
				bounds.BoundsExpandButton = new Rectangle(left, middle - (dimension >> 1), dimension, dimension);
				left += dimension + ContentGap;
			}
			else
			{
				bounds.BoundsExpandButton = Rectangle.Empty;
			}

			if (!bounds.ImageSize.IsEmpty)
			{
				Rectangle frame = new Rectangle(left, middle - (bounds.ImageSize.Height >> 1), Math.Max(Math.Min(bounds.ImageSize.Width, right - left), 0), bounds.ImageSize.Height);
				Image image = ImageHelper.GetElementImage(group, ListView != null ? ListView.ImageListGroups : null);
				bounds.BoundsImageFrame = frame;
				bounds.BoundsImage = image != null ? BetterListViewImageSize.Fit(frame, image.Size, Resolve(group.HeaderAlignmentHorizontalImage, defaultImageAlignmentHorizontal), group.HeaderAlignmentVerticalImage) : Rectangle.Empty;
				left += frame.Width + ContentGap;
			}
			else
			{
				bounds.BoundsImageFrame = Rectangle.Empty;
				bounds.BoundsImage = Rectangle.Empty;
			}

			int available = Math.Max(right - left, 0);
			int textHeight = Math.Min(bounds.TextSize.Height, inner.Height);
			bounds.BoundsText = new Rectangle(left, middle - (textHeight >> 1), Math.Min(bounds.TextSize.Width, available), textHeight);
			bounds.IsTextShrunk = bounds.TextSize.Width > available;
		}

		/// <summary>Height of the header of the group (0 when it shows no header).</summary>
		protected int GetHeaderHeight(BetterListViewGroup group)
		{
			BetterListViewGroupBounds bounds = (BetterListViewGroupBounds)((IBetterListViewLayoutElementDisplayable)group).LayoutBounds;

			if (ReferenceEquals(group, hiddenGroup))
			{
				bounds.HeaderVisible = false;
			}

			return bounds.HeaderVisible ? bounds.HeaderHeight : 0;
		}

		/// <summary>Sets the area of the whole group (header and items).</summary>
		protected static void SetGroupArea(BetterListViewGroup group, Rectangle area, int spacing, bool vertical)
		{
			BetterListViewElementBounds bounds = ((IBetterListViewLayoutElementDisplayable)group).LayoutBounds;
			bounds.BoundsOuterExtended = area;
			bounds.BoundsSpacing = vertical ? new Rectangle(area.Left, area.Top, area.Width, area.Height + spacing) : new Rectangle(area.Left, area.Top, area.Width + spacing, area.Height);
		}

		#endregion

		#region Hit testing and navigation

		/// <summary>Range of groups whose area shows in the content area (client coordinates) with bounds moved by the offset.</summary>
		internal AnchorState GetVisibleRange(IList<BetterListViewGroup> groups, Rectangle contentArea, Point offset, int first, int last)
		{
			return GetVisibleRange(groups, contentArea, offset, true);
		}

		/// <summary>Group from first to last whose area contains the point (content coordinates); the header is preferred.</summary>
		internal BetterListViewGroup HitTest(IList<BetterListViewGroup> groups, Point location, int first, int last)
		{
			first = Math.Max(first, 0);
			last = Math.Min(last, groups.Count - 1);
			BetterListViewGroup groupArea = null;

			for (int index = first; index <= last; index++)
			{
				BetterListViewGroup group = groups[index];
				BetterListViewGroupBounds bounds = (BetterListViewGroupBounds)((IBetterListViewLayoutElementDisplayable)group).LayoutBounds;

				if (bounds.BoundsSelection.Contains(location))
				{
					return group;
				}

				if (groupArea == null && bounds.BoundsOuterExtended.Contains(location))
				{
					groupArea = group;
				}
			}

			return groupArea;
		}

		/// <summary>Group nearest to the point (content coordinates); null only when there are no groups.</summary>
		internal BetterListViewGroup GetGroupNear(IList<BetterListViewGroup> groups, Point location)
		{
			return GetNearest(groups, location, 0, groups.Count - 1);
		}

		/// <summary>
		/// Group reached from the group at <paramref name="index"/> by a navigation key, within first to last, with
		/// <paramref name="lineLength"/> groups on a line and <paramref name="pageSize"/> groups on a page; null when
		/// the move leaves the range.
		/// </summary>
		internal BetterListViewGroup GetTargetGroup(IList<BetterListViewGroup> groups, int index, int lineLength, int pageSize, int first, int last, BetterListViewTargetElement target)
		{
			if (groups.Count == 0 || last < first)
			{
				return null;
			}

			lineLength = Math.Max(lineLength, 1);
			pageSize = Math.Max(pageSize, 1);
			int targetIndex;

			switch (target)
			{
				case BetterListViewTargetElement.Up:
				case BetterListViewTargetElement.Left:
					targetIndex = index - (OrientationVertical == (target == BetterListViewTargetElement.Up) ? lineLength : 1);
					break;
				case BetterListViewTargetElement.Down:
				case BetterListViewTargetElement.Right:
					targetIndex = index + (OrientationVertical == (target == BetterListViewTargetElement.Down) ? lineLength : 1);
					break;
				case BetterListViewTargetElement.PageUp:
					targetIndex = index - pageSize;
					break;
				case BetterListViewTargetElement.PageDown:
					targetIndex = index + pageSize;
					break;
				case BetterListViewTargetElement.Home:
					targetIndex = first;
					break;
				case BetterListViewTargetElement.End:
					targetIndex = last;
					break;
				default:
					return null;
			}

			if (targetIndex < first || targetIndex > last || targetIndex >= groups.Count)
			{
				return null;
			}

			return groups[targetIndex];
		}

		/// <summary>Horizontal distance from the left of the header to its content after the expand button.</summary>
		internal int GetExpandButtonOffset(BetterListViewGroup group)
		{
			BetterListViewGroupBounds bounds = (BetterListViewGroupBounds)((IBetterListViewLayoutElementDisplayable)group).LayoutBounds;

			if (bounds.BoundsExpandButton.IsEmpty)
			{
				return 0;
			}

			return bounds.BoundsExpandButton.Right + ContentGap - bounds.BoundsSelection.Left;
		}

		#endregion
	}

	/// <summary>
	/// Groups one under another: each header spans the width, the items of the group follow under it.
	/// </summary>
	public class BetterListViewLayoutGroupsVertical : BetterListViewLayoutGroups
	{
		public BetterListViewLayoutGroupsVertical(BetterListView listView)
			: base(listView)
		{
		}

		public override bool OrientationVertical
		{
			get { return true; }
		}

		public override bool AllowsExpandableGroups
		{
			get { return true; }
		}

		protected override LayoutExtent LayoutGroupsCore(IList<BetterListViewGroup> groups, int first, int last, Size pageSize, IList<BetterListViewItem> items, BetterListViewLayoutItems layoutItems)
		{
			Padding padding = LayoutPadding;
			int spacing = ElementSpacing;
			int width = GetHeaderWidth(pageSize.Width);
			int contentWidth = width;
			int y = 0;

			for (int index = first; index <= last; index++)
			{
				BetterListViewGroup group = groups[index];
				int top = y;
				int headerHeight = GetHeaderHeight(group);

				PlaceHeader(group, new Rectangle(0, y, width, headerHeight));
				y += headerHeight;

				LayoutExtent extent = LayoutGroupItems(group, items, layoutItems, new Point(padding.Left, y + padding.Top), new Size(Math.Max(pageSize.Width - padding.Horizontal, 1), pageSize.Height));

				if (!extent.IsEmpty)
				{
					y += padding.Top + extent.Height + padding.Bottom;
					contentWidth = Math.Max(contentWidth, padding.Left + extent.Width + padding.Right);
				}

				SetGroupArea(group, new Rectangle(0, top, width, y - top), spacing, true);

				if (index < last)
				{
					y += spacing;
				}
			}

			return new LayoutExtent(1, contentWidth, y);
		}
	}

	/// <summary>
	/// Groups side by side: each group is a column of the content with its header on top and its items under it.
	/// </summary>
	public class BetterListViewLayoutGroupsHorizontal : BetterListViewLayoutGroups
	{
		public BetterListViewLayoutGroupsHorizontal(BetterListView listView)
			: base(listView)
		{
		}

		public override bool OrientationVertical
		{
			get { return false; }
		}

		public override bool AllowsExpandableGroups
		{
			get { return false; }
		}

		protected override LayoutExtent LayoutGroupsCore(IList<BetterListViewGroup> groups, int first, int last, Size pageSize, IList<BetterListViewItem> items, BetterListViewLayoutItems layoutItems)
		{
			Padding padding = LayoutPadding;
			int spacing = ElementSpacing;
			int headerHeight = 0;

			// All headers share one height, so the items of every group start at the same line.
			for (int index = first; index <= last; index++)
			{
				headerHeight = Math.Max(headerHeight, GetHeaderHeight(groups[index]));
			}

			int x = 0;
			int height = headerHeight;

			for (int index = first; index <= last; index++)
			{
				BetterListViewGroup group = groups[index];
				LayoutExtent extent = LayoutGroupItems(group, items, layoutItems, new Point(x + padding.Left, headerHeight + padding.Top), new Size(pageSize.Width, Math.Max(pageSize.Height - headerHeight - padding.Vertical, 1)));
				BetterListViewGroupBounds bounds = (BetterListViewGroupBounds)((IBetterListViewLayoutElementDisplayable)group).LayoutBounds;
				int width = Math.Max(extent.IsEmpty ? 0 : padding.Left + extent.Width + padding.Right, bounds.HeaderVisible ? bounds.TextSize.Width + bounds.ImageSize.Width + HeaderPadding.Horizontal + 2 * ContentGap : 0);
				int groupHeight = headerHeight + (extent.IsEmpty ? 0 : padding.Top + extent.Height + padding.Bottom);

				PlaceHeader(group, new Rectangle(x, 0, width, GetHeaderHeight(group) != 0 ? headerHeight : 0));
				SetGroupArea(group, new Rectangle(x, 0, width, groupHeight), spacing, false);

				height = Math.Max(height, groupHeight);
				x += width + (index < last ? spacing : 0);
			}

			return new LayoutExtent(last - first + 1, x, height);
		}
	}
}
