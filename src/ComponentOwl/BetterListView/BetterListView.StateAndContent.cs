/*
 * Keeps the list view's interaction, selection and focus state and moves its content in and out. A
 * drag rectangle becomes a selection snapshot. SetSelection swaps in a snapshot, compares it with
 * the old one, raises per-item and whole-set events in item order, repaints the changed area and
 * notifies accessibility clients. SetFocusedElement does the same for focus. Content travels as a
 * BetterListViewContent of columns, groups and items, through BinaryFormatter or XmlSerializer.
 * Loading clears and refills all three collections inside one update block, and binary loads
 * accept only the types ContentBinder allows.
 */
#region Usings
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Xml;
using System.Xml.Serialization;
#endregion // Usings

namespace ComponentOwl.BetterListView
{
	#region BetterListView
	public partial class BetterListView :
		BetterListViewBase,
		System.Collections.Generic.IEnumerable<BetterListViewItem>
	{
		#region Properties
		/// <summary>
		/// Read-only view of interactionState; SetSelectionState is the writer here, and it also
		/// repaints the areas of the old and new state.
		/// </summary>
		internal InteractionState SelectionState
		{
			get
			{
				return interactionState;
			}
		}

		/// <summary>
		/// Snapshot replaced by SetSelection, which compares it with the incoming one using == and
		/// does nothing when they are equal.
		/// </summary>
		internal SelectionSnapshot CurrentSelection
		{
			get
			{
				return currentSelection;
			}
		}

		/// <summary>
		/// Focused group or item, plus a column index, replaced through SetFocusedElement.
		/// </summary>
		internal SelectionTarget CurrentFocus
		{
			get
			{
				return focusedElement;
			}
		}

		internal BetterListViewHitTestInfo HitTestResult
		{
			get
			{
				return hitTestResult;
			}
		}
		#endregion // Properties

		#region Methods
		/// <summary>
		/// Rebuilds the selection from the rubber-band rectangle and writes it into the snapshot
		/// passed by reference. Only a redraw is requested here; no selection events are raised.
		/// </summary>
		private void SelectByDragRectangle(global::SelectionState state, System.Drawing.Point location, ref SelectionSnapshot selection)
		{
			System.Drawing.Rectangle rectangle = this.GetSelectionRectangle(location);

			// The drag counts only once it reaches the system drag size in at least one dimension.
			// With a 4x4 drag size, a 3x10 rectangle proceeds because its height is not below 4,
			// while 3x3 returns and leaves the selection unchanged.
			if (rectangle.Width < System.Windows.Forms.SystemInformation.DragSize.Width &&
				rectangle.Height < System.Windows.Forms.SystemInformation.DragSize.Height)
			{
				return;
			}

			System.Drawing.Point contentOffset = ContentOffset;
			System.Drawing.Point clientOffset = ContentToClientOffset;

			BetterListViewItem firstItem = null;
			BetterListViewItemSet items = new BetterListViewItemSet();

			bool invert = state.Invert;
			bool add = state.Add;

			// With drag inversion turned off, an invert modifier acts as add, so intersected items
			// join the initial selection instead of toggling.
			if (!DragSelectionInversion)
			{
				if (invert)
				{
					invert = false;
					add = true;
				}
			}

			// Corners in layout coordinates; Right and Bottom are exclusive in Rectangle, hence
			// the -1 so each corner lies inside the rectangle.
			System.Drawing.Point topLeft = new System.Drawing.Point(rectangle.Left + clientOffset.X, rectangle.Top + clientOffset.Y);
			System.Drawing.Point topRight = new System.Drawing.Point(rectangle.Right - 1 + clientOffset.X, rectangle.Top + clientOffset.Y);
			System.Drawing.Point bottomLeft = new System.Drawing.Point(rectangle.Left + clientOffset.X, rectangle.Bottom - 1 + clientOffset.Y);
			System.Drawing.Point bottomRight = new System.Drawing.Point(rectangle.Right - 1 + clientOffset.X, rectangle.Bottom - 1 + clientOffset.Y);

			int itemIndexMin;
			int itemIndexMax;
			bool showItems = ShowSelectableItems;

			if (showItems)
			{
				BetterListViewLayoutItems layoutItems = LayoutItemsCurrent;
				// The selection index of the item nearest each corner bounds the rows the
				// rectangle can touch. Corners near indices 5, 9, 12 and 14 give the range 5..14,
				// and only those items are hit-tested below.
				int[] itemIndices = new int[4]
				{
					((IBetterListViewLayoutElementSelectable)layoutItems.GetItemNear(selectableItems, topLeft)).SelectionIndex,
					((IBetterListViewLayoutElementSelectable)layoutItems.GetItemNear(selectableItems, topRight)).SelectionIndex,
					((IBetterListViewLayoutElementSelectable)layoutItems.GetItemNear(selectableItems, bottomLeft)).SelectionIndex,
					((IBetterListViewLayoutElementSelectable)layoutItems.GetItemNear(selectableItems, bottomRight)).SelectionIndex
				};

				itemIndexMin = System.Math.Min(System.Math.Min(itemIndices[0], itemIndices[1]), System.Math.Min(itemIndices[2], itemIndices[3]));
				itemIndexMax = System.Math.Max(System.Math.Max(itemIndices[0], itemIndices[1]), System.Math.Max(itemIndices[2], itemIndices[3]));
			}
			else
			{
				// Zero range when items are hidden; the item loop below is skipped in that case
				// because showItems is false.
				itemIndexMin = 0;
				itemIndexMax = 0;
			}

			int groupIndexMin;
			int groupIndexMax;
			bool showGroups = ShowGroupHeaders;

			if (showGroups)
			{
				BetterListViewLayoutGroups layoutGroups = LayoutGroupsCurrent;
				// Same bounding of the group range, using the group nearest each corner.
				int[] groupIndices = new int[4]
				{
					((IBetterListViewLayoutElementSelectable)layoutGroups.GetGroupNear(groups, topLeft)).SelectionIndex,
					((IBetterListViewLayoutElementSelectable)layoutGroups.GetGroupNear(groups, topRight)).SelectionIndex,
					((IBetterListViewLayoutElementSelectable)layoutGroups.GetGroupNear(groups, bottomLeft)).SelectionIndex,
					((IBetterListViewLayoutElementSelectable)layoutGroups.GetGroupNear(groups, bottomRight)).SelectionIndex
				};

				groupIndexMin = System.Math.Min(System.Math.Min(groupIndices[0], groupIndices[1]), System.Math.Min(groupIndices[2], groupIndices[3]));
				groupIndexMax = System.Math.Max(System.Math.Max(groupIndices[0], groupIndices[1]), System.Math.Max(groupIndices[2], groupIndices[3]));
			}
			else
			{
				groupIndexMin = 0;
				groupIndexMax = 0;
			}

			if (showItems)
			{
				for (int index = itemIndexMin; index <= itemIndexMax; index++)
				{
					BetterListViewItem item = selectableItems[index];
					// Selection bounds shifted by the content offset into the rectangle's
					// coordinate space before testing.
					System.Drawing.Rectangle boundsSelection = ((BetterListViewItemBounds)((IBetterListViewLayoutElementDisplayable)item).LayoutBounds).BoundsSelection;
					boundsSelection.Offset(contentOffset);

					bool intersects = rectangle.IntersectsWith(boundsSelection);
					bool isSelected;

					// Invert mode XORs with the drag's initial selection: an initially selected
					// item that the rectangle touches ends up unselected, and an untouched one
					// stays selected. Add mode is a union; plain mode keeps only intersected
					// items.
					if (invert)
					{
						isSelected = intersects ^ state.InitialItems.Contains(item);
					}
					else if (add)
					{
						isSelected = intersects || state.InitialItems.Contains(item);
					}
					else
					{
						isSelected = intersects;
					}

					if (isSelected)
					{
						// Items are visited in ascending selection index, so this keeps the
						// lowest-index selected item for use as the anchor.
						if (firstItem == null)
						{
							firstItem = item;
						}

						items.Add(item);
					}
				}
			}

			// In invert or add mode the initial selection must survive outside the scanned rows,
			// so those items are copied in unchanged.
			if (invert || add)
			{
				foreach (BetterListViewItem item in state.InitialItems)
				{
					// Items the loop above did not visit (not displayed, or outside the rows at the rectangle) keep their state.
					if (item == null || ((IBetterListViewStateElement)item).State != ElementState.Displayed || ((IBetterListViewLayoutElementSelectable)item).SelectionIndex < itemIndexMin || ((IBetterListViewLayoutElementSelectable)item).SelectionIndex > itemIndexMax)
					{
						items.Add(item);
					}
				}
			}

			// Only collapsed groups are tested here; hitting a collapsed header selects every item
			// of that group, even though those items are not displayed.
			if (showGroups)
			{
				for (int index = groupIndexMin; index <= groupIndexMax; index++)
				{
					BetterListViewGroup group = groups[index];

					if (!group.IsExpanded)
					{
						System.Drawing.Rectangle boundsOuter = ((IBetterListViewLayoutElementDisplayable)group).LayoutBounds.BoundsOuter;
						boundsOuter.Offset(contentOffset);

						if (rectangle.IntersectsWith(boundsOuter))
						{
							items.AddRange(group.GetItems(this));
						}
					}
				}
			}

			// When nothing was selected by the rectangle, the previous anchor is left in place.
			if (firstItem != null)
			{
				selection.Anchor = firstItem;
			}

			// Groups for the snapshot are derived from the final item set, so group and item
			// selection stay consistent.
			selection.SetItems(this.GetSelectedGroups(items), items);

			this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
		}

		/// <summary>
		/// Raises the end-of-drag SelectedItemsChanged event, with the given items as the old set
		/// and the current selected item keys as the new one. Returns silently when the two sets
		/// hold the same items or selection events are suspended.
		/// </summary>
		private void RaiseSelectedItemsChanged(BetterListViewReadOnlyItemSet items)
		{
			BetterListViewReadOnlyItemSet selectedItems = new BetterListViewReadOnlyItemSet(SelectedItemKeys);

			if (items.EqualsContent(selectedItems) || IsSelectionChangedSuspended)
			{
				return;
			}

			try
			{
				// The update block is closed in finally, so a throwing event handler cannot leave
				// the control stuck in update mode.
				BeginUpdate();

				BetterListViewItemCollection itemsOld = new BetterListViewItemCollection(items);
				BetterListViewItemCollection itemsNew = new BetterListViewItemCollection(selectedItems);

				// Both sets are sorted with the default item comparer, so handlers receive them in
				// list order.
				itemsOld.Sort(ItemComparers.Default);
				itemsNew.Sort(ItemComparers.Default);

				OnSelectedItemsChanged(new BetterListViewSelectedItemsChangedEventArgs(BetterListViewSelectionChangeMode.MouseDragSelectionEnd, itemsNew, itemsOld));
			}
			finally
			{
				EndUpdate(true);
			}
		}

		/// <summary>Loads content of the control from specified file.</summary>
		/// <param name="filename">The file name and path to load the content from.</param>
		public void LoadContentBinary(string filename)
		{
			// A null path is rejected before any file is opened.
			ArgumentGuard.NotNull(filename, ResourceStrings.Get(29921));

			// Read sharing lets other readers keep the file open; the stream is disposed even if
			// deserialization throws.
			using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				LoadContentBinary(stream);
			}
		}

