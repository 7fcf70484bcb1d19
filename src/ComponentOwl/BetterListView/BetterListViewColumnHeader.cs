using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Column of the Details view with its header.
	/// </summary>
	[Serializable]
	public class BetterListViewColumnHeader : BetterListViewElementBase, IBetterListViewLayoutElementDisplayable
	{
		private string text = string.Empty;
		private int width = 60;
		private bool visible = true;
		private BetterListViewColumnHeaderStyle style = BetterListViewColumnHeaderStyle.Sortable;
		private string displayMember = string.Empty;
		private string valueMember = string.Empty;
		private Font font;
		private Color foreColor = Color.Empty;
		private TextAlignmentHorizontal alignHorizontal = TextAlignmentHorizontal.Default;
		private TextAlignmentHorizontal alignHorizontalImage = TextAlignmentHorizontal.Default;
		private TextAlignmentVertical alignVerticalImage = TextAlignmentVertical.Default;

		[NonSerialized]
		private BetterListViewColumnHeaderBounds layoutBounds;

		[NonSerialized]
		private int layoutIndex = -1;

		public BetterListViewColumnHeader()
		{
		}

		public BetterListViewColumnHeader(string text)
		{
			this.text = text ?? string.Empty;
		}

		/// <summary>
		/// Text of the header.
		/// </summary>
		[DefaultValue("")]
		public string Text
		{
			get { return this.text; }
			set { SetProperty(ref this.text, value ?? string.Empty, ElementPropertyKind.MeasureChanged); }
		}

		/// <summary>
		/// Width of the column in pixels.
		/// </summary>
		[DefaultValue(60)]
		public int Width
		{
			get { return this.width; }
			set { SetWidth(value, BetterListViewColumnWidthChangeSource.Code, true); }
		}

		/// <summary>
		/// Sets the width. With raiseEvents the control's ColumnWidthChanging event can change or cancel the new
		/// width, and ColumnWidthChanged follows the change.
		/// </summary>
		internal void SetWidth(int newWidth, BetterListViewColumnWidthChangeSource source, bool raiseEvents)
		{
			newWidth = Math.Max(newWidth, 0);

			BetterListView listView = ListView;

			if (raiseEvents && listView != null && newWidth != this.width)
			{
				BetterListViewColumnWidthChangingEventArgs eventArgs = new BetterListViewColumnWidthChangingEventArgs(this, newWidth, source);

				listView.RaiseColumnWidthChanging(eventArgs);

				if (eventArgs.Cancel)
					return;

				newWidth = Math.Max(eventArgs.NewWidth, 0);
			}

			if (this.width == newWidth)
				return;

			int oldValue = this.width;

			this.width = newWidth;
			OnPropertyChanged(ElementPropertyKind.MeasureChanged, oldValue, raiseEvents ? new BetterListViewColumnWidthChangedEventArgs(this, source) : EventArgs.Empty);
		}

		/// <summary>
		/// Whether the column is shown.
		/// </summary>
		[DefaultValue(true)]
		public bool Visible
		{
			get { return this.visible; }
			set
			{
				if (this.visible == value)
					return;

				SetProperty(ref this.visible, value, ElementPropertyKind.LayoutChanged);
				// The shown headers change (above) and every item's cells move, as after a width change.
				OnPropertyChanged(ElementPropertyKind.MeasureChanged, !value, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Whether the user can resize the column with the mouse.
		/// </summary>
		[DefaultValue(true)]
		public bool AllowResize { get; set; } = true;

		/// <summary>
		/// Behaviour of the header.
		/// </summary>
		[DefaultValue(BetterListViewColumnHeaderStyle.Sortable)]
		public BetterListViewColumnHeaderStyle Style
		{
			get { return this.style; }
			set
			{
				if (this.style == value)
					return;

				BetterListViewColumnHeaderStyle oldValue = this.style;

				this.style = value;

				// The style decides whether the header shows a sort glyph and whether a click sorts.
				OnPropertyChanged(ElementPropertyKind.MeasureChanged, oldValue, EventArgs.Empty);
				OnPropertyChanged(ElementPropertyKind.SortKey, oldValue, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Style of the header in the given control: Hidden for a column that is not visible, None when the control
		/// shows no clickable headers, otherwise the column's Style.
		/// </summary>
		internal BetterListViewColumnHeaderStyle GetEffectiveStyle(BetterListView listView)
		{
			if (!this.visible)
				return BetterListViewColumnHeaderStyle.Hidden;

			if (listView != null && listView.HeaderStyle == BetterListViewHeaderStyle.None)
				return BetterListViewColumnHeaderStyle.None;

			return this.style;
		}

		/// <summary>
		/// What a click on the header sorts by in the given control: Undefined unless its style sorts (the headers
		/// then need no room for sort glyphs). Sorting from code takes any column.
		/// </summary>
		internal BetterListViewSortKey GetSortKey(BetterListView listView)
		{
			BetterListViewColumnHeaderStyle styleEffective = GetEffectiveStyle(listView);

			return styleEffective == BetterListViewColumnHeaderStyle.Sortable || styleEffective == BetterListViewColumnHeaderStyle.Unsortable
				? BetterListViewSortKey.Text
				: BetterListViewSortKey.Undefined;
		}

		/// <summary>
		/// Sort order of the column in its control's sort list.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public BetterListViewSortOrder SortOrder
		{
			get
			{
				BetterListView listView = ListView;
				return listView != null ? listView.SortList.GetSortOrder(Index) : BetterListViewSortOrder.None;
			}
		}

		/// <summary>
		/// Whether the first click on the header sorts ascending.
		/// </summary>
		[DefaultValue(true)]
		public bool PreferredSortOrderAscending { get; set; } = true;

		/// <summary>
		/// Member of the data source shown in the column.
		/// </summary>
		[DefaultValue("")]
		public string DisplayMember
		{
			get { return this.displayMember; }
			set
			{
				value = value ?? string.Empty;

				if (this.displayMember == value)
					return;

				this.displayMember = value;

				BetterListView listView = ListView;

				if (listView != null)
					listView.RefreshDataBinding();
			}
		}

		/// <summary>
		/// Member of the data source whose value the column's cells give (the control's GetCellDataValue).
		/// </summary>
		[DefaultValue("")]
		public string ValueMember
		{
			get { return this.valueMember; }
			set { this.valueMember = value ?? string.Empty; }
		}

		/// <summary>
		/// DisplayMember as a binding path.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public BindingMemberInfo DisplayMemberInfo
		{
			get { return new BindingMemberInfo(this.displayMember); }
		}

		/// <summary>
		/// Font of the header text: the column's own, else the control's column font.
		/// </summary>
		[XmlIgnore]
		public Font Font
		{
			get
			{
				if (this.font != null)
					return this.font;

				BetterListView listView = ListView;

				return listView != null ? listView.FontColumns : Control.DefaultFont;
			}
			set { SetProperty(ref this.font, value, ElementPropertyKind.MeasureElements); }
		}

		/// <summary>
		/// Colour of the header text: the column's own, else the control's column colour.
		/// </summary>
		[XmlIgnore]
		public Color ForeColor
		{
			get
			{
				if (!this.foreColor.IsEmpty)
					return this.foreColor;

				BetterListView listView = ListView;

				return listView != null ? listView.ForeColorColumns : Control.DefaultForeColor;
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

		/// <summary>
		/// Horizontal alignment of the header text.
		/// </summary>
		[DefaultValue(TextAlignmentHorizontal.Default)]
		public TextAlignmentHorizontal AlignHorizontal
		{
			get { return this.alignHorizontal; }
			set { SetProperty(ref this.alignHorizontal, value, ElementPropertyKind.MeasureChanged); }
		}

		/// <summary>
		/// Horizontal alignment of the header image in its frame.
		/// </summary>
		[DefaultValue(TextAlignmentHorizontal.Default)]
		public TextAlignmentHorizontal AlignHorizontalImage
		{
			get { return this.alignHorizontalImage; }
			set { SetProperty(ref this.alignHorizontalImage, value, ElementPropertyKind.MeasureChanged); }
		}

		/// <summary>
		/// Vertical alignment of the header image in its frame.
		/// </summary>
		[DefaultValue(TextAlignmentVertical.Default)]
		public TextAlignmentVertical AlignVerticalImage
		{
			get { return this.alignVerticalImage; }
			set { SetProperty(ref this.alignVerticalImage, value, ElementPropertyKind.MeasureChanged); }
		}

		BetterListViewElementBounds IBetterListViewLayoutElementDisplayable.LayoutBounds
		{
			get { return this.layoutBounds ?? (this.layoutBounds = new BetterListViewColumnHeaderBounds()); }
		}

		int IBetterListViewLayoutElementDisplayable.LayoutIndex
		{
			get { return this.layoutIndex; }
			set { this.layoutIndex = value; }
		}

		[System.Runtime.Serialization.OnDeserialized]
		private void OnDeserializedColumnHeader(System.Runtime.Serialization.StreamingContext context)
		{
			this.layoutIndex = -1;
		}

		public override string ToString()
		{
			return "BetterListViewColumnHeader: {" + this.text + "}";
		}
	}
}
