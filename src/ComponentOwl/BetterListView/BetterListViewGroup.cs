using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Group of top-level items shown under a header. Items whose group is not in the control belong to the
	/// control's default group.
	/// </summary>
	[Serializable]
	public class BetterListViewGroup : BetterListViewElementBase, IBetterListViewLayoutElementDisplayable, IBetterListViewLayoutElementSelectable
	{
		private static Font defaultFont;

		private string header = string.Empty;
		private TextAlignmentHorizontal headerAlignmentHorizontal = TextAlignmentHorizontal.Default;
		private TextAlignmentHorizontal headerAlignmentHorizontalImage = TextAlignmentHorizontal.Default;
		private TextAlignmentVertical headerAlignmentVerticalImage = TextAlignmentVertical.Default;
		private Font font;
		private Color foreColor = Color.Empty;
		private bool isExpanded = true;
		private bool allowShowExpandButton = true;
		private readonly GroupItemCollection items;

		// The control of the default group, which is in no collection.
		[NonSerialized]
		private BetterListView ownerListView;

		// Top-level items of the group in the control, in the control's order; built on demand, dropped by ResetItems.
		[NonSerialized]
		private ReadOnlyCollection<BetterListViewItem> cachedItems;

		[NonSerialized]
		private BetterListView cachedItemsListView;

		[NonSerialized]
		private BetterListViewGroupBounds layoutBounds;

		[NonSerialized]
		private int layoutIndex = -1;

		[NonSerialized]
		private int selectionIndex = -1;

		public BetterListViewGroup()
		{
			this.items = new GroupItemCollection(this);
		}

		public BetterListViewGroup(string header)
			: this()
		{
			this.header = header ?? string.Empty;
		}

		/// <summary>
		/// Creates the default group of a control (it is in no collection).
		/// </summary>
		internal BetterListViewGroup(string name, string header, TextAlignmentHorizontal headerAlignmentHorizontal, BetterListView listView)
			: this(header)
		{
			Name = name;
			this.headerAlignmentHorizontal = headerAlignmentHorizontal;
			this.ownerListView = listView;
		}

		/// <summary>
		/// Font of group headers when neither the group nor the control sets one.
		/// </summary>
		public static Font DefaultFont
		{
			get { return defaultFont ?? (defaultFont = new Font(Control.DefaultFont, FontStyle.Bold)); }
		}

		/// <summary>
		/// Colour of group headers when neither the group nor the control sets one.
		/// </summary>
		public static Color DefaultForeColor
		{
			get { return SystemColors.HotTrack; }
		}

		[Browsable(false)]
		[XmlIgnore]
		public override BetterListView ListView
		{
			get { return this.ownerListView ?? base.ListView; }
		}

		/// <summary>
		/// Place of the group: its index in the control's groups, -1 for the default group.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public BetterListViewAddress Address
		{
			get { return new BetterListViewAddress(this.ownerListView != null ? -1 : Index); }
		}

		/// <summary>
		/// Items put in this group (top-level items whose Group is this group).
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public BetterListViewItemCollection Items
		{
			get { return this.items; }
		}

		#region Header

		/// <summary>
		/// Text of the group header.
		/// </summary>
		[DefaultValue("")]
		public string Header
		{
			get { return this.header; }
			set { SetProperty(ref this.header, value ?? string.Empty, ElementPropertyKind.MeasureChanged); }
		}

		/// <summary>
		/// Horizontal alignment of the header text.
		/// </summary>
		[DefaultValue(TextAlignmentHorizontal.Default)]
		public TextAlignmentHorizontal HeaderAlignmentHorizontal
		{
			get { return this.headerAlignmentHorizontal; }
			set { SetProperty(ref this.headerAlignmentHorizontal, value, ElementPropertyKind.MeasureChanged); }
		}

		/// <summary>
		/// Horizontal alignment of the header image in its frame.
		/// </summary>
		[DefaultValue(TextAlignmentHorizontal.Default)]
		public TextAlignmentHorizontal HeaderAlignmentHorizontalImage
		{
			get { return this.headerAlignmentHorizontalImage; }
			set { SetProperty(ref this.headerAlignmentHorizontalImage, value, ElementPropertyKind.MeasureChanged); }
		}

		/// <summary>
		/// Vertical alignment of the header image in its frame.
		/// </summary>
		[DefaultValue(TextAlignmentVertical.Default)]
		public TextAlignmentVertical HeaderAlignmentVerticalImage
		{
			get { return this.headerAlignmentVerticalImage; }
			set { SetProperty(ref this.headerAlignmentVerticalImage, value, ElementPropertyKind.MeasureChanged); }
		}

		/// <summary>
		/// Font of the header: the group's own, else the control's group font, else DefaultFont.
		/// </summary>
		[XmlIgnore]
		public Font Font
		{
			get
			{
				if (this.font != null)
					return this.font;

				BetterListView listView = ListView;

				return listView != null ? listView.FontGroups : DefaultFont;
			}
			set { SetProperty(ref this.font, value, ElementPropertyKind.MeasureElements); }
		}

		/// <summary>
		/// Colour of the header: the group's own, else the control's group colour, else DefaultForeColor.
		/// </summary>
		[XmlIgnore]
		public Color ForeColor
		{
			get
			{
				if (!this.foreColor.IsEmpty)
					return this.foreColor;

				BetterListView listView = ListView;

				return listView != null ? listView.ForeColorGroups : DefaultForeColor;
			}
			set { SetProperty(ref this.foreColor, value, ElementPropertyKind.Draw); }
		}

		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlElement("Font")]
		public string FontXml
		{
			get { return ToXml(this.font); }
			set { Font = FontFromXml(value); }
		}

		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlElement("ForeColor")]
		public string ForeColorXml
		{
			get { return ToXml(this.foreColor); }
			set { ForeColor = ColorFromXml(value); }
		}

		#endregion

		#region Expanding

		/// <summary>
		/// Whether the group's items are shown.
		/// </summary>
		[DefaultValue(true)]
		public bool IsExpanded
		{
			get { return this.isExpanded; }
			set
			{
				if (this.isExpanded == value)
					return;

				this.isExpanded = value;

				EventArgs eventArgs = value ? new BetterListViewGroupExpandEventArgs(this) : new BetterListViewGroupCollapseEventArgs(this);

				OnPropertyChanged(ElementPropertyKind.ItemCollapsed, !value, eventArgs);
			}
		}

		/// <summary>
		/// Whether the header shows an expand button (where the layout allows expandable groups).
		/// </summary>
		[DefaultValue(true)]
		public bool AllowShowExpandButton
		{
			get { return this.allowShowExpandButton; }
			set { SetProperty(ref this.allowShowExpandButton, value, ElementPropertyKind.MeasureChanged); }
		}

		#endregion

		#region Items in a control

		/// <summary>
		/// Top-level items of the group in the control, in the control's order.
		/// </summary>
		internal ReadOnlyCollection<BetterListViewItem> GetFilteredItems(BetterListView listView)
		{
			if (listView == null)
				throw new ArgumentNullException("listView");

			if (this.cachedItems != null && ReferenceEquals(this.cachedItemsListView, listView))
				return this.cachedItems;

			bool isDefault = ReferenceEquals(this, listView.DefaultGroup);
			List<BetterListViewItem> list = new List<BetterListViewItem>();

			foreach (BetterListViewItem item in listView.Items)
			{
				BetterListViewGroup group = item.Group;
				bool inGroup = isDefault ? group == null || !ReferenceEquals(group.ListView, listView) : ReferenceEquals(group, this);

				if (inGroup)
					list.Add(item);
			}

			this.cachedItems = list.AsReadOnly();
			this.cachedItemsListView = listView;

			return this.cachedItems;
		}

		/// <summary>
		/// Items the group shows in the control: its top-level items and the child items of expanded items, in tree
		/// order.
		/// </summary>
		internal ReadOnlyCollection<BetterListViewItem> GetItems(BetterListView listView)
		{
			return CollectItems(listView, false);
		}

		/// <summary>
		/// All items of the group in the control: its top-level items and all their descendants, in tree order.
		/// </summary>
		internal ReadOnlyCollection<BetterListViewItem> GetAllItems(BetterListView listView)
		{
			return CollectItems(listView, true);
		}

		private ReadOnlyCollection<BetterListViewItem> CollectItems(BetterListView listView, bool all)
		{
			List<BetterListViewItem> list = new List<BetterListViewItem>();

			foreach (BetterListViewItem item in GetFilteredItems(listView))
			{
				list.Add(item);
				item.CollectItems(all, ref list);
			}

			return list.AsReadOnly();
		}

		/// <summary>
		/// Drops the list of the group's items, after the control's items or their groups changed.
		/// </summary>
		internal void ResetItems()
		{
			this.cachedItems = null;
			this.cachedItemsListView = null;
		}

		/// <summary>
		/// Enumerates all items of the group in its control, in tree order.
		/// </summary>
		public IEnumerator<BetterListViewItem> GetEnumerator()
		{
			BetterListView listView = ListView;

			return listView != null ? GetAllItems(listView).GetEnumerator() : ((IEnumerable<BetterListViewItem>)new BetterListViewItem[0]).GetEnumerator();
		}

		internal override void ResetCache()
		{
			base.ResetCache();
			ResetItems();
		}

		#endregion

		#region Layout

		/// <summary>
		/// Grid of the group's items as the group layout placed them (LineLength items per line).
		/// </summary>
		[field: NonSerialized]
		internal LayoutExtent ItemsExtent { get; set; }

		/// <summary>
		/// Layout index (in the control's visible items) of the group's first shown item; -1 for none.
		/// </summary>
		[field: NonSerialized]
		internal int DisplayIndexFirst { get; set; } = -1;

		/// <summary>
		/// Layout index of the group's last shown item; -1 for none.
		/// </summary>
		[field: NonSerialized]
		internal int DisplayIndexLast { get; set; } = -1;

		/// <summary>
		/// Selection index (in the control's selectable items) of the group's first item; -1 for none.
		/// </summary>
		[field: NonSerialized]
		internal int SelectionIndexFirst { get; set; } = -1;

		/// <summary>
		/// Selection index of the group's last item; -1 for none.
		/// </summary>
		[field: NonSerialized]
		internal int SelectionIndexLast { get; set; } = -1;

		BetterListViewElementBounds IBetterListViewLayoutElementDisplayable.LayoutBounds
		{
			get { return this.layoutBounds ?? (this.layoutBounds = new BetterListViewGroupBounds()); }
		}

		int IBetterListViewLayoutElementDisplayable.LayoutIndex
		{
			get { return this.layoutIndex; }
			set { this.layoutIndex = value; }
		}

		int IBetterListViewLayoutElementSelectable.SelectionIndex
		{
			get { return this.selectionIndex; }
			set { this.selectionIndex = value; }
		}

		[OnDeserialized]
		private void OnDeserializedGroup(StreamingContext context)
		{
			this.layoutIndex = -1;
			this.selectionIndex = -1;
			DisplayIndexFirst = DisplayIndexLast = SelectionIndexFirst = SelectionIndexLast = -1;
		}

		#endregion

		public override string ToString()
		{
			return "BetterListViewGroup: {" + this.header + "}";
		}
	}
}
