using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Element that a layout measures and places: it carries the bounds the layout leaves on it and its index in the
	/// control's list of laid out elements.
	/// </summary>
	internal interface IBetterListViewLayoutElementDisplayable
	{
		/// <summary>Bounds of the element in content coordinates (column headers: relative to the items origin).</summary>
		BetterListViewElementBounds LayoutBounds { get; }

		/// <summary>Index of the element in the laid out list (visible items, groups or column headers); -1 if not laid out.</summary>
		int LayoutIndex { get; set; }
	}

	/// <summary>
	/// Element that takes part in selection: its index among the selectable elements (selectableItems or groups).
	/// </summary>
	internal interface IBetterListViewLayoutElementSelectable
	{
		int SelectionIndex { get; set; }
	}

	/// <summary>
	/// Portions of item bounds returned by <see cref="BetterListView.GetItemRect(int, BetterListViewItemBoundsPortion)"/>.
	/// </summary>
	public enum BetterListViewItemBoundsPortion
	{
		Entire,
		Icon,
		Label,
		ItemOnly,
		Selection,
		ExpandButton,
		CheckBox
	}

	/// <summary>
	/// Bounds of a laid out element. Every rectangle moves together with <see cref="Offset"/>.
	/// </summary>
	public abstract class BetterListViewElementBounds
	{
		private Rectangle boundsOuter;
		private Rectangle boundsOuterExtended;
		private Rectangle boundsSpacing;
		private Rectangle boundsInner;

		/// <summary>Area of the element itself.</summary>
		public Rectangle BoundsOuter
		{
			get { return boundsOuter; }
			set { boundsOuter = value; }
		}

		/// <summary>Area of the element with everything that belongs to it (item: indentation and expand button, group: its items).</summary>
		public Rectangle BoundsOuterExtended
		{
			get { return boundsOuterExtended; }
			set { boundsOuterExtended = value; }
		}

		/// <summary>Area the layout reserves for the element, including the spacing around it.</summary>
		public Rectangle BoundsSpacing
		{
			get { return boundsSpacing; }
			set { boundsSpacing = value; }
		}

		/// <summary>Area of the element content without padding.</summary>
		public Rectangle BoundsInner
		{
			get { return boundsInner; }
			set { boundsInner = value; }
		}

		/// <summary>Moves all bounds by the given offset.</summary>
		public void Offset(Point offset)
		{
			Offset(offset.X, offset.Y);
		}

		/// <summary>Moves all bounds by the given offset.</summary>
		public virtual void Offset(int dx, int dy)
		{
			boundsOuter.Offset(dx, dy);
			boundsOuterExtended.Offset(dx, dy);
			boundsSpacing.Offset(dx, dy);
			boundsInner.Offset(dx, dy);
		}

		/// <summary>Sets all bounds to empty rectangles.</summary>
		public virtual void Reset()
		{
			boundsOuter = Rectangle.Empty;
			boundsOuterExtended = Rectangle.Empty;
			boundsSpacing = Rectangle.Empty;
			boundsInner = Rectangle.Empty;
		}

		/// <summary>Creates a deep copy of the bounds.</summary>
		public virtual BetterListViewElementBounds Clone()
		{
			// The bounds are values, so a member-wise copy is deep; item bounds copy their sub-item bounds themselves.
			return (BetterListViewElementBounds)MemberwiseClone();
		}

		internal static Rectangle Move(Rectangle rectangle, int dx, int dy)
		{
			rectangle.Offset(dx, dy);
			return rectangle;
		}
	}

	/// <summary>
	/// Bounds of an element that shows an image and a text: a sub-item, a group header or a column header.
	/// </summary>
	public abstract class BetterListViewContentBounds : BetterListViewElementBounds
	{
		/// <summary>Area reserved for the image.</summary>
		public Rectangle BoundsImageFrame { get; set; }

		/// <summary>Area of the image itself, fitted into <see cref="BoundsImageFrame"/>.</summary>
		public Rectangle BoundsImage { get; set; }

		public Rectangle BoundsText { get; set; }

		/// <summary>Whether the text does not fit in <see cref="BoundsText"/> and is drawn shortened.</summary>
		public bool IsTextShrunk { get; set; }

		public override void Offset(int dx, int dy)
		{
			base.Offset(dx, dy);
			BoundsImageFrame = Move(BoundsImageFrame, dx, dy);
			BoundsImage = Move(BoundsImage, dx, dy);
			BoundsText = Move(BoundsText, dx, dy);
		}

		public override void Reset()
		{
			base.Reset();
			BoundsImageFrame = Rectangle.Empty;
			BoundsImage = Rectangle.Empty;
			BoundsText = Rectangle.Empty;
			IsTextShrunk = false;
		}
	}

	/// <summary>
	/// Bounds of a sub-item (a cell of an item).
	/// </summary>
	public class BetterListViewSubItemBounds : BetterListViewContentBounds
	{
		/// <summary>Whole cell of the sub-item (in Details view the column's part of the row).</summary>
		public Rectangle BoundsCell { get; set; }

		public Rectangle BoundsCheckBox { get; set; }

		public override void Offset(int dx, int dy)
		{
			base.Offset(dx, dy);
			BoundsCell = Move(BoundsCell, dx, dy);
			BoundsCheckBox = Move(BoundsCheckBox, dx, dy);
		}

		public override void Reset()
		{
			base.Reset();
			BoundsCell = Rectangle.Empty;
			BoundsCheckBox = Rectangle.Empty;
		}
	}

	/// <summary>
	/// Bounds of an item with the bounds of its sub-items.
	/// </summary>
	public class BetterListViewItemBounds : BetterListViewElementBounds
	{
		private ReadOnlyCollection<BetterListViewSubItemBounds> subItemBounds;

		public BetterListViewItemBounds()
		{
			// One entry from the start: callers read SubItemBounds[0] even before the item is measured.
			subItemBounds = new ReadOnlyCollection<BetterListViewSubItemBounds>(new BetterListViewSubItemBounds[] { new BetterListViewSubItemBounds() });
		}

		public Rectangle BoundsExpandButton { get; set; }

		/// <summary>Area drawn as selected.</summary>
		public Rectangle BoundsSelection { get; set; }

		/// <summary>Bounds of the sub-items; index j belongs to SubItems[j].</summary>
		public ReadOnlyCollection<BetterListViewSubItemBounds> SubItemBounds
		{
			get { return subItemBounds; }
		}

		internal void SetSubItemBounds(IList<BetterListViewSubItemBounds> bounds)
		{
			BetterListViewSubItemBounds[] array = new BetterListViewSubItemBounds[Math.Max(bounds.Count, 1)];
			for (int i = 0; i < bounds.Count; i++)
			{
				array[i] = bounds[i];
			}
			if (bounds.Count == 0)
			{
				array[0] = new BetterListViewSubItemBounds();
			}
			subItemBounds = new ReadOnlyCollection<BetterListViewSubItemBounds>(array);
		}

		public override void Offset(int dx, int dy)
		{
			base.Offset(dx, dy);
			BoundsExpandButton = Move(BoundsExpandButton, dx, dy);
			BoundsSelection = Move(BoundsSelection, dx, dy);
			foreach (BetterListViewSubItemBounds bounds in subItemBounds)
			{
				bounds.Offset(dx, dy);
			}
		}

		public override void Reset()
		{
			base.Reset();
			BoundsExpandButton = Rectangle.Empty;
			BoundsSelection = Rectangle.Empty;
			foreach (BetterListViewSubItemBounds bounds in subItemBounds)
			{
				bounds.Reset();
			}
		}

		public override BetterListViewElementBounds Clone()
		{
			BetterListViewItemBounds clone = (BetterListViewItemBounds)base.Clone();
			BetterListViewSubItemBounds[] subItems = new BetterListViewSubItemBounds[subItemBounds.Count];
			for (int i = 0; i < subItems.Length; i++)
			{
				subItems[i] = (BetterListViewSubItemBounds)subItemBounds[i].Clone();
			}
			clone.SetSubItemBounds(subItems);
			return clone;
		}
	}

	/// <summary>
	/// Bounds of a group: its header and, through <see cref="BetterListViewElementBounds.BoundsOuterExtended"/> and
	/// <see cref="BetterListViewElementBounds.BoundsSpacing"/>, the area of its items.
	/// </summary>
	public class BetterListViewGroupBounds : BetterListViewContentBounds
	{
		public Rectangle BoundsExpandButton { get; set; }

		/// <summary>Area of the header that is drawn as selected and hit tested.</summary>
		public Rectangle BoundsSelection { get; set; }

		// Measured by the group layout, kept for placing the header.
		internal Size TextSize;
		internal Size ImageSize;
		internal int HeaderHeight;
		internal bool HeaderVisible;
		internal bool ExpandButtonVisible;

		public override void Offset(int dx, int dy)
		{
			base.Offset(dx, dy);
			BoundsExpandButton = Move(BoundsExpandButton, dx, dy);
			BoundsSelection = Move(BoundsSelection, dx, dy);
		}

		public override void Reset()
		{
			base.Reset();
			BoundsExpandButton = Rectangle.Empty;
			BoundsSelection = Rectangle.Empty;
		}
	}

	/// <summary>
	/// Bounds of a column header.
	/// </summary>
	public class BetterListViewColumnHeaderBounds : BetterListViewContentBounds
	{
		/// <summary>Area around the right edge of the header where the mouse resizes the column.</summary>
		public Rectangle BoundsBorder { get; set; }

		public Rectangle BoundsSortGlyph { get; set; }

		// Measured by the column layout, kept for placing the header content.
		internal Size TextSize;
		internal Size ImageSize;
		internal bool SortGlyphVisible;

		public override void Offset(int dx, int dy)
		{
			base.Offset(dx, dy);
			BoundsBorder = Move(BoundsBorder, dx, dy);
			BoundsSortGlyph = Move(BoundsSortGlyph, dx, dy);
		}

		public override void Reset()
		{
			base.Reset();
			BoundsBorder = Rectangle.Empty;
			BoundsSortGlyph = Rectangle.Empty;
		}
	}

	/// <summary>
	/// What <see cref="BetterListView.EnsureVisible(Rectangle)"/> and its overloads ask to scroll into view: an element,
	/// a set of items or an area in client coordinates.
	/// </summary>
	internal sealed class BoundsRequest
	{
		public BoundsRequest(ICollection<BetterListViewItem> items)
		{
			Items = items;
		}

		public BoundsRequest(BetterListViewElementBase element)
		{
			Element = element;
		}

		public BoundsRequest(Rectangle bounds)
		{
			Bounds = bounds;
		}

		public BetterListViewElementBase Element { get; private set; }

		public ICollection<BetterListViewItem> Items { get; private set; }

		public Rectangle Bounds { get; private set; }
	}
}