		/// <summary>Loads content of the list view from specified stream.</summary>
		/// <param name="stream"><see cref="Stream"/> to load the content from.</param>
		public void LoadContentBinary(Stream stream)
		{
			ArgumentGuard.NotNull(stream, ResourceStrings.Get(13427));
			// A write-only stream is refused up front rather than failing inside the formatter.
			ArgumentGuard.IsTrue(stream.CanRead, ResourceStrings.Get(13434));

			// The binder limits which types the stream may name. A root object that is not
			// BetterListViewContent fails at the cast, before ApplyContent touches the
			// collections.
			ApplyContent((BetterListViewContent)new BinaryFormatter { Binder = new ContentBinder() }.Deserialize(stream));
		}

		/// <summary>
		/// Lets a binary content stream name only the types that saved content is made of: this library's own, and the
		/// lists, fonts, colours, images and enums of the framework that they hold. Any other type stops the load before
		/// an object of it is made.
		/// </summary>
		private sealed class ContentBinder : SerializationBinder
		{
			/// <summary>
			/// Resolves the type from its name and assembly without throwing. An unknown type
			/// (null) or one outside the allowed set raises a SerializationException naming it,
			/// which aborts the whole Deserialize call.
			/// </summary>
			public override Type BindToType(string assemblyName, string typeName)
			{
				Type type = Type.GetType(typeName + ", " + assemblyName, false);

				if (type == null || !IsContentType(type))
				{
					throw new SerializationException(typeName);
				}

				return type;
			}

