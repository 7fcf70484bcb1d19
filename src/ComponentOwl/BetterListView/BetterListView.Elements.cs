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
		/// Raises ItemCheck for a check state change made through an item's or sub-item's CheckState.
		/// </summary>
		internal void RaiseItemCheck(BetterListViewItemCheckEventArgs eventArgs)
		{
			OnItemCheck(eventArgs);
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
