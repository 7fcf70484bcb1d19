using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Cell of an item in one column; the first sub-item of an item holds the item's own text and image.
	/// </summary>
	[Serializable]
	public class BetterListViewSubItem : BetterListViewElementBase
	{
		private string text = string.Empty;
		private Font font;
		private Color foreColor = Color.Empty;
		private Color backColor = Color.Empty;
		private TextAlignmentHorizontal alignHorizontal = TextAlignmentHorizontal.Default;
		private TextAlignmentHorizontal alignHorizontalImage = TextAlignmentHorizontal.Default;
		private TextAlignmentVertical alignVerticalImage = TextAlignmentVertical.Default;
		private CheckState checkState = CheckState.Unchecked;
		private BetterListViewCheckBoxAppearance checkBoxAppearance = BetterListViewCheckBoxAppearance.Hide;

		// The font in use while no own font is set (the control's item font), kept until the fonts change.
		[NonSerialized]
		private Font fontCached;

		// Size of the text as last measured for hit testing, with the width and line count it was measured for.
		[NonSerialized]
		private Size textSizeCached;

		[NonSerialized]
		private int textSizeWidth = -1;

		[NonSerialized]
		private int textSizeLines;

		public BetterListViewSubItem()
		{
		}

		public BetterListViewSubItem(string text)
		{
			this.text = text ?? string.Empty;
		}

		/// <summary>
		/// The item that holds the sub-item, or null.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public BetterListViewItem Item
		{
			get
			{
				BetterListViewSubItemCollection collection = OwnerCollection as BetterListViewSubItemCollection;
				return collection != null ? collection.Item : null;
			}
		}

		/// <summary>
		/// Index of the sub-item's column among the displayed sub-items; -1 when the sub-item is not displayed
		/// (outside a control, past the last column, or under a hidden column).
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public int DisplayIndex
		{
			get
			{
				BetterListView listView = ListView;
				int index = Index;

				if (listView == null || index < 0)
					return -1;

				if (index == 0)
					return 0;

				BetterListViewColumnHeaderCollection columns = listView.Columns;

				if (index >= columns.Count || !columns[index].Visible)
					return -1;

				return index;
			}
		}

		/// <summary>
		/// Text of the sub-item.
		/// </summary>
		[DefaultValue("")]
		public string Text
		{
			get { return this.text; }
			set
			{
				value = value ?? string.Empty;

				if (this.text == value)
					return;

				string oldValue = this.text;

				this.text = value;
				this.textSizeWidth = -1;
				OnPropertyChanged(ElementPropertyKind.SubItemText2, oldValue, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Font of the text; the control's item font when none is set.
		/// </summary>
		[XmlIgnore]
		public Font Font
		{
			get
			{
				if (this.font != null)
					return this.font;

				if (this.fontCached == null)
				{
					BetterListView listView = ListView;
					this.fontCached = listView != null ? listView.FontItems : Control.DefaultFont;
				}

				return this.fontCached;
			}
			set
			{
				if (ReferenceEquals(this.font, value))
					return;

				Font oldValue = this.font;

				this.font = value;
				InvalidateFonts();
				OnPropertyChanged(ElementPropertyKind.MeasureElements, oldValue, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Colour of the text; Color.Empty for the control's colour.
		/// </summary>
		[XmlIgnore]
		public Color ForeColor
		{
			get { return this.foreColor; }
			set { SetProperty(ref this.foreColor, value, ElementPropertyKind.Draw); }
		}

		/// <summary>
		/// Colour of the cell background; Color.Empty for none.
		/// </summary>
		[XmlIgnore]
		public Color BackColor
		{
			get { return this.backColor; }
			set { SetProperty(ref this.backColor, value, ElementPropertyKind.Draw); }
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

		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlElement("BackColor")]
		public string BackColorXml
		{
			get { return ToXml(this.backColor); }
			set { BackColor = ColorFromXml(value); }
		}

		/// <summary>
		/// Horizontal alignment of the text.
		/// </summary>
		[DefaultValue(TextAlignmentHorizontal.Default)]
		public TextAlignmentHorizontal AlignHorizontal
		{
			get { return this.alignHorizontal; }
			set
			{
				if (this.alignHorizontal == value)
					return;

				TextAlignmentHorizontal oldValue = this.alignHorizontal;

				this.alignHorizontal = value;
				this.textSizeWidth = -1;
				OnPropertyChanged(ElementPropertyKind.MeasureChanged, oldValue, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Horizontal alignment of the image in its frame.
		/// </summary>
		[DefaultValue(TextAlignmentHorizontal.Default)]
		public TextAlignmentHorizontal AlignHorizontalImage
		{
			get { return this.alignHorizontalImage; }
			set { SetProperty(ref this.alignHorizontalImage, value, ElementPropertyKind.MeasureChanged); }
		}

		/// <summary>
		/// Vertical alignment of the image in its frame.
		/// </summary>
		[DefaultValue(TextAlignmentVertical.Default)]
		public TextAlignmentVertical AlignVerticalImage
		{
			get { return this.alignVerticalImage; }
			set { SetProperty(ref this.alignVerticalImage, value, ElementPropertyKind.MeasureChanged); }
		}

		#region Check box

		/// <summary>
		/// Check state of the sub-item's own check box (the first sub-item uses its item's).
		/// </summary>
		[DefaultValue(CheckState.Unchecked)]
		public CheckState CheckState
		{
			get { return this.checkState; }
			set { SetCheckState(value, BetterListViewCheckStateChangeMode.UserCode, true); }
		}

		/// <summary>
		/// Check box shown by the sub-item.
		/// </summary>
		[DefaultValue(BetterListViewCheckBoxAppearance.Hide)]
		public BetterListViewCheckBoxAppearance CheckBoxAppearance
		{
			get { return this.checkBoxAppearance; }
			set { SetProperty(ref this.checkBoxAppearance, value, ElementPropertyKind.MeasureChanged); }
		}

		/// <summary>
		/// Whether the check box can be changed (the item is enabled).
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public bool CheckEnabled
		{
			get
			{
				BetterListViewItem item = Item;
				return item == null || item.Enabled;
			}
		}

		/// <summary>
		/// Changes the check state. With raiseItemCheck the control's ItemCheck event comes first and can cancel the
		/// change; ItemChecked follows the change.
		/// </summary>
		internal void SetCheckState(CheckState newCheckState, BetterListViewCheckStateChangeMode mode, bool raiseItemCheck)
		{
			if (this.checkState == newCheckState)
				return;

			BetterListViewItem item = Item;
			BetterListView listView = ListView;

			if (raiseItemCheck && item != null && listView != null && !listView.RaiseItemCheck(item, this, this.checkState, newCheckState, mode))
				return;

			CheckState oldValue = this.checkState;

			this.checkState = newCheckState;

			if (item != null)
				OnPropertyChanged(ElementPropertyKind.ItemChecked, oldValue, new BetterListViewItemCheckedEventArgs(item));
		}

		#endregion

		#region Display data

		/// <summary>
		/// Whether the point lies on the text as it is drawn in the text bounds (aligned, wrapped to at most
		/// maximumTextLines lines).
		/// </summary>
		internal bool HitTest(Graphics graphics, int maximumTextLines, Rectangle boundsText, Point point)
		{
			if (!boundsText.Contains(point) || this.text.Length == 0)
				return false;

			if (this.textSizeWidth != boundsText.Width || this.textSizeLines != maximumTextLines)
			{
				TextFormatFlags flags = TextFormatFlags.NoPrefix | (maximumTextLines > 1 ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine);
				Size size = TextRenderer.MeasureText(graphics, this.text, Font, new Size(boundsText.Width, int.MaxValue), flags);

				this.textSizeCached = new Size(Math.Min(size.Width, boundsText.Width), Math.Min(size.Height, boundsText.Height));
				this.textSizeWidth = boundsText.Width;
				this.textSizeLines = maximumTextLines;
			}

			int left;

			switch (this.alignHorizontal)
			{
				case TextAlignmentHorizontal.Center:
					left = boundsText.Left + (boundsText.Width - this.textSizeCached.Width) / 2;
					break;

				case TextAlignmentHorizontal.Right:
					left = boundsText.Right - this.textSizeCached.Width;
					break;

				default:
					left = boundsText.Left;
					break;
			}

			return new Rectangle(left, boundsText.Top, this.textSizeCached.Width, boundsText.Height).Contains(point);
		}

		/// <summary>
		/// Drops the font taken from the control (and the text measured with it).
		/// </summary>
		internal void InvalidateFonts()
		{
			this.fontCached = null;
			this.textSizeWidth = -1;
		}

		/// <summary>
		/// Drops every display datum that depends on the font or the image list.
		/// </summary>
		internal void UnscaleDisplayData()
		{
			InvalidateFonts();
			UnscaleImage();
		}

		internal override void ResetCache()
		{
			UnscaleDisplayData();
		}

		#endregion

		public override string ToString()
		{
			return "BetterListViewSubItem: {" + this.text + "}";
		}
	}
}