			/// <summary>
			/// Recursive check: arrays by their element type, and generics only as List&lt;T&gt;
			/// with an allowed T. So int[] and List&lt;List&lt;string&gt;&gt; pass, while any
			/// Dictionary fails. Plain types pass when they come from this library's assembly or
			/// are enums, primitives, string, Font, Color or any Image subclass.
			/// </summary>
			private static bool IsContentType(Type type)
			{
				if (type.IsArray)
				{
					return IsContentType(type.GetElementType());
				}

				if (type.IsGenericType)
				{
					return type.GetGenericTypeDefinition() == typeof(List<>) && IsContentType(type.GetGenericArguments()[0]);
				}

				return type.Assembly == typeof(BetterListView).Assembly || type.IsEnum || type.IsPrimitive || type == typeof(string) ||
					type == typeof(Font) || type == typeof(Color) || typeof(Image).IsAssignableFrom(type);
			}
		}

		/// <summary>Saves content of the control to specified file.</summary>
		/// <param name="filename">The file name and path to save the content to.</param>
		public void SaveContentBinary(string filename)
		{
			// Same null-path check as the loading overload.
			ArgumentGuard.NotNull(filename, ResourceStrings.Get(29921));

			// FileMode.Create truncates an existing file, and FileShare.None keeps others out
			// until the write finishes.
			using (FileStream stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				SaveContentBinary(stream);
			}
		}

