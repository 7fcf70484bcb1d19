using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Xml.Serialization;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Element whose layout state the control keeps.
	/// </summary>
	internal interface IBetterListViewStateElement
	{
		/// <summary>True while the element belongs to a control.</summary>
		bool IsAlive { get; }

		/// <summary>Current layout state.</summary>
		ElementState State { get; }

		/// <summary>Applies a change of the layout state.</summary>
		void SetState(BetterListViewElementState change);

		/// <summary>True for an item that takes part in selection.</summary>
		bool IsSelectable { get; }
	}

	/// <summary>
	/// Base of items, sub-items, groups and column headers: the element's place in its owner collection, through
	/// which it reaches its control and reports its property changes.
	/// </summary>
	[Serializable]
	public abstract class BetterListViewElementBase : IBetterListViewStateElement
	{
		[NonSerialized]
		private ElementState state;

		private string name = string.Empty;

		private Image image;
		private int imageIndex = -1;
		private string imageKey = string.Empty;

		[NonSerialized]
		private BetterListViewToolTipInfoCollection toolTips;

		/// <summary>
		/// Index of the element in its owner collection; -1 if the element is in none.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		[field: NonSerialized]
		public int Index { get; internal set; } = -1;

		/// <summary>
		/// The collection that owns the element, or null.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		[field: NonSerialized]
		public BetterListViewElementCollectionBase OwnerCollection { get; internal set; }

		/// <summary>
		/// The control that holds the element, or null.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public virtual BetterListView ListView
		{
			get { return OwnerCollection != null ? OwnerCollection.OwnerControl as BetterListView : null; }
		}

		/// <summary>
		/// Name of the element.
		/// </summary>
		[DefaultValue("")]
		public string Name
		{
			get { return this.name; }
			set { this.name = value ?? string.Empty; }
		}

		/// <summary>
		/// Image of the element; takes precedence over ImageIndex and ImageKey.
		/// </summary>
		[DefaultValue(null)]
		[XmlIgnore]
		public virtual Image Image
		{
			get { return this.image; }
			set { SetProperty(ref this.image, value, ElementPropertyKind.ImageChanged); }
		}

		/// <summary>
		/// Index of the element's image in the control's image list; -1 for none.
		/// </summary>
		[DefaultValue(-1)]
		public virtual int ImageIndex
		{
			get { return this.imageIndex; }
			set
			{
				if (value < -1)
					throw new ArgumentOutOfRangeException("value");

				SetProperty(ref this.imageIndex, value, ElementPropertyKind.ImageChanged);
			}
		}

		/// <summary>
		/// Key of the element's image in the control's image list; empty for none.
		/// </summary>
		[DefaultValue("")]
		public virtual string ImageKey
		{
			get { return this.imageKey; }
			set { SetProperty(ref this.imageKey, value ?? string.Empty, ElementPropertyKind.ImageChanged); }
		}

		/// <summary>
		/// Tool tips of the element.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public BetterListViewToolTipInfoCollection ToolTips
		{
			get { return this.toolTips ?? (this.toolTips = new BetterListViewToolTipInfoCollection()); }
		}

		// Fonts and colours as XML content keeps them (XmlSerializer takes neither type): their converters' invariant
		// text, null for none.
		internal static string ToXml(Font font)
		{
			return font != null ? new FontConverter().ConvertToInvariantString(font) : null;
		}

		internal static string ToXml(Color color)
		{
			return color.IsEmpty ? null : new ColorConverter().ConvertToInvariantString(color);
		}

		internal static Font FontFromXml(string text)
		{
			return text != null ? (Font)new FontConverter().ConvertFromInvariantString(text) : null;
		}

		internal static Color ColorFromXml(string text)
		{
			return text != null ? (Color)new ColorConverter().ConvertFromInvariantString(text) : Color.Empty;
		}

		/// <summary>
		/// Drops the scaled copy of the element's image that the painter keeps.
		/// </summary>
		internal virtual void UnscaleImage()
		{
			ImageHelper.ClearCache(this);
		}

		/// <summary>
		/// Drops the data cached for display.
		/// </summary>
		internal virtual void ResetCache()
		{
			UnscaleImage();
		}

		/// <summary>
		/// Repaints the element if it is displayed.
		/// </summary>
		internal void Invalidate()
		{
			BetterListView listView = ListView;

			if (listView == null)
				return;

			// Column headers are never in the Displayed state: a placed header is on screen.
			bool onScreen = this.state == ElementState.Displayed || (this.state == ElementState.NeedsLayout && this is BetterListViewColumnHeader);

			if (!onScreen)
			{
				listView.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
				return;
			}

			IBetterListViewLayoutElementDisplayable displayable = this as IBetterListViewLayoutElementDisplayable;
			BetterListViewElementBounds bounds = displayable != null ? displayable.LayoutBounds : null;

			if (bounds == null)
			{
				listView.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
				return;
			}

			Rectangle rectangle = bounds.BoundsSpacing;

			// Column headers lie in the header area, other elements in the scrolled content.
			rectangle.Offset(this is BetterListViewColumnHeader ? listView.ItemsOrigin : listView.ContentOffset);
			listView.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw, rectangle);
		}

		/// <summary>
		/// Sets a property's field and reports the change with the old value, unless the value is the same
		/// (values and strings compare by value, other objects by reference).
		/// </summary>
		internal void SetProperty<T>(ref T field, T value, ElementPropertyKind kind)
		{
			if (field is ValueType || field is string ? Equals(field, value) : ReferenceEquals(field, value))
				return;

			T oldValue = field;

			field = value;

			// A new image makes the scaled copy stale before the control hears of the change.
			if (kind == ElementPropertyKind.ImageChanged)
				UnscaleImage();

			OnPropertyChanged(kind, oldValue, EventArgs.Empty);
		}

		/// <summary>
		/// Reports a property change of the element to its control.
		/// </summary>
		internal void OnPropertyChanged(ElementPropertyKind kind, object oldValue, EventArgs eventArgs)
		{
			if (OwnerCollection != null)
			{
				OwnerCollection.NotifyElementPropertyChanged(kind, this, oldValue, eventArgs);
				return;
			}

			// An element outside any collection (the default group) reports straight to its control.
			BetterListView listView = ListView;

			if (listView != null)
				listView.OnElementPropertyChanged(null, kind, this, oldValue, eventArgs);
		}

		#region IBetterListViewStateElement

		bool IBetterListViewStateElement.IsAlive
		{
			get { return ListView != null; }
		}

		ElementState IBetterListViewStateElement.State
		{
			get { return this.state; }
		}

		bool IBetterListViewStateElement.IsSelectable
		{
			get
			{
				BetterListViewItem item = this as BetterListViewItem;
				return item != null && item.IsSelectable;
			}
		}

		void IBetterListViewStateElement.SetState(BetterListViewElementState change)
		{
			ElementState oldState = this.state;
			ElementState newState;

			switch (change)
			{
				case BetterListViewElementState.ClearDirty:
				case BetterListViewElementState.MarkDirty:
					newState = ElementState.NeedsMeasure;
					break;

				case BetterListViewElementState.Measure:
				case BetterListViewElementState.Arrange:
					newState = ElementState.NeedsLayout;
					break;

				case BetterListViewElementState.Display:
					// Only a placed element can be displayed.
					newState = oldState == ElementState.NeedsLayout || oldState == ElementState.Displayed ? ElementState.Displayed : oldState;
					break;

				case BetterListViewElementState.Hide:
					newState = oldState == ElementState.Displayed ? ElementState.NeedsLayout : oldState;
					break;

				default:
					throw new ArgumentOutOfRangeException("change");
			}

			this.state = newState;

			// An element entering a control drops what it cached for another one.
			if (change == BetterListViewElementState.MarkDirty)
				ResetCache();
		}

		#endregion
	}

	/// <summary>
	/// Columns, groups and items of a control as they are saved and loaded.
	/// </summary>
	[Serializable]
	public class BetterListViewContent
	{
		private List<BetterListViewColumnHeader> columns;
		private List<BetterListViewGroup> groups;
		private List<BetterListViewItem> items;

		public BetterListViewContent()
			: this(null, null, null)
		{
		}

		public BetterListViewContent(List<BetterListViewColumnHeader> columns, List<BetterListViewGroup> groups, List<BetterListViewItem> items)
		{
			this.columns = columns ?? new List<BetterListViewColumnHeader>();
			this.groups = groups ?? new List<BetterListViewGroup>();
			this.items = items ?? new List<BetterListViewItem>();
		}

		public List<BetterListViewColumnHeader> Columns
		{
			get { return this.columns; }
			set { this.columns = value ?? new List<BetterListViewColumnHeader>(); }
		}

		public List<BetterListViewGroup> Groups
		{
			get { return this.groups; }
			set { this.groups = value ?? new List<BetterListViewGroup>(); }
		}

		public List<BetterListViewItem> Items
		{
			get { return this.items; }
			set { this.items = value ?? new List<BetterListViewItem>(); }
		}

		// XML keeps no object references, so each item's group goes as its index in Groups (-1: none);
		// read after Groups and Items, it puts the items back in their groups.
		public int[] ItemGroupIndices
		{
			get { return this.items.ConvertAll(item => this.groups.IndexOf(item.Group)).ToArray(); }
			set
			{
				for (int index = 0; index < value.Length; index++)
					this.items[index].Group = value[index] >= 0 ? this.groups[value[index]] : null;
			}
		}
	}
}
