using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// A control that edits a label of the list (a System.Windows.Forms.Control implementing this interface).
	/// The list places it over the edited sub-item, calls GetData to load the label, and SetData to store the
	/// edited label when the edit is accepted. The control raises RequestAccept or RequestCancel to end the edit.
	/// </summary>
	public interface IBetterListViewEmbeddedControl
	{
		/// <summary>The label as currently edited.</summary>
		string LabelText { get; }

		/// <summary>Loads the label of the sub-item into the control.</summary>
		void GetData(BetterListViewSubItem subItem, string label);

		/// <summary>Stores the edited label in the sub-item.</summary>
		void SetData(BetterListViewSubItem subItem, string label);

		/// <summary>Sizes the control for the sub-item and the placement the list offers.</summary>
		void SetSize(BetterListViewSubItem subItem, BetterListViewEmbeddedControlPlacement placement);

		/// <summary>The user accepts the edit.</summary>
		event EventHandler RequestAccept;

		/// <summary>The user cancels the edit.</summary>
		event EventHandler RequestCancel;
	}

	/// <summary>
	/// An embedded control that may refuse to end the edit (for example while its value is not valid).
	/// </summary>
	public interface IBetterListViewEmbeddedControlExtended : IBetterListViewEmbeddedControl
	{
		/// <summary>Returns false to keep editing when the list wants to end the edit.</summary>
		bool RequestEndEdit();
	}

	/// <summary>
	/// Where an embedded control is placed: the text and cell bounds of the edited sub-item (client coordinates),
	/// which of them the control covers and how it is aligned within them.
	/// </summary>
	public class BetterListViewEmbeddedControlPlacement
	{
		public BetterListViewEmbeddedControlPlacement(Rectangle boundsText, Rectangle boundsCell, bool useCellBounds, ContentAlignment alignment)
		{
			BoundsText = boundsText;
			BoundsCell = boundsCell;
			UseCellBounds = useCellBounds;
			Alignment = alignment;
		}

		public Rectangle BoundsText { get; set; }

		public Rectangle BoundsCell { get; set; }

		/// <summary>The control covers the whole cell rather than the text.</summary>
		public bool UseCellBounds { get; set; }

		public ContentAlignment Alignment { get; set; }

		/// <summary>Bounds the control is placed in.</summary>
		public Rectangle Bounds
		{
			get { return UseCellBounds ? BoundsCell : BoundsText; }
		}
	}

	/// <summary>
	/// The default label editor: a text box over the label; Enter accepts and Escape cancels the edit.
	/// </summary>
	[ToolboxItem(false)]
	public class BetterListViewTextBoxEmbeddedControl : TextBox, IBetterListViewEmbeddedControl
	{
		private const int MinimumWidth = 32;

		public event EventHandler RequestAccept;

		public event EventHandler RequestCancel;

		public string LabelText
		{
			get { return Text; }
		}

		public void GetData(BetterListViewSubItem subItem, string label)
		{
			Text = label ?? string.Empty;
			SelectAll();
		}

		public void SetData(BetterListViewSubItem subItem, string label)
		{
			subItem.Text = label ?? string.Empty;
		}

		public void SetSize(BetterListViewSubItem subItem, BetterListViewEmbeddedControlPlacement placement)
		{
			Control listView = subItem.ListView;

			if (listView != null)
			{
				Font = listView.Font;
			}

			switch (placement.Alignment)
			{
				case ContentAlignment.TopCenter:
				case ContentAlignment.MiddleCenter:
				case ContentAlignment.BottomCenter:
					TextAlign = HorizontalAlignment.Center;
					break;
				case ContentAlignment.TopRight:
				case ContentAlignment.MiddleRight:
				case ContentAlignment.BottomRight:
					TextAlign = HorizontalAlignment.Right;
					break;
				default:
					TextAlign = HorizontalAlignment.Left;
					break;
			}

			// A single-line text box keeps the height of its font, so only the width follows the placement.
			Size = new Size(Math.Max(placement.Bounds.Width, MinimumWidth), PreferredHeight);
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (keyData == Keys.Enter)
			{
				OnRequestAccept(EventArgs.Empty);
				return true;
			}

			if (keyData == Keys.Escape)
			{
				OnRequestCancel(EventArgs.Empty);
				return true;
			}

			return base.ProcessCmdKey(ref msg, keyData);
		}

		protected virtual void OnRequestAccept(EventArgs e)
		{
			EventHandler handler = RequestAccept;

			if (handler != null)
			{
				handler(this, e);
			}
		}

		protected virtual void OnRequestCancel(EventArgs e)
		{
			EventHandler handler = RequestCancel;

			if (handler != null)
			{
				handler(this, e);
			}
		}
	}
}