		/// <summary>Saves content of the control to specified stream.</summary>
		/// <param name="stream"><see cref="Stream"/> to save the content to.</param>
		public void SaveContentBinary(Stream stream)
		{
			ArgumentGuard.NotNull(stream, ResourceStrings.Get(13427));
			ArgumentGuard.IsTrue(stream.CanWrite, ResourceStrings.Get(13417));

			// Serializes a content object built from the current columns, groups and items; the
			// stream is left open for the caller.
			new BinaryFormatter().Serialize(stream, CreateContent());
		}

		/// <summary>Loads content of the control from specified file.</summary>
		/// <param name="filename">File name and path to load the content from.</param>
		public void LoadContentXml(string filename)
		{
			ArgumentGuard.NotNull(filename, ResourceStrings.Get(29921));

			// The reader is disposed after loading, which also closes the file.
			using (XmlTextReader reader = new XmlTextReader(filename))
			{
				reader.WhitespaceHandling = WhitespaceHandling.None;
				// A null resolver stops the reader from fetching external DTDs or entities that
				// the document references.
				reader.XmlResolver = null;

				LoadContentXml(reader);
			}
		}

		/// <summary>Loads content of the list view from specified text reader.</summary>
		/// <param name="reader"><see cref="XmlReader"/> to load the content from.</param>
		public void LoadContentXml(XmlReader reader)
		{
			ArgumentGuard.NotNull(reader, ResourceStrings.Get(31591));

			// The root element must deserialize as BetterListViewContent. The reader is not closed
			// here, so the caller keeps ownership.
			ApplyContent((BetterListViewContent)new XmlSerializer(typeof(BetterListViewContent)).Deserialize(reader));
		}

		/// <summary>Saves content of the control to specified file.</summary>
		/// <param name="filename">The file name and path to save the content to.</param>
		public void SaveContentXml(string filename)
		{
			ArgumentGuard.NotNull(filename, ResourceStrings.Get(29921));

			// Output is written as UTF-8; the writer is disposed, closing the file, even if
			// serialization throws.
			using (XmlTextWriter writer = new XmlTextWriter(filename, Encoding.UTF8))
			{
				writer.Formatting = System.Xml.Formatting.Indented;

				SaveContentXml(writer);
			}
		}

		/// <summary>Saves content of the control to specified text writer.</summary>
		/// <param name="writer"><see cref="XmlWriter"/> to save the content to.</param>
		public void SaveContentXml(XmlWriter writer)
		{
			ArgumentGuard.NotNull(writer, ResourceStrings.Get(31526));

			// A serializer for the content type is built on each call; the writer stays open for
			// the caller.
			new XmlSerializer(typeof(BetterListViewContent)).Serialize(writer, CreateContent());
		}

		private BetterListViewContent CreateContent()
		{
			// Takes the full range of each collection, from index 0 through Count, so the content
			// holds every column, group and item.
			return new BetterListViewContent(Columns.GetRange(0, Columns.Count), Groups.GetRange(0, Groups.Count), Items.GetRange(0, Items.Count));
		}

