/*
 * Defines the control's behavior settings as properties, with their designer reset and
 * serialization helpers. Setters store a backing field. When a change affects layout or painting,
 * the setter also calls Invalidate with a level and flags and then calls RefreshView. The
 * LabelEdit, LabelEditActivation, LabelEditModeItems and LabelEditModeSubItems setters first call
 * FinishLabelEdit(true), so an open edit is closed before the mode changes. Some properties read
 * shared state: HideSelection reads and writes hideSelectionMode, ImageList spans
 * imageListsByView, and ItemReorderMode feeds base.AllowDrop through RefreshAllowDrop. The Reset
 * and ShouldSerialize methods follow the Windows Forms designer naming pattern, giving each
 * property its default value and reporting whether the current value differs from it.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;
using System.Xml.Serialization;
using System.Security.Permissions;

namespace ComponentOwl.BetterListView
{
  partial class BetterListView
  {
    #region Properties

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/ContextMenuStrip[@name="Items"]/*' />
    [DefaultValue(null)]
    [Category("Behavior")]
    [Description("ContextMenuStrip available by clicking the items area")]
    public ContextMenuStrip ContextMenuStripItems
    {
      get
      {
        return this.contextMenuStripItems;
      }
      set
      {
        // Only the field changes here; nothing is invalidated or refreshed.
        this.contextMenuStripItems = value;
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/DragSelectionInversion/*' />
    [DefaultValue(false)]
    [Category("Behavior")]
    [Description("Allow item selection inversion by holding Control key while drag selecting items")]
    public bool DragSelectionInversion
    {
      get
      {
        return this.dragSelectionInversion;
      }
      set
      {
        // Stored without a redraw or any change to the current selection.
        this.dragSelectionInversion = value;
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/GroupHeaderBehavior/*' />
    [DefaultValue(BetterListViewGroupHeaderBehavior.All)]
    [Category("Behavior")]
    [Description("Extra behavior of group headers when interacting with keyboard and mouse")]
    [Editor(typeof(EnumFlagsEditor), typeof(UITypeEditor))]
    public BetterListViewGroupHeaderBehavior GroupHeaderBehavior
    {
      get
      {
        return this.groupHeaderBehavior;
      }
      set
      {
        // A flags value edited in the designer through EnumFlagsEditor; the setter only stores it,
        // and All is the default that ResetGroupHeaderBehavior and
        // ShouldSerializeGroupHeaderBehavior agree on.
        this.groupHeaderBehavior = value;
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/GroupItemCheck/*' />
    [DefaultValue(true)]
    [Category("Behavior")]
    [Description("Check all selected items when a single selected item is checked")]
    public bool GroupItemCheck {
      get
      {
        return this.groupItemCheck;
      }
      set
      {
        // Only the flag is stored; items that are already checked are left as they are.
        this.groupItemCheck = value;
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/Groups/*' />
    [Localizable(true)]
    [Category("Behavior")]
    [Description("Collection of BetterListView groups")]
    [MergableProperty(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public BetterListViewGroupCollection Groups
    {
      get
      {
        // Get-only, so callers change the collection's contents and never replace it; with
        // DesignerSerializationVisibility.Content the designer writes out the groups themselves,
        // and ShouldSerializeGroups treats an empty collection as the default.
        return this.groupCollection;
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/HeaderStyle/*' />
    [DefaultValue(BetterListViewHeaderStyle.Clickable)]
    [Category("Behavior")]
    [Description("Gets or sets appearance and behavor of column headers")]
    public BetterListViewHeaderStyle HeaderStyle
    {
      get
      {
        return this.headerStyle;
      }
      set
      {
        var oldValue = this.headerStyle;
        var newValue = value;

        // Assigning the style already in use returns here, with no invalidation or refresh.
        if (oldValue == newValue)
          return;

        this.headerStyle = newValue;

        // A change with None on either side invalidates at the Setup level; a change between two
        // styles that are both not None uses MeasureElements. Both branches pass the Position and
        // Draw flags. Example: Clickable to None takes the Setup branch.
        if (oldValue == BetterListViewHeaderStyle.None || newValue == BetterListViewHeaderStyle.None)
          this.Invalidate(BetterListViewInvalidationLevel.Setup, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
        else
          this.Invalidate(BetterListViewInvalidationLevel.MeasureElements, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);

        // RefreshView follows the Invalidate request, the same order every redrawing setter in
        // this file uses.
        this.RefreshView();
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/HideSelection/*' />
    [DefaultValue(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Category("Behavior")]
    [Description("Hide selection when the control loses focus")]
    public bool HideSelection
    {
      get
      {
        // True only for the Hide mode, so ShowNonFocusedSelection and any other mode read as
        // false; the property is hidden from designer serialization, leaving HideSelectionMode to
        // carry the persisted value.
        return this.hideSelectionMode == BetterListViewHideSelectionMode.Hide;
      }
      set
      {
        // The comparison uses the derived getter. Example: with any mode other than Hide stored,
        // setting false returns here and keeps that mode unchanged.
        if (this.HideSelection == value)
          return;

        // False maps to ShowNonFocusedSelection, so a different non-Hide mode chosen earlier
        // through HideSelectionMode is replaced only when this setter gets past the early return.
        this.hideSelectionMode = value ? BetterListViewHideSelectionMode.Hide : BetterListViewHideSelectionMode.ShowNonFocusedSelection;

        this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
        this.RefreshView();
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/HideSelectionMode/*' />
    [Category("Behavior")]
    [Description("The item selection display mode when control loses focus")]
    public BetterListViewHideSelectionMode HideSelectionMode
    {
      get
      {
        return this.hideSelectionMode;
      }
      set
      {
        if (this.hideSelectionMode == value)
          return;

        this.hideSelectionMode = value;

        // Only a redraw is requested: level None with the Draw flag and no Position flag.
        this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
        this.RefreshView();
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/ImageList/*' />
    [DefaultValue(null)]
    [Category("Behavior")]
    [Description("Images to be displayed on items (common for all views)")]
    public ImageList ImageList
    {
      get
      {
        ImageList result = null;

        // Walks the per-view lists. The first non-null entry becomes the candidate, and any later
        // entry that is a different reference, null included, makes the getter return null. An
        // empty dictionary, or one with only null entries, also gives null.
        foreach (var imageList in this.imageListsByView.Values)
          if (result == null)
            result = imageList;
          else if (!object.ReferenceEquals(result, imageList))
            return null;

        return result;
      }
      set
      {
        // Every value of BetterListViewView is enumerated, and each view is handed the same list
        // through SetImageListItems.
        foreach (BetterListViewView view in Enum.GetValues(typeof(BetterListViewView)))
          this.SetImageListItems(view, value);
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/ImageListColumns/*' />
    [DefaultValue(null)]
    [Category("Behavior")]
    [Description("Images to be displayed on column headers")]
    public ImageList ImageListColumns
    {
      get
      {
        return this.columnImageList;
      }
      set
      {
        // Compares by reference, so assigning the same ImageList instance does nothing, even if
        // its images have changed.
        if (object.ReferenceEquals(this.columnImageList, value))
          return;

        this.columnImageList = value;
        // While column headers are hidden, the new list is only stored and no redraw is requested.
        if (this.ShowColumnHeaders)
        {
          this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
          this.RefreshView();
        }
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/ImageListGroups/*' />
    [DefaultValue(null)]
    [Category("Behavior")]
    [Description("Images to be displayed on groups")]
    public ImageList ImageListGroups
    {
      get
      {
        return this.groupImageList;
      }
      set
      {
        if (object.ReferenceEquals(this.groupImageList, value))
          return;

        this.groupImageList = value;
        // As with column images, the redraw is requested only while group headers are shown.
        if (this.ShowGroupHeaders)
        {
          this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
          this.RefreshView();
        }
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/ItemDropDisplayExternal/*' />
    [Category("Behavior")]
    [Description("Item Drag and Drop display mode when dragging data from another control")]
    public BetterListViewDragDropDisplay ItemDropDisplayExternal
    {
      get
      {
        return this.itemDropDisplayExternal;
      }
      set
      {
        if (value == this.itemDropDisplayExternal)
          return;

        // Default is stored as Highlight, so the field never holds Default. The equality check
        // above uses the raw value: assigning Default while Highlight is stored still passes the
        // check and redraws.
        this.itemDropDisplayExternal = (value == BetterListViewDragDropDisplay.Default ? BetterListViewDragDropDisplay.Highlight : value);
        // The insertion mark is reset to Empty, so no mark placed under the previous display mode
        // remains.
        this.insertionMark = BetterListViewInsertionMark.Empty;

        this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
        this.RefreshView();
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/ItemDropDisplayInternal/*' />
    [Category("Behavior")]
    [Description("Item Drag and Drop display mode when dragging data within control")]
    public BetterListViewDragDropDisplay ItemDropDisplayInternal
    {
      get
      {
        return this.itemDropDisplayInternal;
      }
      set
      {
        if (value == this.itemDropDisplayInternal)
          return;

        // Default is stored as InsertionMark here, which differs from the external setting, where
        // Default becomes Highlight.
        this.itemDropDisplayInternal = (value == BetterListViewDragDropDisplay.Default ? BetterListViewDragDropDisplay.InsertionMark : value);
        this.insertionMark = BetterListViewInsertionMark.Empty;

        this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
        this.RefreshView();
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/ItemReorderMode/*' />
    [Category("Behavior")]
    [Description("Item reordering mode")]
    public BetterListViewItemReorderMode ItemReorderMode
    {
      get
      {
        return this.itemReorderMode;
      }
      set
      {
        if (this.itemReorderMode == value)
          return;

        this.itemReorderMode = value;
        // RefreshAllowDrop recomputes base.AllowDrop, so turning reordering on makes the control
        // accept drops even when AllowDrop itself is false.
        this.RefreshAllowDrop();
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/ItemReorderOptions/*' />
    [Category("Behavior")]
    [Description("Item reordering options")]
    [Editor(typeof(EnumFlagsEditor), typeof(UITypeEditor))]
    public BetterListViewItemReorderOptions ItemReorderOptions
    {
      get
      {
        return this.itemReorderOptions;
      }
      set
      {
        // Options cannot change while SelectionState is in ItemDrag. The throw leaves the old
        // options in place, and since there is no equality shortcut it happens even when the value
        // is unchanged.
        if (this.SelectionState.State == BetterListViewState.ItemDrag)
          throw new InvalidOperationException("Attempted to change setting while the control is in Item Drag state");

        this.itemReorderOptions = value;
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/Items/*' />
    [Localizable(true)]
    [Category("Behavior")]
    [Description("Collection of BetterListView items")]
    [MergableProperty(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public BetterListViewItemCollection Items
    {
      get
      {
        return this.itemCollection;
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/LabelEdit/*' />
    [DefaultValue(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [RefreshProperties(RefreshProperties.All)]
    [Category("Behavior")]
    [Description("Enable in-place item label editing")]
    public bool LabelEdit
    {
      get
      {
        // Reads as true when either the item mode or the sub-item mode is not None, so sub-item
        // editing alone makes LabelEdit true.
        return this.labelEditModeItems != BetterListViewLabelEditMode.None ||
          (this.labelEditModeSubItems != BetterListViewLabelEditMode.None);
      }
      set
      {
        // This runs before any check, so even an assignment that changes nothing ends an edit in
        // progress.
        this.FinishLabelEdit(true);

        // True selects Text for items and leaves the sub-item mode as it is. False also clears
        // the sub-item mode below.
        BetterListViewLabelEditMode newMode = (value ? BetterListViewLabelEditMode.Text : BetterListViewLabelEditMode.None);

        // Example: items None and sub-items Text, then LabelEdit = false. newMode is None and
        // matches, but the getter returns true, so the setter goes on and clears the sub-item
        // mode. Setting false again then returns here.
        if (this.labelEditModeItems == newMode && this.LabelEdit == value)
          return;

        this.labelEditModeItems = newMode;

        if (!value)
          this.labelEditModeSubItems = BetterListViewLabelEditMode.None;

        // Accessibility clients are told of a state change (child id 0) only after both modes are
        // updated.
        this.AccessibilityNotifyClients(AccessibleEvents.StateChange, 0);
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/LabelEditActivation/*' />
    [Editor(typeof(EnumFlagsEditor), typeof(UITypeEditor))]
    [Category("Behavior")]
    [Description("Label editing activation method")]
    public BetterListViewLabelEditActivation LabelEditActivation
    {
      get
      {
        return this.labelEditActivation;
      }
      set
      {
        // Any active edit is closed first, so it never runs under an activation method different
        // from the one that started it.
        this.FinishLabelEdit(true);
        this.labelEditActivation = value;
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/LabelEditDefaultAccept/*' />
    [DefaultValue(true)]
    [Category("Behavior")]
    [Description("Gets or sets default label editing action when label editing is ended by the control")]
    public bool LabelEditDefaultAccept
    {
      get
      {
        return this.labelEditDefaultAccept;
      }
      set
      {
        // Only the flag is stored; no edit is finished here, unlike the other label editing
        // setters.
        this.labelEditDefaultAccept = value;
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/LabelEditModeItems/*' />
    [RefreshProperties(RefreshProperties.All)]
    [Category("Behavior")]
    [Description("Label editing mode for items")]
    public BetterListViewLabelEditMode LabelEditModeItems
    {
      get
      {
        return this.labelEditModeItems;
      }
      set
      {
        // No equality check: every assignment closes the current edit and raises the accessibility
        // notification, even with an unchanged value.
        this.FinishLabelEdit(true);
        this.labelEditModeItems = value;
        this.AccessibilityNotifyClients(AccessibleEvents.StateChange, 0);
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/LabelEditModeSubItems/*' />
    [Category("Behavior")]
    [Description("Label editing mode for sub-items")]
    public BetterListViewLabelEditMode LabelEditModeSubItems
    {
      get
      {
        return this.labelEditModeSubItems;
      }
      set
      {
        this.FinishLabelEdit(true);
        this.labelEditModeSubItems = value;
        this.AccessibilityNotifyClients(AccessibleEvents.StateChange, 0);
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/MaximumAutoSizeWidth/*' />
    [DefaultValue(DefaultMaximumAutoSizeWidth)]
    [Category("Behavior")]
    [Description("Maximum allowed automatic size of the column")]
    public int MaximumAutoSizeWidth
    {
      get
      {
        return this.maximumAutoSizeWidth;
      }
      set
      {
        // Zero is accepted; negative widths are rejected by ArgumentGuard before the field
        // changes.
        ArgumentGuard.IsTrue(value >= 0, "Value cannot be less than 0");

        this.maximumAutoSizeWidth = value;
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/MouseWheelScrollExtent/*' />
    [DefaultValue(DefaultMouseWheelScrollExtent)]
    [Category("Behavior")]
    [Description("Relative number of items to scroll for a single mouse wheel detent")]
    public float MouseWheelScrollExtent
    {
      get
      {
        return this.mouseWheelScrollExtent;
      }
      set
      {
        ArgumentGuard.IsNumber(value, "Value has to be greater than the double.MinValue");
        // The value must pass ArgumentGuard.IsNumber and then be strictly positive; 0f is
        // rejected, so scrolling by a wheel detent can never be set to no movement.
        ArgumentGuard.IsTrue(value > 0f, "Value has to be greater than 0");

        this.mouseWheelScrollExtent = value;
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/MultiSelect/*' />
    [DefaultValue(true)]
    [Category("Behavior")]
    [Description("Allow multiple items to be selected")]
    public bool MultiSelect
    {
      get
      {
        return this.multiSelect;
      }
      set
      {
        if (this.multiSelect == value)
          return;

        this.multiSelect = value;
        // Turning multi-selection off while several items are selected keeps only the first entry
        // of selectedItems. Turning it on leaves the selection unchanged.
        if (!value && this.SelectedItemKeys.Count > 1)
          this.SelectedItemKeys = new BetterListViewItem[1] { this.selectedItems[0] };
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/ReadOnly/*' />
    [DefaultValue(false)]
    [Category("Behavior")]
    [Description("The control does not accept keyboard and mouse input")]
    public bool ReadOnly
    {
      get
      {
        return this.readOnly;
      }
      set
      {
        if (this.readOnly == value)
          return;

        this.readOnly = value;

        // Read-only mode only changes drawing here: level None with the Draw flag.
        this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
        this.RefreshView();
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/SearchSettings/*' />
    [Category("Behavior")]
    [Description("Keyboard searching options")]
    public BetterListViewSearchSettings SearchSettings
    {
      get
      {
        return this.searchSettings;
      }
      set
      {
        // Stored as given; ShouldSerializeSearchSettings compares it with defaultSearchSettings to
        // decide whether the designer writes it.
        this.searchSettings = value;
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/SearchTimeoutDelay/*' />
    [DefaultValue(DefaultSearchTimeoutDelay)]
    [Category("Behavior")]
    [Description("Period between searches after the user stopped typing (in milliseconds)")]
    public int SearchTimeoutDelay
    {
      get
      {
        return this.searchTimeoutDelay;
      }
      set
      {
        // A delay of 0 passes the guard; only negative values are rejected.
        ArgumentGuard.IsTrue(value >= 0, "Value cannot be less than 0");

        this.searchTimeoutDelay = value;
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/ShowDefaultGroupHeader/*' />
    [DefaultValue(true)]
    [Category("Behavior")]
    [Description("Show header of a default group")]
    public bool ShowDefaultGroupHeader
    {
      get
      {
        return this.showDefaultGroupHeader;
      }
      set
      {
        if (this.showDefaultGroupHeader == value)
          return;

        this.showDefaultGroupHeader = value;

        if (value == false)
        {
          // Hiding the default group header while it holds focus clears the focus, with UserCode
          // as the change mode.
          if (object.ReferenceEquals(this.CurrentFocus.Element, this.defaultGroup))
            this.SetFocusedElement(SelectionTarget.Empty, BetterListViewSelectionChangeMode.UserCode);
        }

        ((IBetterListViewStateElement)this.defaultGroup).SetState(BetterListViewElementState.ClearDirty);

        // The default group's state is cleared first, outside this loop over Groups; every group
        // then gets ClearDirty before the MeasureElements invalidation.
        foreach (BetterListViewGroup group in this.Groups)
          ((IBetterListViewStateElement)group).SetState(BetterListViewElementState.ClearDirty);

        this.Invalidate(BetterListViewInvalidationLevel.MeasureElements, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
        this.RefreshView();
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/ShowEmptyGroups/*' />
    [DefaultValue(false)]
    [Category("Behavior")]
    [Description("Show all groups (including the groups without items)")]
    public bool ShowEmptyGroups
    {
      get
      {
        return this.showEmptyGroups;
      }
      set
      {
        if (this.showEmptyGroups == value)
          return;

        this.showEmptyGroups = value;

        // Unlike the header and expand-button switches, this one invalidates at the Setup level.
        this.Invalidate(BetterListViewInvalidationLevel.Setup, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
        this.RefreshView();
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/ShowGroupExpandButtons/*' />
    [DefaultValue(true)]
    [Category("Behavior")]
    [Description("Show expand buttons on groups")]
    public bool ShowGroupExpandButtons
    {
      get
      {
        return this.showGroupExpandButtons;
      }
      set
      {
        if (this.showGroupExpandButtons == value)
          return;

        this.showGroupExpandButtons = value;

        this.Invalidate(BetterListViewInvalidationLevel.MeasureElements, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
        this.RefreshView();
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/ShowGroups/*' />
    [DefaultValue(false)]
    [Category("Behavior")]
    [Description("Show groups containing items")]
    public bool ShowGroups
    {
      get
      {
        return this.showGroups;
      }
      set
      {
        if (this.showGroups == value)
          return;

        this.showGroups = value;
        // The control itself is enumerated for its items, and each one gets ClearDirty before the
        // Setup invalidation.
        foreach (var item in this)
          ((IBetterListViewStateElement)item).SetState(BetterListViewElementState.ClearDirty);

        this.Invalidate(BetterListViewInvalidationLevel.Setup, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
        this.RefreshView();
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/ShowItemExpandButtons/*' />
    [DefaultValue(true)]
    [Category("Behavior")]
    [Description("Show expand buttons on items")]
    public bool ShowItemExpandButtons
    {
      get
      {
        return this.showItemExpandButtons;
      }
      set
      {
        if (this.showItemExpandButtons == value)
          return;

        this.showItemExpandButtons = value;
        // Items get ClearDirty as in ShowGroups, but the invalidation level here is
        // MeasureElements, not Setup.
        foreach (var item in this)
          ((IBetterListViewStateElement)item).SetState(BetterListViewElementState.ClearDirty);

        this.Invalidate(BetterListViewInvalidationLevel.MeasureElements, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
        this.RefreshView();
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/ShowToolTips/*' />
    [DefaultValue(false)]
    [Category("Behavior")]
    [Description("Show ToolTips on items")]
    public bool ShowToolTips
    {
      get
      {
        return this.showToolTips;
      }
      set
      {
        // Tooltip flags are only stored; none of these setters invalidates or refreshes.
        this.showToolTips = value;
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/ShowToolTipsColumns/*' />
    [DefaultValue(false)]
    [Category("Behavior")]
    [Description("Show ToolTips on column headers")]
    public bool ShowToolTipsColumns
    {
      get
      {
        return this.showToolTipsColumns;
      }
      set
      {
        this.showToolTipsColumns = value;
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/ShowToolTipsGroups/*' />
    [DefaultValue(false)]
    [Category("Behavior")]
    [Description("Show ToolTips on groups")]
    public bool ShowToolTipsGroups
    {
      get
      {
        return this.showToolTipsGroups;
      }
      set
      {
        this.showToolTipsGroups = value;
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/ShowToolTipsSubItems/*' />
    [DefaultValue(false)]
    [Category("Behavior")]
    [Description("Show ToolTips on sub-items")]
    public bool ShowToolTipsSubItems
    {
      get
      {
        return this.showToolTipsSubItems;
      }
      set
      {
        this.showToolTipsSubItems = value;
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/SortVirtual/*' />
    [DefaultValue(false)]
    [Category("Behavior")]
    [Description("Show sorted state, but do not physically sort items")]
    public bool SortVirtual
    {
      get
      {
        return this.sortVirtual;
      }
      set
      {
        if (this.sortVirtual == value)
          return;

        this.sortVirtual = value;
        // Turning virtual sorting off while sortList holds entries calls RebuildSort(false,
        // false). Turning it on, or turning it off with an empty sortList, only stores the flag.
        if (this.sortList.Count > 0 && !value)
          this.RebuildSort(false, false);
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/SubItemFocusBehavior/*' />
    [Category("Behavior")]
    [Description("Sub-item focus rectangle behavior")]
    public BetterListViewSubItemFocusBehavior SubItemFocusBehavior
    {
      get
      {
        return this.subItemFocusBehavior;
      }
      set
      {
        if (this.subItemFocusBehavior == value)
          return;

        this.subItemFocusBehavior = value;

        // A column index of 0 or below means nothing or the item column has focus, so no focus
        // move is needed.
        if (this.CurrentFocus.ColumnIndex <= 0)
          return;

        bool selectItem;
        // Decides whether focus moves back to the item column. None always moves it and All never
        // does. Auto moves it only when the focused item does not allow selecting child items. Any
        // other value throws, after the field has already been assigned.
        switch (this.SubItemFocusBehavior)
        {
          case BetterListViewSubItemFocusBehavior.None: selectItem = true; break;
          case BetterListViewSubItemFocusBehavior.All: selectItem = false; break;
          case BetterListViewSubItemFocusBehavior.Auto: selectItem = !((BetterListViewItem)this.CurrentFocus.Element).AllowSelectChildItems; break;
          default: throw new ApplicationException(string.Format("Unexpected subItemFocusBehavior value {0}", this.SubItemFocusBehavior));
        }

        if (selectItem)
        {
          // Example: focus on column 2 of an item and the setting changes to None. Focus moves to
          // column 0 of the same item, with PropertyChanged as the change mode.
          this.SetFocusedElement(new SelectionTarget((BetterListViewItem)this.CurrentFocus.Element, 0), BetterListViewSelectionChangeMode.PropertyChanged);
          this.RefreshView();
        }
      }
    }

    /// <include file='Help/Documentation.xml' path='BetterListView/Properties/ToolTipOptions/*' />
    [Category("Behavior")]
    [Description("ToolTip appearance and behavior options")]
    public BetterListViewToolTipOptions ToolTipOptions
    {
      get
      {
        return this.toolTipOptions;
      }
      set
      {
        // Stored as given; ShouldSerializeToolTipOptions compares it with
        // BetterListViewToolTipOptions.Default.
        this.toolTipOptions = value;
      }
    }

    /// <summary>
    /// Gets the column header at the right of all columns that can be visible.
    /// </summary>
    /// <value>The bottom column.</value>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public BetterListViewColumnHeader BottomColumn
    {
      get
      {
        // With an empty columnRange there is no column to return, so the result is null; otherwise
        // the header at the range's End index is returned.
        if (this.columnRange.IsEmpty)
          return null;

        return this.columnHeaders[this.columnRange.End];
      }
    }

    #endregion

    #region Methods

    internal void ResetAllowDrop()
    {
      // Goes through the public AllowDrop property. ShouldSerializeAllowDrop reads the allowDrop
      // field directly, so what is serialized is the user's own setting, not base.AllowDrop as
      // widened by RefreshAllowDrop.
      this.AllowDrop = false;
    }

    internal bool ShouldSerializeAllowDrop()
    {
      return this.allowDrop;
    }

    void RefreshAllowDrop()
    {
      // base.AllowDrop combines both sources. Example: allowDrop false with ItemReorderMode not
      // Disabled gives true; only allowDrop false with reordering Disabled gives false.
      base.AllowDrop = this.allowDrop || this.ItemReorderMode != BetterListViewItemReorderMode.Disabled;
    }

    private void ResetActivation()
    {
      // Each Reset method here assigns the same value that its matching ShouldSerialize method
      // below treats as the default. The Windows Forms designer finds these pairs by name.
      this.Activation = ItemActivation.Standard;
    }

    private void ResetAllowedDragEffects()
    {
      this.AllowedDragEffects = DragDropEffects.Move | DragDropEffects.Scroll;
    }

    private void ResetCollapsedItemUnselection()
    {
      this.CollapsedItemUnselection = BetterListViewUnselectionBehavior.SelectParent;
    }

    private void ResetColumnReorderMode()
    {
      this.ColumnReorderMode = BetterListViewColumnReorderMode.Disabled;
    }

    private void ResetColumns()
    {
      // Resetting a collection property clears it in place; its ShouldSerialize method treats a
      // count of 0 as the default.
      this.Columns.Clear();
    }

    private void ResetContextMenuStripPlacement()
    {
      this.ContextMenuStripPlacement = BetterListViewContextMenuPlacement.Default;
    }

    private void ResetGroupHeaderBehavior()
    {
      this.GroupHeaderBehavior = BetterListViewGroupHeaderBehavior.All;
    }

    private void ResetGroups()
    {
      this.Groups.Clear();
    }

    private void ResetHideSelectionMode()
    {
      this.HideSelectionMode = BetterListViewHideSelectionMode.Hide;
    }

    private void ResetItemDropDisplayExternal()
    {
      // Highlight is also what the setter stores for Default, so resetting and assigning Default
      // leave the same stored value.
      this.ItemDropDisplayExternal = BetterListViewDragDropDisplay.Highlight;
    }

    private void ResetItemDropDisplayInternal()
    {
      // InsertionMark matches the setter's mapping of Default for internal drops.
      this.ItemDropDisplayInternal = BetterListViewDragDropDisplay.InsertionMark;
    }

    private void ResetItemReorderMode()
    {
      this.ItemReorderMode = BetterListViewItemReorderMode.Disabled;
    }

    private void ResetItemReorderOptions()
    {
      this.ItemReorderOptions = BetterListViewItemReorderOptions.None;
    }

    private void ResetItems()
    {
      this.Items.Clear();
    }

    private void ResetLabelEditActivation()
    {
      this.LabelEditActivation = BetterListViewLabelEditActivation.Default;
    }

    private void ResetLabelEditModeItems()
    {
      this.LabelEditModeItems = BetterListViewLabelEditMode.None;
    }

    private void ResetLabelEditModeSubItems()
    {
      this.LabelEditModeSubItems = BetterListViewLabelEditMode.None;
    }

    private void ResetSearchSettings()
    {
      // Restores defaultSearchSettings, the same value ShouldSerializeSearchSettings compares
      // against.
      this.SearchSettings = defaultSearchSettings;
    }

    private void ResetSubItemFocusBehavior()
    {
      this.SubItemFocusBehavior = BetterListViewSubItemFocusBehavior.Auto;
    }

    private void ResetToolTipOptions()
    {
      this.ToolTipOptions = BetterListViewToolTipOptions.Default;
    }

    /// <summary>
    /// Each ShouldSerialize method returns true only when the current value differs from what its
    /// Reset method assigns, so values left at their defaults are not written out by the designer.
    /// </summary>
    private bool ShouldSerializeActivation()
    {
      return this.Activation != ItemActivation.Standard;
    }

    private bool ShouldSerializeAllowedDragEffects()
    {
      return this.AllowedDragEffects != (DragDropEffects.Move | DragDropEffects.Scroll);
    }

    private bool ShouldSerializeCollapsedItemUnselection()
    {
      return this.CollapsedItemUnselection != BetterListViewUnselectionBehavior.SelectParent;
    }

    private bool ShouldSerializeColumnReorderMode()
    {
      return this.ColumnReorderMode != BetterListViewColumnReorderMode.Disabled;
    }

    /// <summary>
    /// Based on count only: any column at all makes the collection serializable.
    /// </summary>
    private bool ShouldSerializeColumns()
    {
      return this.Columns.Count != 0;
    }

    private bool ShouldSerializeContextMenuStripPlacement()
    {
      return this.ContextMenuStripPlacement != BetterListViewContextMenuPlacement.Default;
    }

    private bool ShouldSerializeGroupHeaderBehavior()
    {
      return this.GroupHeaderBehavior != BetterListViewGroupHeaderBehavior.All;
    }

    private bool ShouldSerializeGroups()
    {
      return this.Groups.Count != 0;
    }

    private bool ShouldSerializeHideSelectionMode()
    {
      return this.HideSelectionMode != BetterListViewHideSelectionMode.Hide;
    }

    private bool ShouldSerializeItemDropDisplayExternal()
    {
      // Because the setter stores Default as Highlight, a property assigned Default reports false
      // here.
      return this.ItemDropDisplayExternal != BetterListViewDragDropDisplay.Highlight;
    }

    private bool ShouldSerializeItemDropDisplayInternal()
    {
      return this.ItemDropDisplayInternal != BetterListViewDragDropDisplay.InsertionMark;
    }

    private bool ShouldSerializeItemReorderMode()
    {
      return this.ItemReorderMode != BetterListViewItemReorderMode.Disabled;
    }

    private bool ShouldSerializeItemReorderOptions()
    {
      return this.ItemReorderOptions != BetterListViewItemReorderOptions.None;
    }

    private bool ShouldSerializeItems()
    {
      return this.Items.Count != 0;
    }

    private bool ShouldSerializeLabelEditActivation()
    {
      return this.LabelEditActivation != BetterListViewLabelEditActivation.Default;
    }

    private bool ShouldSerializeLabelEditModeItems()
    {
      return this.LabelEditModeItems != BetterListViewLabelEditMode.None;
    }

    private bool ShouldSerializeLabelEditModeSubItems()
    {
      return this.LabelEditModeSubItems != BetterListViewLabelEditMode.None;
    }

    private bool ShouldSerializeSearchSettings()
    {
      // Uses the != operator between the current settings and defaultSearchSettings.
      return this.SearchSettings != defaultSearchSettings;
    }

    private bool ShouldSerializeSubItemFocusBehavior()
    {
      // Auto is the default, matching ResetSubItemFocusBehavior.
      return this.SubItemFocusBehavior != BetterListViewSubItemFocusBehavior.Auto;
    }

    private bool ShouldSerializeToolTipOptions()
    {
      return this.ToolTipOptions != BetterListViewToolTipOptions.Default;
    }

    #endregion
  }
}
