using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
	public class BetterListViewBeforeDragEventArgs : CancelEventArgs
	{
		public BetterListViewBeforeDragEventArgs(BetterListViewItemCollection items)
		{
			Items = items;
		}

		/// <summary>
		/// Items that are about to be dragged.
		/// </summary>
		public BetterListViewItemCollection Items { get; }
	}

	/// <summary>
	/// Asks whether an item hovered during a drag may expand. A target that is one of the dragged
	/// items is rejected by the control when AutoCollapse is on; the handler decides last.
	/// </summary>
	public class BetterListViewCheckAutoExpandEventArgs : EventArgs
	{
		public BetterListViewCheckAutoExpandEventArgs(BetterListViewItemCollection sourceItems, BetterListViewItem targetItem, bool autoCollapse)
		{
			SourceItems = sourceItems;
			TargetItem = targetItem;
			AutoCollapse = autoCollapse;
			IsValid = true;
		}

		public BetterListViewItemCollection SourceItems { get; }

		public BetterListViewItem TargetItem { get; }

		public bool AutoCollapse { get; }

		public bool IsValid { get; set; }
	}

	/// <summary>
	/// Asks whether dragged items may be reordered to the insertion location. The reorder is valid
	/// while no invalidation reason is set and the handler has not set IsValid to false.
	/// </summary>
	public class BetterListViewCheckItemReorderEventArgs : DragEventArgs
	{
		private bool isValid = true;

		public BetterListViewCheckItemReorderEventArgs(IDataObject data, int keyState, int x, int y, DragDropEffects allowedEffect, DragDropEffects effect, BetterListViewItemCollection sourceItems, BetterListViewInsertionLocation insertionLocation, BetterListViewItemReorderOptions itemReorderOptions)
			: base(data, keyState, x, y, allowedEffect, effect)
		{
			SourceItems = sourceItems;
			InsertionLocation = insertionLocation;
			ItemReorderOptions = itemReorderOptions;
		}

		public BetterListViewItemCollection SourceItems { get; }

		public BetterListViewInsertionLocation InsertionLocation { get; }

		public BetterListViewItemReorderOptions ItemReorderOptions { get; }

		public BetterListViewItemReorderInvalidationReasons InvalidationReasons { get; set; }

		public bool IsValid
		{
			get
			{
				return isValid && InvalidationReasons == 0;
			}
			set
			{
				// Accepting the reorder also drops the reasons found so far.
				isValid = value;
				if (value)
					InvalidationReasons = 0;
			}
		}
	}

	/// <summary>
	/// Lets a handler choose the drag effect; the control reads Effect and UpdateInsertionMark back.
	/// </summary>
	public class BetterListViewDragDropEffectSettingEventArgs : DragEventArgs
	{
		public BetterListViewDragDropEffectSettingEventArgs(IDataObject data, int keyState, int x, int y, DragDropEffects allowedEffect, DragDropEffects effect, bool isItemReorder, bool updateInsertionMark)
			: base(data, keyState, x, y, allowedEffect, effect)
		{
			IsItemReorder = isItemReorder;
			UpdateInsertionMark = updateInsertionMark;
		}

		public bool IsItemReorder { get; }

		/// <summary>
		/// Whether the control clears the insertion mark where none is to be shown.
		/// </summary>
		public bool UpdateInsertionMark { get; set; }
	}

	public class BetterListViewDragDropExceptionEventArgs : EventArgs
	{
		public BetterListViewDragDropExceptionEventArgs(Exception exception)
		{
			Exception = exception;
			ShowExceptionDialog = true;
		}

		public Exception Exception { get; }

		/// <summary>
		/// Whether the control shows its error dialog after the handlers ran.
		/// </summary>
		public bool ShowExceptionDialog { get; set; }
	}

	public class BetterListViewItemDragEventArgs : EventArgs
	{
		public BetterListViewItemDragEventArgs(BetterListViewItemDragData data, Point location)
		{
			Data = data;
			Location = location;
		}

		public BetterListViewItemDragData Data { get; }

		/// <summary>
		/// Mouse position in client coordinates.
		/// </summary>
		public Point Location { get; }
	}

	/// <summary>
	/// Data dropped on an item by a drag that is not an item reorder.
	/// </summary>
	public class BetterListViewItemDropEventArgs : DragEventArgs
	{
		public BetterListViewItemDropEventArgs(IDataObject data, int keyState, int x, int y, DragDropEffects allowedEffect, DragDropEffects effect, BetterListViewItem item, BetterListViewDropPart dropPart)
			: base(data, keyState, x, y, allowedEffect, effect)
		{
			Item = item;
			DropPart = dropPart;
		}

		public BetterListViewItem Item { get; }

		public BetterListViewDropPart DropPart { get; }
	}

	/// <summary>
	/// Raised as ItemReorder before the control's own move (in Custom mode the handler moves the
	/// items) and, with the same instance, as ItemReordered after it.
	/// </summary>
	public class BetterListViewItemReorderEventArgs : DragEventArgs
	{
		public BetterListViewItemReorderEventArgs(IDataObject data, int keyState, int x, int y, DragDropEffects allowedEffect, DragDropEffects effect, ComponentOwl.BetterListView.Collections.ReadOnlyDictionary<BetterListViewAddress, BetterListViewAddress> addressChanges, BetterListViewItemCollection items, BetterListViewAddress targetAddress, BetterListViewAddress newItemAddress)
			: base(data, keyState, x, y, allowedEffect, effect)
		{
			AddressChanges = addressChanges;
			Items = items;
			TargetAddress = targetAddress;
			NewItemAddress = newItemAddress;
		}

		/// <summary>
		/// Old address of each moved item mapped to its new address.
		/// </summary>
		public ComponentOwl.BetterListView.Collections.ReadOnlyDictionary<BetterListViewAddress, BetterListViewAddress> AddressChanges { get; }

		/// <summary>
		/// Items inserted at the new location.
		/// </summary>
		public BetterListViewItemCollection Items { get; }

		/// <summary>
		/// Address of the drop location.
		/// </summary>
		public BetterListViewAddress TargetAddress { get; }

		/// <summary>
		/// Address of the first moved item after the move.
		/// </summary>
		public BetterListViewAddress NewItemAddress { get; }
	}
}
