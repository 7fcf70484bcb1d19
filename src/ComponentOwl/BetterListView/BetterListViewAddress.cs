using System;
using System.Collections.Generic;
using System.Text;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Place of an item or group in the control: a group by its index, an item by its index under its parent, whose
	/// address is the parent item's (or, for a top-level item, its group's, or none). Addresses compare by value.
	/// </summary>
	[Serializable]
	public sealed class BetterListViewAddress : IEquatable<BetterListViewAddress>, IComparable<BetterListViewAddress>
	{
		private readonly int index;
		private readonly int indexGroup;
		private readonly bool isGroup;
		private readonly BetterListViewAddress parentAddress;

		/// <param name="index">Index of the item under its parent.</param>
		/// <param name="parentAddress">Address of the parent item or of the group of a top-level item; null for a top-level item in no group.</param>
		public BetterListViewAddress(int index, BetterListViewAddress parentAddress)
		{
			this.index = index;
			this.parentAddress = parentAddress;
			this.indexGroup = parentAddress != null ? parentAddress.IndexGroup : -1;
			this.isGroup = false;
		}

		/// <summary>
		/// Address of the group at the given index (-1 for the default group).
		/// </summary>
		internal BetterListViewAddress(int indexGroup)
		{
			this.index = -1;
			this.indexGroup = indexGroup;
			this.isGroup = true;
		}

		/// <summary>
		/// Index of the item under its parent; -1 for a group.
		/// </summary>
		public int Index
		{
			get { return this.index; }
		}

		/// <summary>
		/// Index of the group (of the top-level ancestor for an item); -1 for the default group or none.
		/// </summary>
		public int IndexGroup
		{
			get { return this.indexGroup; }
		}

		/// <summary>
		/// True for a group's address.
		/// </summary>
		public bool IsGroup
		{
			get { return this.isGroup; }
		}

		/// <summary>
		/// Depth of the item: 0 for a top-level item; -1 for a group.
		/// </summary>
		public int Level
		{
			get
			{
				if (this.isGroup)
					return -1;

				return this.parentAddress == null || this.parentAddress.isGroup ? 0 : this.parentAddress.Level + 1;
			}
		}

		/// <summary>
		/// Address of the parent item, or of the group of a top-level item; null if none.
		/// </summary>
		public BetterListViewAddress ParentAddress
		{
			get { return this.parentAddress; }
		}

		/// <summary>
		/// Splits the address into the group index and the item indices from the top-level item (on top of the
		/// stack) down to this item.
		/// </summary>
		public void Decompose(out int indexGroup, out Stack<int> indices)
		{
			indexGroup = this.indexGroup;
			indices = new Stack<int>();

			for (BetterListViewAddress address = this; address != null && !address.isGroup; address = address.parentAddress)
				indices.Push(address.index);
		}

		/// <summary>
		/// Orders addresses as the control shows them: by group, then by the item indices from the top level down
		/// (a parent before its children). A null address comes first.
		/// </summary>
		public int CompareTo(BetterListViewAddress other)
		{
			if (ReferenceEquals(other, null))
				return 1;

			if (this.indexGroup != other.indexGroup)
				return this.indexGroup.CompareTo(other.indexGroup);

			int groupThis;
			int groupOther;
			Stack<int> indicesThis;
			Stack<int> indicesOther;

			Decompose(out groupThis, out indicesThis);
			other.Decompose(out groupOther, out indicesOther);

			while (indicesThis.Count != 0 && indicesOther.Count != 0)
			{
				int result = indicesThis.Pop().CompareTo(indicesOther.Pop());

				if (result != 0)
					return result;
			}

			return indicesThis.Count.CompareTo(indicesOther.Count);
		}

		public static bool operator <(BetterListViewAddress left, BetterListViewAddress right)
		{
			return ReferenceEquals(left, null) ? !ReferenceEquals(right, null) : left.CompareTo(right) < 0;
		}

		public static bool operator >(BetterListViewAddress left, BetterListViewAddress right)
		{
			return ReferenceEquals(left, null) ? false : left.CompareTo(right) > 0;
		}

		public bool Equals(BetterListViewAddress other)
		{
			if (ReferenceEquals(other, this))
				return true;

			if (ReferenceEquals(other, null) || other.isGroup != this.isGroup || other.index != this.index || other.indexGroup != this.indexGroup)
				return false;

			return this.parentAddress == null ? other.parentAddress == null : this.parentAddress.Equals(other.parentAddress);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as BetterListViewAddress);
		}

		public override int GetHashCode()
		{
			int hash = this.isGroup ? 17 : 31;

			for (BetterListViewAddress address = this; address != null; address = address.parentAddress)
				hash = hash * 397 ^ (address.isGroup ? -2 - address.indexGroup : address.index);

			return hash;
		}

		public override string ToString()
		{
			if (this.isGroup)
				return "G" + this.indexGroup;

			StringBuilder builder = new StringBuilder(this.parentAddress != null ? this.parentAddress.ToString() : string.Empty);

			if (builder.Length != 0)
				builder.Append('/');

			builder.Append(this.index);

			return builder.ToString();
		}
	}
}
