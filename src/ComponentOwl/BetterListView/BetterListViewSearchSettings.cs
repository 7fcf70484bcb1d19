using System;
using ComponentOwl.BetterListView.Collections;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// How the typed or given text is matched against item texts.
	/// </summary>
	public enum BetterListViewSearchMode
	{
		/// <summary>Searching is switched off.</summary>
		Disabled = 0,
		/// <summary>The text must match at the start of a word.</summary>
		Prefix = 1,
		/// <summary>The text matches at the start of a word, or else anywhere in it.</summary>
		PrefixOrSubstring = 2
	}

	/// <summary>
	/// Options of item searching.
	/// </summary>
	[Flags]
	public enum BetterListViewSearchOptions
	{
		None = 0,
		CaseSensitive = 1,
		/// <summary>Only the first word of a text is searched (with WordSearch).</summary>
		FirstWordOnly = 2,
		/// <summary>A sound is played when typing finds nothing.</summary>
		PlaySound = 4,
		/// <summary>Matches at the start of a text come before the other matches.</summary>
		PrefixPreference = 8,
		/// <summary>Only items that can be selected are searched.</summary>
		SelectableItemsOnly = 16,
		/// <summary>Found text is highlighted in the items.</summary>
		UpdateSearchHighlight = 32,
		/// <summary>The text is matched at the start of the whole item text first.</summary>
		UseSubstrings = 64,
		/// <summary>Texts are split into words at white space.</summary>
		WordSearch = 128
	}

	/// <summary>
	/// What started an item search.
	/// </summary>
	public enum BetterListViewItemSearchSource
	{
		/// <summary>A search made by code through FindItem(s)WithText.</summary>
		User = 0,
		/// <summary>A search made by typing on the keyboard.</summary>
		Keyboard = 1
	}

	/// <summary>
	/// Settings of item searching: mode, options and the sub-items that are searched (all when empty).
	/// </summary>
	public sealed class BetterListViewSearchSettings : IEquatable<BetterListViewSearchSettings>
	{
		private readonly BetterListViewSearchMode mode;
		private readonly BetterListViewSearchOptions options;
		private readonly ReadOnlySet<int> subItemIndices;

		public BetterListViewSearchSettings(BetterListViewSearchMode mode, BetterListViewSearchOptions options, ReadOnlySet<int> subItemIndices)
		{
			this.mode = mode;
			this.options = options;
			this.subItemIndices = subItemIndices ?? new ReadOnlySet<int>();
		}

		public BetterListViewSearchMode Mode
		{
			get { return this.mode; }
		}

		public BetterListViewSearchOptions Options
		{
			get { return this.options; }
		}

		/// <summary>
		/// Indices of the searched sub-items; an empty set means every sub-item.
		/// </summary>
		public ReadOnlySet<int> SubItemIndices
		{
			get { return this.subItemIndices; }
		}

		public bool Equals(BetterListViewSearchSettings other)
		{
			return !ReferenceEquals(other, null) && this.mode == other.mode && this.options == other.options &&
				this.subItemIndices.EqualsContent(other.subItemIndices);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as BetterListViewSearchSettings);
		}

		public override int GetHashCode()
		{
			return ((int)this.mode * 397) ^ (int)this.options ^ this.subItemIndices.Count;
		}

		public static bool operator ==(BetterListViewSearchSettings left, BetterListViewSearchSettings right)
		{
			return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
		}

		public static bool operator !=(BetterListViewSearchSettings left, BetterListViewSearchSettings right)
		{
			return !(left == right);
		}
	}

	/// <summary>
	/// Part of a sub-item text highlighted by a search: sub-item index, start and length of the text.
	/// </summary>
	[Serializable]
	public struct BetterListViewSearchHighlight : IEquatable<BetterListViewSearchHighlight>
	{
		public static readonly BetterListViewSearchHighlight Empty = new BetterListViewSearchHighlight(-1, 0, 0);

		private readonly int columnIndex;
		private readonly int index;
		private readonly int length;

		public BetterListViewSearchHighlight(int columnIndex, int index, int length)
		{
			this.columnIndex = columnIndex;
			this.index = index;
			this.length = length;
		}

		public int ColumnIndex
		{
			get { return this.columnIndex; }
		}

		/// <summary>
		/// Start of the highlighted part within the sub-item text.
		/// </summary>
		public int Index
		{
			get { return this.index; }
		}

		public int Length
		{
			get { return this.length; }
		}

		public bool IsEmpty
		{
			get { return this.columnIndex < 0 || this.length == 0; }
		}

		public bool Equals(BetterListViewSearchHighlight other)
		{
			return this.columnIndex == other.columnIndex && this.index == other.index && this.length == other.length;
		}

		public override bool Equals(object obj)
		{
			return obj is BetterListViewSearchHighlight && Equals((BetterListViewSearchHighlight)obj);
		}

		public override int GetHashCode()
		{
			return (this.columnIndex * 397) ^ (this.index * 31) ^ this.length;
		}
	}

	/// <summary>
	/// One search hit: the item, its highlight, and whether it was found only to refresh highlights
	/// after the result was full.
	/// </summary>
	internal struct SearchResultElement
	{
		private readonly BetterListViewItem item;
		private readonly BetterListViewSearchHighlight highlight;
		private readonly bool isOverCapacity;

		public SearchResultElement(BetterListViewItem item, BetterListViewSearchHighlight highlight, bool isOverCapacity)
		{
			this.item = item;
			this.highlight = highlight;
			this.isOverCapacity = isOverCapacity;
		}

		public BetterListViewItem Item
		{
			get { return this.item; }
		}

		public BetterListViewSearchHighlight Highlight
		{
			get { return this.highlight; }
		}

		public bool IsOverCapacity
		{
			get { return this.isOverCapacity; }
		}
	}
}
