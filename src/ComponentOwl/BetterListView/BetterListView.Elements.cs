using System;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// What the elements need of the control: its default group and the events they raise before a change.
	/// </summary>
	public partial class BetterListView
	{
		/// <summary>
		/// The group of items whose group is not in the control.
		/// </summary>
		internal BetterListViewGroup DefaultGroup
		{
			get { return this.defaultGroup; }
		}

		/// <summary>
		/// Raises ItemCheck for a check state change made through an item's or sub-item's CheckState; false if a
		/// handler cancels the change.
		/// </summary>
		internal bool RaiseItemCheck(BetterListViewItem item, BetterListViewSubItem subItem, CheckState currentValue, CheckState newValue, BetterListViewCheckStateChangeMode mode)
		{
			BetterListViewItemCollection items = new BetterListViewItemCollection(new BetterListViewItem[] { item });
			BetterListViewItemCheckEventArgs eventArgs = new BetterListViewItemCheckEventArgs(item, subItem, items, Array.AsReadOnly(new CheckState[] { currentValue }), newValue, mode);

			OnItemCheck(eventArgs);
			return !eventArgs.Cancel;
		}

		/// <summary>
		/// Raises ColumnWidthChanging for a width change made through a column's SetWidth.
		/// </summary>
		internal void RaiseColumnWidthChanging(BetterListViewColumnWidthChangingEventArgs eventArgs)
		{
			OnColumnWidthChanging(eventArgs);
		}
	}
}