		/// <summary>
		/// Replaces all content in the order columns, groups, items, inside one update block. If an
		/// AddRange throws, the collections cleared before it stay as they are then, and the update
		/// block is still closed.
		/// </summary>
		private void ApplyContent(BetterListViewContent content)
		{
			try
			{
				BeginUpdate();

				Columns.Clear();
				Columns.AddRange(content.Columns);

				Groups.Clear();
				Groups.AddRange(content.Groups);

				Items.Clear();
				Items.AddRange(content.Items);
			}
			finally
			{
				EndUpdate();
			}
		}

		internal override void RefreshView()
		{
			// Refresh is skipped during an update block, during or after disposal, and while no
			// cached graphics exist.
			if (IsUpdating || Disposing || IsDisposed || CachedGraphics == null)
			{
				return;
			}

			// Pending invalidation is processed before the base refresh; postponed EnsureVisible
			// calls run last, so they see the refreshed layout.
			this.ProcessInvalidation();

			base.RefreshView();

			this.ExecutePostponedCalls(PostponedCallKind.EnsureVisible);
		}

		/// <summary>
		/// Stores the new interaction state and repaints what it affects. Equal states cause no
		/// work.
		/// </summary>
		internal void SetSelectionState(InteractionState state)
		{
			InteractionState stateOld = SelectionState;

			if (state == stateOld)
			{
				return;
			}

			interactionState = state;

			// Ending an item selection repaints the whole control instead of just the two state
			// areas.
			if (stateOld.State == BetterListViewState.ItemSelection && state.State == BetterListViewState.Normal)
			{
				this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);

				return;
			}

