using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Item of the list. Its first sub-item holds the item's own text and image; child items form a tree under it.
	/// </summary>
	[Serializable]
	public class BetterListViewItem : BetterListViewElementBase, IBetterListViewLayoutElementDisplayable, IBetterListViewLayoutElementSelectable
	{
		private readonly BetterListViewSubItemCollection subItems;
		private readonly BetterListViewItemCollection childItems;

		private BetterListViewGroup group;
		private bool isExpanded = true;
		private CheckState checkState = CheckState.Unchecked;
		private BetterListViewCheckBoxAppearance checkBoxAppearance = BetterListViewCheckBoxAppearance.CheckBox;
		private bool enabled = true;
		private bool selectable = true;
		private bool allowSelectChildItems = true;
		private bool allowShowExpandButton = true;
		private bool allowSortChildItems = true;
		private BetterListViewDragDropDisplay customDropDisplayExternal = BetterListViewDragDropDisplay.Default;
		private BetterListViewDragDropDisplay customDropDisplayInternal = BetterListViewDragDropDisplay.Default;

		[NonSerialized]
		private object value;

		[NonSerialized]
		private BetterListViewSearchHighlight searchHighlight = BetterListViewSearchHighlight.Empty;

		[NonSerialized]
		private BetterListViewItemBounds layoutBounds;

		[NonSerialized]
		private int layoutIndex = -1;

		[NonSerialized]
		private int selectionIndex = -1;

		public BetterListViewItem()
			: this(null)
		{
		}

		/// <param name="values">Texts of the sub-items; the first is the item's text.</param>
		public BetterListViewItem(string[] values)
		{
			this.subItems = new BetterListViewSubItemCollection(this);
			this.childItems = new BetterListViewItemCollection(this);

			if (values == null || values.Length == 0)
			{
				this.subItems.Add(new BetterListViewSubItem());
				return;
			}

			foreach (string text in values)
				this.subItems.Add(new BetterListViewSubItem(text));
		}

		#region Tree

		/// <summary>
		/// Sub-items of the item; the first one is the item's own text.
		/// </summary>
		[XmlIgnore]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public BetterListViewSubItemCollection SubItems
		{
			get { return this.subItems; }
		}

		/// <summary>
		/// Sub-items as XML stores them (the item's constructor already holds a first sub-item, which the loaded
		/// ones replace).
		/// </summary>
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlArray("SubItems")]
		public BetterListViewSubItem[] SubItemsXml
		{
			get
			{
				BetterListViewSubItem[] array = new BetterListViewSubItem[this.subItems.Count];
				this.subItems.CopyTo(array, 0);
				return array;
			}
			set
			{
				if (value == null || value.Length == 0)
					return;

				this.subItems.Clear();
				this.subItems.AddRange(value);
			}
		}

		/// <summary>
		/// Child items of the item.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public BetterListViewItemCollection ChildItems
		{
			get { return this.childItems; }
		}

		/// <summary>
		/// The item whose child this item is, or null for a top-level item.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public BetterListViewItem ParentItem
		{
			get
			{
				BetterListViewItemCollection collection = OwnerCollection as BetterListViewItemCollection;
				return collection != null ? collection.Owner : null;
			}
		}

		/// <summary>
		/// Depth of the item in the tree: 0 for a top-level item.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public int Level
		{
			get
			{
				int level = 0;

				for (BetterListViewItem parent = ParentItem; parent != null; parent = parent.ParentItem)
					level++;

				return level;
			}
		}

		/// <summary>
		/// Place of the item in the tree: its index under its parent item, or under its group for a top-level item
		/// (none for the default group).
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public BetterListViewAddress Address
		{
			get
			{
				BetterListViewItem parent = ParentItem;

				if (parent != null)
					return new BetterListViewAddress(Index, parent.Address);

				// An item of the default group (no group in the control) has no parent address.
				BetterListViewGroup groupEffective = GetEffectiveGroup();
				bool inGroup = groupEffective != null && !ReferenceEquals(groupEffective, ListView.DefaultGroup);

				return new BetterListViewAddress(Index, inGroup ? groupEffective.Address : null);
			}
		}

		/// <summary>
		/// Whether the child items are shown.
		/// </summary>
		[DefaultValue(true)]
		public bool IsExpanded
		{
			get { return this.isExpanded; }
			set
			{
				if (this.isExpanded == value)
					return;

				this.isExpanded = value;

				EventArgs eventArgs = value ? new BetterListViewItemExpandEventArgs(this) : new BetterListViewItemCollapseEventArgs(this);

				OnPropertyChanged(ElementPropertyKind.ItemCollapsed, !value, eventArgs);
			}
		}

		/// <summary>
		/// The last descendant shown under the item (following the last child of each expanded item), or null
		/// when the item shows no child items.
		/// </summary>
		internal BetterListViewItem LastVisibleDescendant
		{
			get
			{
				BetterListViewItem item = this;

				while (item.isExpanded && item.childItems.Count != 0)
					item = item.childItems[item.childItems.Count - 1];

				return ReferenceEquals(item, this) ? null : item;
			}
		}

		/// <summary>
		/// Adds the item's descendants to the list in tree order (only the shown ones unless all is set).
		/// </summary>
		internal void CollectItems(bool all, ref List<BetterListViewItem> items)
		{
			if (!all && !this.isExpanded)
				return;

			foreach (BetterListViewItem childItem in this.childItems)
			{
				items.Add(childItem);
				childItem.CollectItems(all, ref items);
			}
		}

		/// <summary>
		/// Enumerates the item's descendants in tree order.
		/// </summary>
		public IEnumerator<BetterListViewItem> GetEnumerator()
		{
			return new ItemEnumerator(this.childItems.Count != 0 ? this.childItems[0] : null, this);
		}

		#endregion

		#region Text and image

		/// <summary>
		/// Text of the item (its first sub-item).
		/// </summary>
		[XmlIgnore]
		public string Text
		{
			get { return this.subItems[0].Text; }
			set { this.subItems[0].Text = value; }
		}

		[XmlIgnore]
		public override Image Image
		{
			get { return this.subItems[0].Image; }
			set { this.subItems[0].Image = value; }
		}

		[XmlIgnore]
		public override int ImageIndex
		{
			get { return this.subItems[0].ImageIndex; }
			set { this.subItems[0].ImageIndex = value; }
		}

		[XmlIgnore]
		public override string ImageKey
		{
			get { return this.subItems[0].ImageKey; }
			set { this.subItems[0].ImageKey = value; }
		}

		[XmlIgnore]
		public TextAlignmentHorizontal AlignHorizontalImage
		{
			get { return this.subItems[0].AlignHorizontalImage; }
			set { this.subItems[0].AlignHorizontalImage = value; }
		}

		[XmlIgnore]
		public TextAlignmentVertical AlignVerticalImage
		{
			get { return this.subItems[0].AlignVerticalImage; }
			set { this.subItems[0].AlignVerticalImage = value; }
		}

		/// <summary>
		/// Part of the text that the last search matched.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public BetterListViewSearchHighlight SearchHighlight
		{
			get { return this.searchHighlight; }
			set
			{
				if (this.searchHighlight.Equals(value))
					return;

				this.searchHighlight = value;
				OnPropertyChanged(ElementPropertyKind.Draw, null, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Value of the item (set from the data source's ValueMember).
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public object Value
		{
			// A top-level item of a bound control reads its value from its data row.
			get { return (Level == 0 && ListView != null && ListView.DataSource != null) ? ListView.GetCellDataValue(Index, 0) : this.value; }
			set { this.value = value; }
		}

		// The painter may keep the item's image under the item or under its first sub-item.
		internal override void UnscaleImage()
		{
			base.UnscaleImage();
			this.subItems[0].UnscaleImage();
		}

		/// <summary>
		/// Drops the scaled images of the item and all its sub-items.
		/// </summary>
		internal void ClearImageCache()
		{
			base.UnscaleImage();

			foreach (BetterListViewSubItem subItem in this.subItems)
				subItem.UnscaleImage();
		}

		internal override void ResetCache()
		{
			base.UnscaleImage();

			foreach (BetterListViewSubItem subItem in this.subItems)
				subItem.ResetCache();
		}

		/// <summary>
		/// Called by the control when its view changes: display data depend on the view's layout.
		/// </summary>
		internal void OnViewChanged()
		{
			ResetCache();
		}

		#endregion

		#region Group

		/// <summary>
		/// Group of the item (of a top-level item); null for the default group.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public BetterListViewGroup Group
		{
			get { return this.group; }
			set
			{
				if (ReferenceEquals(this.group, value))
					return;

				BetterListViewGroup oldGroup = this.group;

				this.group = value;

				if (oldGroup != null)
				{
					((GroupItemCollection)oldGroup.Items).DetachItem(this);
					oldGroup.ResetItems();
				}

				if (value != null)
				{
					((GroupItemCollection)value.Items).AttachItem(this);
					value.ResetItems();
				}

				OnPropertyChanged(ElementPropertyKind.GroupChanged, oldGroup, EventArgs.Empty);
			}
		}

		/// <summary>
		/// The group the item is shown in by its control: its own group if the control holds it, otherwise the
		/// control's default group. Null outside a control.
		/// </summary>
		internal BetterListViewGroup GetEffectiveGroup()
		{
			BetterListViewItem topItem = this;

			while (topItem.ParentItem != null)
				topItem = topItem.ParentItem;

			BetterListView listView = ListView;

			if (listView == null)
				return null;

			BetterListViewGroup groupTop = topItem.group;

			if (groupTop != null && ReferenceEquals(groupTop.ListView, listView))
				return groupTop;

			return listView.DefaultGroup;
		}

		#endregion

		#region Check state

		/// <summary>
		/// Check state of the item's check box.
		/// </summary>
		[DefaultValue(CheckState.Unchecked)]
		public CheckState CheckState
		{
			get { return this.checkState; }
			set { SetCheckState(value, BetterListViewCheckStateChangeMode.UserCode, true); }
		}

		/// <summary>
		/// Check box shown by the item.
		/// </summary>
		[DefaultValue(BetterListViewCheckBoxAppearance.CheckBox)]
		public BetterListViewCheckBoxAppearance CheckBoxAppearance
		{
			get { return this.checkBoxAppearance; }
			set
			{
				if (this.checkBoxAppearance == value)
					return;

				this.checkBoxAppearance = value;

				// Hiding or showing the box changes the item's layout.
				OnPropertyChanged(ElementPropertyKind.ItemStyle, null, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Whether the check box can be changed (the item is enabled).
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public bool CheckEnabled
		{
			get { return this.enabled; }
		}

		/// <summary>
		/// Changes the check state. With raiseItemCheck the control's ItemCheck event comes first and can cancel the
		/// change; ItemChecked follows the change in any case.
		/// </summary>
		internal void SetCheckState(CheckState newCheckState, BetterListViewCheckStateChangeMode mode, bool raiseItemCheck)
		{
			if (this.checkState == newCheckState)
				return;

			BetterListView listView = ListView;

			if (raiseItemCheck && listView != null && !listView.RaiseItemCheck(this, this.subItems[0], this.checkState, newCheckState, mode))
				return;

			SetCheckStateInner(newCheckState, mode, false);
		}

		/// <summary>
		/// Changes the check state without the ItemCheck event and reports it (ItemChecked); with quiet set
		/// nothing is reported.
		/// </summary>
		internal void SetCheckStateInner(CheckState newCheckState, BetterListViewCheckStateChangeMode mode, bool quiet)
		{
			if (this.checkState == newCheckState)
				return;

			CheckState oldValue = this.checkState;

			this.checkState = newCheckState;

			if (!quiet)
				OnPropertyChanged(ElementPropertyKind.ItemChecked, oldValue, new BetterListViewItemCheckedEventArgs(this));
		}

		#endregion

		#region Selection

		/// <summary>
		/// Whether the item is selected in its control (outside a control it is never selected).
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public bool Selected
		{
			get
			{
				BetterListView listView = ListView;
				return listView != null && listView.CurrentSelection.Items.ContainsKey(this);
			}
			set
			{
				BetterListView listView = ListView;

				if (listView == null || Selected == value)
					return;

				// Without MultiSelect a newly selected item replaces the selection.
				List<BetterListViewItem> items = value && !listView.MultiSelect ? new List<BetterListViewItem>() : new List<BetterListViewItem>(listView.SelectedItemKeys);

				if (value)
					items.Add(this);
				else
					items.Remove(this);

				listView.SelectedItemKeys = items;
			}
		}

		/// <summary>
		/// Whether the item can be selected on its own.
		/// </summary>
		[DefaultValue(true)]
		public bool Selectable
		{
			get { return this.selectable; }
			set { SetProperty(ref this.selectable, value, ElementPropertyKind.LayoutChanged); }
		}

		/// <summary>
		/// Whether the item takes part in selection: it is selectable and enabled and no ancestor keeps the
		/// selection to itself.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public bool IsSelectable
		{
			get { return this.selectable && this.enabled && ReferenceEquals(SelectableItem, this); }
		}

		/// <summary>
		/// The item that is selected in place of this one: the topmost ancestor that does not allow selecting its
		/// child items, or the item itself.
		/// </summary>
		[Browsable(false)]
		[XmlIgnore]
		public BetterListViewItem SelectableItem
		{
			get
			{
				BetterListViewItem selectableItem = this;

				for (BetterListViewItem parent = ParentItem; parent != null; parent = parent.ParentItem)
				{
					if (!parent.allowSelectChildItems)
						selectableItem = parent;
				}

				return selectableItem;
			}
		}

		/// <summary>
		/// Whether the child items (and the sub-items) can be selected and focused on their own.
		/// </summary>
		[DefaultValue(true)]
		public bool AllowSelectChildItems
		{
			get { return this.allowSelectChildItems; }
			set { SetProperty(ref this.allowSelectChildItems, value, ElementPropertyKind.LayoutChanged); }
		}

		/// <summary>
		/// Whether the item is enabled (can be selected and checked).
		/// </summary>
		[DefaultValue(true)]
		public bool Enabled
		{
			get { return this.enabled; }
			set { SetProperty(ref this.enabled, value, ElementPropertyKind.LayoutChanged); }
		}

		#endregion

		#region Behaviour

		/// <summary>
		/// Whether an expand button is shown when the item has child items.
		/// </summary>
		[DefaultValue(true)]
		public bool AllowShowExpandButton
		{
			get { return this.allowShowExpandButton; }
			set { SetProperty(ref this.allowShowExpandButton, value, ElementPropertyKind.ItemStyle); }
		}

		/// <summary>
		/// Whether the child items are sorted with the list.
		/// </summary>
		[DefaultValue(true)]
		public bool AllowSortChildItems
		{
			get { return this.allowSortChildItems; }
			set { SetProperty(ref this.allowSortChildItems, value, ElementPropertyKind.SortKey); }
		}

		/// <summary>
		/// How a drop from another control is shown on the item (Default: as the control says).
		/// </summary>
		[DefaultValue(BetterListViewDragDropDisplay.Default)]
		public BetterListViewDragDropDisplay CustomDropDisplayExternal
		{
			get { return this.customDropDisplayExternal; }
			set { SetProperty(ref this.customDropDisplayExternal, value, ElementPropertyKind.VisualOnly); }
		}

		/// <summary>
		/// How a drop from the same control is shown on the item (Default: as the control says).
		/// </summary>
		[DefaultValue(BetterListViewDragDropDisplay.Default)]
		public BetterListViewDragDropDisplay CustomDropDisplayInternal
		{
			get { return this.customDropDisplayInternal; }
			set { SetProperty(ref this.customDropDisplayInternal, value, ElementPropertyKind.VisualOnly); }
		}

		#endregion

		#region Layout

		BetterListViewElementBounds IBetterListViewLayoutElementDisplayable.LayoutBounds
		{
			get { return this.layoutBounds ?? (this.layoutBounds = new BetterListViewItemBounds()); }
		}

		int IBetterListViewLayoutElementDisplayable.LayoutIndex
		{
			get { return this.layoutIndex; }
			set { this.layoutIndex = value; }
		}

		int IBetterListViewLayoutElementSelectable.SelectionIndex
		{
			get { return this.selectionIndex; }
			set { this.selectionIndex = value; }
		}

		#endregion

		// Owner links are not saved; the owning collections set them again.
		[OnDeserialized]
		private void OnDeserializedItem(StreamingContext context)
		{
			this.searchHighlight = BetterListViewSearchHighlight.Empty;
			this.layoutIndex = -1;
			this.selectionIndex = -1;
		}

		public override string ToString()
		{
			return "BetterListViewItem: {" + Text + "}";
		}
	}
}
