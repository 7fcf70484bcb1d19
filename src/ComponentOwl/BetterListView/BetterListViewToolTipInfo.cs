using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Part of an element (or of the control) over which a ToolTip is shown.
	/// </summary>
	public enum BetterListViewToolTipLocation
	{
		/// <summary>The whole element.</summary>
		Client,
		/// <summary>The text, or the area given by the ToolTip's Bounds (relative to the element's inner bounds).</summary>
		Text,
		Image,
		Border,
		SortGlyph,
		CheckBox,
		ExpandButton
	}

	/// <summary>
	/// A ToolTip of an element or of the control: where it is shown, its text and its appearance.
	/// An empty colour means the default ToolTip colour.
	/// </summary>
	[Serializable]
	public struct BetterListViewToolTipInfo : IEquatable<BetterListViewToolTipInfo>
	{
		public static readonly Color DefaultToolTipBackColor = SystemColors.Info;

		public static readonly Color DefaultToolTipForeColor = SystemColors.InfoText;

		public static readonly BetterListViewToolTipInfo Empty = new BetterListViewToolTipInfo();

		public BetterListViewToolTipInfo(BetterListViewToolTipLocation location, string text)
			: this(location, text, false)
		{
		}

		/// <param name="showOnPartialTextVisibility">Show the ToolTip only when the element's text is cut or not fully visible.</param>
		public BetterListViewToolTipInfo(BetterListViewToolTipLocation location, string text, bool showOnPartialTextVisibility)
			: this()
		{
			Location = location;
			Text = text;
			ShowOnPartialTextVisibility = showOnPartialTextVisibility;
			ToolTipStripAmpersands = true;
		}

		public BetterListViewToolTipLocation Location { get; set; }

		public string Text { get; set; }

		/// <summary>Area of a Text ToolTip, relative to the element's inner bounds.</summary>
		public Rectangle Bounds { get; set; }

		public bool ShowOnPartialTextVisibility { get; set; }

		public Color ToolTipBackColor { get; set; }

		public Color ToolTipForeColor { get; set; }

		public bool ToolTipIsBalloon { get; set; }

		public bool ToolTipOwnerDraw { get; set; }

		public bool ToolTipStripAmpersands { get; set; }

		public ToolTipIcon ToolTipIcon { get; set; }

		public string ToolTipTitle { get; set; }

		/// <summary>True when there is no text to show.</summary>
		public bool IsEmpty
		{
			get { return string.IsNullOrEmpty(Text); }
		}

		public bool Equals(BetterListViewToolTipInfo other)
		{
			return Location == other.Location && Text == other.Text && Bounds == other.Bounds &&
				ShowOnPartialTextVisibility == other.ShowOnPartialTextVisibility &&
				ToolTipBackColor == other.ToolTipBackColor && ToolTipForeColor == other.ToolTipForeColor &&
				ToolTipIsBalloon == other.ToolTipIsBalloon && ToolTipOwnerDraw == other.ToolTipOwnerDraw &&
				ToolTipStripAmpersands == other.ToolTipStripAmpersands && ToolTipIcon == other.ToolTipIcon &&
				ToolTipTitle == other.ToolTipTitle;
		}

		public override bool Equals(object obj)
		{
			return obj is BetterListViewToolTipInfo && Equals((BetterListViewToolTipInfo)obj);
		}

		public override int GetHashCode()
		{
			return (int)Location ^ (Text == null ? 0 : Text.GetHashCode());
		}

		public static bool operator ==(BetterListViewToolTipInfo left, BetterListViewToolTipInfo right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(BetterListViewToolTipInfo left, BetterListViewToolTipInfo right)
		{
			return !left.Equals(right);
		}

		public override string ToString()
		{
			return IsEmpty ? "Empty" : Location + ": " + Text;
		}
	}

	/// <summary>
	/// ToolTips of an element, at most one per location is looked up.
	/// </summary>
	[Serializable]
	public class BetterListViewToolTipInfoCollection : Collection<BetterListViewToolTipInfo>, ICloneable
	{
		public bool ContainsLocation(BetterListViewToolTipLocation location)
		{
			BetterListViewToolTipInfo toolTipInfo;
			return TryGetToolTipInfo(location, out toolTipInfo);
		}

		/// <summary>Finds the first ToolTip at the location.</summary>
		public bool TryGetToolTipInfo(BetterListViewToolTipLocation location, out BetterListViewToolTipInfo toolTipInfo)
		{
			foreach (BetterListViewToolTipInfo item in this)
			{
				if (item.Location == location)
				{
					toolTipInfo = item;
					return true;
				}
			}

			toolTipInfo = BetterListViewToolTipInfo.Empty;
			return false;
		}

		public object Clone()
		{
			BetterListViewToolTipInfoCollection clone = new BetterListViewToolTipInfoCollection();

			foreach (BetterListViewToolTipInfo item in this)
			{
				clone.Add(item);
			}

			return clone;
		}
	}

	/// <summary>
	/// Delays and behaviour of the control's ToolTip (the System.Windows.Forms.ToolTip properties of the same names).
	/// </summary>
	[Serializable]
	public struct BetterListViewToolTipOptions : IEquatable<BetterListViewToolTipOptions>
	{
		/// <summary>The defaults of System.Windows.Forms.ToolTip.</summary>
		public static readonly BetterListViewToolTipOptions Default = new BetterListViewToolTipOptions(500, 5000, 500, 100, false, true, true);

		public BetterListViewToolTipOptions(int automaticDelay, int autoPopDelay, int initialDelay, int reshowDelay, bool showAlways, bool useAnimation, bool useFading)
			: this()
		{
			AutomaticDelay = automaticDelay;
			AutoPopDelay = autoPopDelay;
			InitialDelay = initialDelay;
			ReshowDelay = reshowDelay;
			ShowAlways = showAlways;
			UseAnimation = useAnimation;
			UseFading = useFading;
		}

		public int AutomaticDelay { get; set; }

		public int AutoPopDelay { get; set; }

		public int InitialDelay { get; set; }

		public int ReshowDelay { get; set; }

		public bool ShowAlways { get; set; }

		public bool UseAnimation { get; set; }

		public bool UseFading { get; set; }

		public bool Equals(BetterListViewToolTipOptions other)
		{
			return AutomaticDelay == other.AutomaticDelay && AutoPopDelay == other.AutoPopDelay &&
				InitialDelay == other.InitialDelay && ReshowDelay == other.ReshowDelay && ShowAlways == other.ShowAlways &&
				UseAnimation == other.UseAnimation && UseFading == other.UseFading;
		}

		public override bool Equals(object obj)
		{
			return obj is BetterListViewToolTipOptions && Equals((BetterListViewToolTipOptions)obj);
		}

		public override int GetHashCode()
		{
			return AutomaticDelay ^ (AutoPopDelay << 4) ^ (InitialDelay << 8) ^ (ReshowDelay << 12);
		}

		public static bool operator ==(BetterListViewToolTipOptions left, BetterListViewToolTipOptions right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(BetterListViewToolTipOptions left, BetterListViewToolTipOptions right)
		{
			return !left.Equals(right);
		}
	}

	/// <summary>
	/// What the shown ToolTip belongs to (kept in the ToolTip's Tag): an element and the area the tip covers.
	/// A new target hides the shown tip.
	/// </summary>
	internal struct ToolTipTarget : IEquatable<ToolTipTarget>
	{
		public static readonly ToolTipTarget Empty = new ToolTipTarget();

		private readonly BetterListViewElementBase element;
		private readonly Rectangle bounds;

		public ToolTipTarget(BetterListViewElementBase element, Rectangle bounds)
		{
			this.element = element;
			this.bounds = bounds;
		}

		public bool IsEmpty
		{
			get { return element == null && bounds.IsEmpty; }
		}

		public bool Equals(ToolTipTarget other)
		{
			return ReferenceEquals(element, other.element) && bounds == other.bounds;
		}

		public override bool Equals(object obj)
		{
			return obj is ToolTipTarget && Equals((ToolTipTarget)obj);
		}

		public override int GetHashCode()
		{
			return (element == null ? 0 : element.GetHashCode()) ^ bounds.GetHashCode();
		}

		public static bool operator ==(ToolTipTarget left, ToolTipTarget right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(ToolTipTarget left, ToolTipTarget right)
		{
			return !left.Equals(right);
		}
	}
}