			// Both the old and the new state areas are invalidated so the old visuals are erased
			// and the new ones drawn.
			this.InvalidateStateArea(stateOld);
			this.InvalidateStateArea(state);
		}

		internal void SetSelection(SelectionSnapshot selection, BetterListViewSelectionChangeMode mode)
		{
			SelectionSnapshot selectionOld = CurrentSelection;

			if (selection == selectionOld)
			{
				return;
			}

			// Cached index and item views are reset before the snapshot changes, so they are
			// rebuilt from the new selection.
			selectedIndices.Reset();
			selectedItems.Reset();

			currentSelection = selection;

			// The snapshot is always stored, but events, repaint and accessibility notices happen
			// only when the item set differs and events are not suspended.
			if (!selection.Items.EqualsContent(selectionOld.Items) && !IsSelectionChangedSuspended)
			{
				List<KeyValuePair<BetterListViewItem, BetterListViewAddress>> itemsRemoved = new List<KeyValuePair<BetterListViewItem, BetterListViewAddress>>();

				foreach (KeyValuePair<BetterListViewItem, BetterListViewAddress> pair in selectionOld.Items)
				{
					BetterListViewItem item = pair.Key;

					// Only items still owned by this list view are reported; items removed from
					// the control are skipped.
					if (ReferenceEquals(item.ListView, this) && !selection.Items.ContainsKey(item))
					{
						itemsRemoved.Add(pair);
					}
				}

				List<KeyValuePair<BetterListViewItem, BetterListViewAddress>> itemsAdded = new List<KeyValuePair<BetterListViewItem, BetterListViewAddress>>();

				foreach (KeyValuePair<BetterListViewItem, BetterListViewAddress> pair in selection.Items)
				{
					BetterListViewItem item = pair.Key;

					if (ReferenceEquals(item.ListView, this) && !selectionOld.Items.ContainsKey(item))
					{
						itemsAdded.Add(pair);
					}
				}

				int countChanged = itemsRemoved.Count + itemsAdded.Count;
				BetterListViewItem[] itemsChanged = null;

				if (countChanged != 0)
				{
					itemsChanged = new BetterListViewItem[countChanged];
					// Removals go in first, then additions, each change recorded as its address
					// and new selected flag.
					KeyValuePair<BetterListViewAddress, bool>[] changes = new KeyValuePair<BetterListViewAddress, bool>[countChanged];

					int index = 0;

					foreach (KeyValuePair<BetterListViewItem, BetterListViewAddress> pair in itemsRemoved)
					{
						itemsChanged[index] = pair.Key;
						changes[index] = new KeyValuePair<BetterListViewAddress, bool>(pair.Value, false);
						index++;
					}

					foreach (KeyValuePair<BetterListViewItem, BetterListViewAddress> pair in itemsAdded)
					{
						itemsChanged[index] = pair.Key;
						changes[index] = new KeyValuePair<BetterListViewAddress, bool>(pair.Value, true);
						index++;
					}

					// Sorts both arrays together by item order, so each change stays paired with
					// its item. Old {A, C} and new {B, C} yield A (false) and B (true).
					Array.Sort<BetterListViewItem, KeyValuePair<BetterListViewAddress, bool>>(itemsChanged, changes, ItemComparers.Default);

					for (index = 0; index < countChanged; index++)
					{
						BetterListViewItem item = itemsChanged[index];
						BetterListViewAddress address = changes[index].Key;
						bool isSelected = changes[index].Value;

						OnItemSelectionChanged(new BetterListViewItemSelectionChangedEventArgs(isSelected, item, address, address.Index));
					}
				}

				BetterListViewItemCollection itemsNew = new BetterListViewItemCollection(selection.Items.Keys);
				BetterListViewItemCollection itemsOld = new BetterListViewItemCollection(selectionOld.Items.Keys);

				itemsNew.Sort(ItemComparers.Default);
				itemsOld.Sort(ItemComparers.Default);

				// The whole-set event is raised whenever the item sets differ, even when no
				// per-item change passed the ownership check.
				OnSelectedItemsChanged(new BetterListViewSelectedItemsChangedEventArgs(mode, itemsNew, itemsOld));
				OnSelectedIndexChanged(this, EventArgs.Empty);

				if (itemsChanged != null)
				{
					// The repaint rectangle is the bounding box of every changed item's extended
					// bounds, shifted into the control's coordinates and clipped to the content
					// area.
					System.Drawing.Point offset = ContentOffset;
					int top = int.MaxValue;
					int bottom = int.MinValue;
					int left = int.MaxValue;
					int right = int.MinValue;

					foreach (BetterListViewItem item in itemsChanged)
					{
						System.Drawing.Rectangle boundsItem = ((IBetterListViewLayoutElementDisplayable)item).LayoutBounds.BoundsOuterExtended;

						top = Math.Min(top, boundsItem.Top);
						bottom = Math.Max(bottom, boundsItem.Bottom);
						left = Math.Min(left, boundsItem.Left);
						right = Math.Max(right, boundsItem.Right);
					}

					System.Drawing.Rectangle boundsInvalidated = System.Drawing.Rectangle.Intersect(new System.Drawing.Rectangle(left + offset.X, top + offset.Y, right - left + 1, bottom - top + 1), BoundsContent);

					// With a single boundary the rectangle is grown one pixel above and below,
					// matching the widening used for focus repaint.
					if (LayoutItemsCurrent.SingleBoundary)
					{
						boundsInvalidated = new System.Drawing.Rectangle(boundsInvalidated.Left, boundsInvalidated.Top - 1, boundsInvalidated.Width, boundsInvalidated.Height + 2);
					}

					this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw, boundsInvalidated);
				}

				// Accessibility notice: one selected item gives Selection; otherwise a single
				// addition gives SelectionAdd, a single removal gives SelectionRemove, and
				// anything else gives SelectionWithin. Old {A} to new {A, B} reports SelectionAdd
				// for B.
				if (itemsNew.Count == 1)
				{
					BetterListViewItem item = itemsNew[0];

					if (item.ListView != null)
					{
						AccessibilityNotifyClients(AccessibleEvents.Selection, AccessibilityHelper.GetChildId(item));
					}
				}
				else if (itemsAdded.Count == 1 && itemsRemoved.Count == 0)
				{
					BetterListViewItem item = itemsAdded[0].Key;

					if (item.ListView != null)
					{
						AccessibilityNotifyClients(AccessibleEvents.SelectionAdd, AccessibilityHelper.GetChildId(item));
					}
				}
				else if (itemsAdded.Count == 0 && itemsRemoved.Count == 1)
				{
					BetterListViewItem item = itemsRemoved[0].Key;

					if (item.ListView != null)
					{
						AccessibilityNotifyClients(AccessibleEvents.SelectionRemove, AccessibilityHelper.GetChildId(item));
					}
				}
				else
				{
					AccessibilityNotifyClients(AccessibleEvents.SelectionWithin, 0);
				}
			}

			// Bound data's position follows the selection unless the change itself came from data
			// binding.
			if (dataSource != null && mode != BetterListViewSelectionChangeMode.DataBinding)
			{
				this.SyncPositionFromItems();
			}
		}

		/// <summary>
		/// Moves focus to a group or item cell, repaints the old and new focus areas, raises
		/// FocusedItemChanged and notifies accessibility clients. An equal target does nothing.
		/// </summary>
		internal void SetFocusedElement(SelectionTarget focus, BetterListViewSelectionChangeMode mode)
		{
			SelectionTarget focusOld = CurrentFocus;

			if (focus == focusOld)
			{
				return;
			}

			// Keyboard moves turn on the focus rectangle, while other modes leave its display
			// setting as it was.
			if (mode == BetterListViewSelectionChangeMode.Keyboard)
			{
				FocusRectangleDisplay = true;
			}

			BetterListViewGroup groupOld = focusedElement.Element as BetterListViewGroup;
			BetterListViewGroup groupNew = focus.Element as BetterListViewGroup;
			BetterListViewItem itemOld = focusedElement.Element as BetterListViewItem;
			BetterListViewItem itemNew = focus.Element as BetterListViewItem;
			// Column index is -1 whenever the focused element is not an item, e.g. when a group
			// header is focused.
			int columnIndexOld = (itemOld != null) ? focusedElement.ColumnIndex : -1;
			int columnIndexNew = (itemNew != null) ? focus.ColumnIndex : -1;

			// Event arguments are built from focusedElement before it is overwritten, so they
			// carry the old focus.
			BetterListViewFocusedItemChangedEventArgs eventArgs = new BetterListViewFocusedItemChangedEventArgs(groupOld, itemOld, columnIndexOld, groupNew, itemNew, columnIndexNew);

			focusedElement = focus;

			bool singleBoundary = LayoutItemsCurrent.SingleBoundary;

			// Old elements are repainted only while they still belong to this list view; new ones
			// always are.
			if (groupOld != null && ReferenceEquals(groupOld.ListView, this))
			{
				System.Drawing.Rectangle boundsGroupOld = ((IBetterListViewLayoutElementDisplayable)groupOld).LayoutBounds.BoundsOuterExtended;
				boundsGroupOld.Offset(ContentOffset);
				this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw, boundsGroupOld);
			}

			if (groupNew != null)
			{
				System.Drawing.Rectangle boundsGroupNew = ((IBetterListViewLayoutElementDisplayable)groupNew).LayoutBounds.BoundsOuterExtended;
				boundsGroupNew.Offset(ContentOffset);
				this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw, boundsGroupNew);
			}

			if (itemOld != null && ReferenceEquals(itemOld.ListView, this))
			{
				System.Drawing.Rectangle boundsItemOld = ((IBetterListViewLayoutElementDisplayable)itemOld).LayoutBounds.BoundsOuterExtended;
				boundsItemOld.Offset(ContentOffset);

				// As in SetSelection, a single boundary widens the item rectangle by one pixel
				// above and below.
				if (singleBoundary)
				{
					boundsItemOld = new System.Drawing.Rectangle(boundsItemOld.Left, boundsItemOld.Top - 1, boundsItemOld.Width, boundsItemOld.Height + 2);
				}

				this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw, boundsItemOld);
			}

			if (itemNew != null)
			{
				System.Drawing.Rectangle boundsItemNew = ((IBetterListViewLayoutElementDisplayable)itemNew).LayoutBounds.BoundsOuterExtended;
				boundsItemNew.Offset(ContentOffset);

				if (singleBoundary)
				{
					boundsItemNew = new System.Drawing.Rectangle(boundsItemNew.Left, boundsItemNew.Top - 1, boundsItemNew.Width, boundsItemNew.Height + 2);
				}

				this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw, boundsItemNew);
			}

			// The event is raised after the focus field and repaint requests are updated, so
			// handlers see the new focus.
			OnFocusedItemChanged(eventArgs);

			// No accessibility notice when focus left items or the new item no longer belongs to a
			// list view.
			if (itemNew == null || itemNew.ListView == null)
			{
				return;
			}

			int objectId = AccessibilityHelper.GetChildId(itemNew);

			// In details view with columns the notice also carries the focused column index.
			if (ViewInternal == BetterListViewViewInternal.DetailsColumns)
			{
				AccessibilityNotifyClients(AccessibleEvents.Focus, objectId, columnIndexNew);
			}
			else
			{
				AccessibilityNotifyClients(AccessibleEvents.Focus, objectId);
			}
		}
		#endregion // Methods
	}
	#endregion // BetterListView
}
