/*
 * Declares the defaults and the working state of a partial list control built on
 * BetterListViewBase, covering binding, layout, selection, sorting, drag and drop, label editing
 * and appearance, together with its constructor and a few actions. The constructor builds the
 * column, group and item collections and links each back to this control through OwnerControl,
 * then runs the initializers inside one BeginUpdate/EndUpdate pair. ReorderColumns moves a header
 * and then either rebuilds from the bound data source or shifts the matching sub-items of the
 * items, and it rewrites the sort list so sorting follows the moved headers. DoDefaultAction turns
 * a header click into column events plus a sort, a toggle, an added sort column or an unsort,
 * chosen by header style, modifier keys and mouse button. Contains decides membership from the
 * OwnerControl link that the constructor sets up.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
    [Docking(DockingBehavior.Ask)]
    [Description("Ultimate ListView control replacement")]
    [Designer(typeof(BetterListViewDesigner))]
    [DefaultEvent("SelectedIndexChanged")]
    [LicenseProvider(typeof(BetterListViewLicenseProvider))]
    [DefaultProperty("Items")]
    [DefaultBindingProperty("SelectedValue")]
    [ToolboxItem(true)]
    [ToolboxItemFilter("System.Windows.Forms")]
    [ToolboxBitmap(typeof(BetterListView), "Resources.BetterListView.bmp")]
    [LookupBindingProperties("DataSource", "DisplayMember", "ValueMember", "SelectedValue")]
    public partial class BetterListView : BetterListViewBase, IEnumerable<BetterListViewItem>
    {
        #region Constants

        /// <summary>
        /// Default values for the control's settings; the matching fields further down start from
        /// these values, some of them through the constant itself.
        /// </summary>
        private const string DefaultName = "Default";
        private const int DefaultColumnWidth = 120;

        public const int DefaultIndent = -1;

        private const ContentAlignment DefaultBackgroundImageAlignment = ContentAlignment.BottomRight;
        private const byte DefaultBackgroundImageOpacity = 255;
        private const BetterListViewCheckBoxes DefaultCheckBoxes = BetterListViewCheckBoxes.Hide;
        private const bool DefaultCheckBoxesAlign = true;
        private const BetterListViewColumnHeaderDisplayMode DefaultHeaderDisplayMode = BetterListViewColumnHeaderDisplayMode.ShowDetails;
        private const bool DefaultFullRowSelect = true;
        private const BetterListViewGridLines DefaultGridLines = BetterListViewGridLines.Vertical;
        private const BetterListViewScrollBarDisplayMode DefaultScrollBarMode = BetterListViewScrollBarDisplayMode.ShowIfNeeded;
        private const BetterListViewSortedColumnsRowsHighlight DefaultSortedHighlight = BetterListViewSortedColumnsRowsHighlight.ShowMultiColumnOnly;
        private const BetterListViewView DefaultView = BetterListViewView.Details;
        private const ItemActivation DefaultItemActivation = ItemActivation.Standard;
        private const bool DefaultAllowAutoScroll = true;
        private const bool DefaultAllowAutoToolTips = true;
        private const bool DefaultAllowAutoToolTipsColumns = true;
        private const bool DefaultAllowAutoToolTipsGroups = true;
        private const bool DefaultAllowAutoToolTipsSubItems = true;
        private const DragDropEffects DefaultDragEffects = DragDropEffects.Move | DragDropEffects.Scroll;
        private const bool DefaultAllowDrag = false;
        private const bool DefaultAllowDrop = false;
        private const bool DefaultAllowMultiColumnSorting = true;
        private const int DefaultAutoExpandDelay = 1000;
        private const bool DefaultCircularSelection = false;
        private const BetterListViewUnselectionBehavior DefaultUnselectionBehavior = BetterListViewUnselectionBehavior.SelectParent;
        private const BetterListViewColumnReorderMode DefaultColumnReorderMode = BetterListViewColumnReorderMode.Disabled;
        private const bool DefaultDragSelectionInversion = false;
        private const BetterListViewGroupHeaderBehavior DefaultGroupHeaderBehavior = BetterListViewGroupHeaderBehavior.All;
        private const bool DefaultGroupItemCheck = true;
        private const BetterListViewHeaderStyle DefaultHeaderStyle = BetterListViewHeaderStyle.Clickable;
        private const bool DefaultHeaderClickable = true;
        private const BetterListViewHideSelectionMode DefaultHideSelectionMode = BetterListViewHideSelectionMode.Hide;
        private const BetterListViewDragDropDisplay DefaultItemDropDisplayExternal = BetterListViewDragDropDisplay.Highlight;
        private const BetterListViewDragDropDisplay DefaultItemDropDisplayInternal = BetterListViewDragDropDisplay.InsertionMark;
        private const BetterListViewItemReorderMode DefaultItemReorderMode = BetterListViewItemReorderMode.Disabled;
        private const BetterListViewItemReorderOptions DefaultItemReorderOptions = BetterListViewItemReorderOptions.None;
        private const bool DefaultLabelEditDefaultAccept = true;
        private const BetterListViewLabelEditMode DefaultLabelEditModeItems = BetterListViewLabelEditMode.None;
        private const BetterListViewLabelEditMode DefaultLabelEditModeSubItems = BetterListViewLabelEditMode.None;
        private const int DefaultMaximumAutoSizeWidth = 1024;
        private const float DefaultMouseWheelScrollExtent = 2F;
        private const bool DefaultMultiSelect = true;
        private const bool DefaultReadOnly = false;
        private const int DefaultSearchTimeoutDelay = 1000;
        private const bool DefaultShowDefaultGroupHeader = true;
        private const bool DefaultShowEmptyGroups = false;
        private const bool DefaultShowGroupExpandButtons = true;
        private const bool DefaultShowGroups = false;
        private const bool DefaultShowItemExpandButtons = true;
        private const bool DefaultShowToolTips = false;
        private const bool DefaultShowToolTipsColumns = false;
        private const bool DefaultShowToolTipsGroups = false;
        private const bool DefaultShowToolTipsSubItems = false;
        private const bool DefaultSortVirtual = false;
        private const BetterListViewSubItemFocusBehavior DefaultSubItemFocusBehavior = BetterListViewSubItemFocusBehavior.Auto;
        private const bool DefaultShowEmptyText = false;
        private const bool DefaultShowGridLinesAlways = true;
        private const bool DefaultMultiSelectWrap = false;
        private const BetterListViewHotTracking DefaultHotTracking = BetterListViewHotTracking.AllHot;
        private const int DefaultSearchDelay = 1000;
        private const bool DefaultOptimizedInvalidation = true;
        private const bool DefaultSmoothScroll = true;
        private const bool DefaultSortOnCollectionChange = true;

        #endregion
        #region Private state

        // Data binding
        private CurrencyManager currencyManager;
        /// <summary>
        /// Starts with a single entry that has an empty binding path, so the array is never empty
        /// before binding sets it.
        /// </summary>
        private BindingMemberInfo[] bindingMemberInfos = new BindingMemberInfo[] { new BindingMemberInfo(string.Empty) };
        private bool bindingInProgress;
        private bool isBindingContextReady;
        private bool isInitializedHandlerAdded;
        private bool dataSyncInProgress;

        private Timer dragExpandTimer;

        /// <summary>
        /// Keeps one image list per view mode, so each view can have its own list.
        /// </summary>
        private readonly Dictionary<BetterListViewView, ImageList> imageListsByView = new Dictionary<BetterListViewView, ImageList>();

        private bool focusRectangleVisible;

        // Event handlers
        private BetterListViewCheckAutoExpandEventHandler checkAutoExpandHandler;
        private BetterListViewCheckItemReorderEventHandler checkItemReorderHandler;
        private BetterListViewColumnClickEventHandler columnClickHandler;
        private BetterListViewColumnClickedEventHandler columnClickedHandler;
        private BetterListViewColumnReorderEventHandler columnReorderHandler;
        private BetterListViewColumnReorderedEventHandler columnReorderedHandler;
        private BetterListViewGroupCollapseEventHandler groupCollapseHandler;
        private BetterListViewGroupExpandEventHandler groupExpandHandler;
        private BetterListViewHitTestChangedEventHandler hitTestChangedHandler;
        private BetterListViewItemActivateEventHandler itemActivateHandler;
        private BetterListViewItemCheckEventHandler itemCheckHandler;
        private BetterListViewItemCheckedEventHandler itemCheckedHandler;
        private BetterListViewItemCollapseEventHandler itemCollapseHandler;
        private BetterListViewItemExpandEventHandler itemExpandHandler;
        private BetterListViewItemReorderEventHandler itemReorderHandler;
        private BetterListViewItemReorderEventHandler itemReorderedHandler;
        private BetterListViewItemSearchEventHandler itemSearchHandler;
        private BetterListViewRequestEmbeddedControlEventHandler requestEmbeddedControlHandler;
        private BetterListViewDrawBackgroundEventHandler drawBackgroundHandler;
        private BetterListViewDrawColumnHeaderEventHandler drawColumnHeaderHandler;
        private BetterListViewDrawColumnHeaderBackgroundEventHandler drawColumnHeaderBackgroundHandler;
        private BetterListViewDrawDragSelectionEventHandler drawDragSelectionHandler;
        private BetterListViewDrawGroupEventHandler drawGroupHandler;
        private BetterListViewDrawGroupBackgroundEventHandler drawGroupBackgroundHandler;
        private BetterListViewDrawInsertionMarkEventHandler drawInsertionMarkHandler;
        private BetterListViewDrawItemEventHandler drawItemHandler;
        private BetterListViewDrawItemBackgroundEventHandler drawItemBackgroundHandler;
        private BetterListViewFormatItemEventHandler formatItemHandler;
        private BetterListViewAfterItemSortEventHandler afterItemSortHandler;
        private BetterListViewLabelEditEventHandler afterLabelEditHandler;
        private BetterListViewLabelEditCancelEventHandler afterLabelEditCancelHandler;
        private BetterListViewAfterLabelEditEmbeddedControlEventHandler afterLabelEditEmbeddedControlHandler;
        private CancelEventHandler beforeDragSelectionHandler;
        private BetterListViewBeforeItemSortEventHandler beforeItemSortHandler;
        private BetterListViewLabelEditCancelEventHandler beforeLabelEditHandler;
        private BetterListViewCheckedItemsChangedEventHandler checkedItemsChangedHandler;
        private DrawToolTipEventHandler drawToolTipHandler;
        private BetterListViewFocusedItemChangedEventHandler focusedItemChangedHandler;
        private BetterListViewItemSelectionChangedEventHandler itemSelectionChangedHandler;
        private PopupEventHandler popupToolTipHandler;
        private EventHandler selectedIndexChangedHandler;
        private BetterListViewSelectedItemsChangedEventHandler selectedItemsChangedHandler;
        private EventHandler dataSourceChangedHandler;
        private EventHandler displayMemberChangedHandler;
        private BetterListViewBeforeDragEventHandler beforeDragHandler;
        private BetterListViewDragDropEffectSettingEventHandler dragDropEffectSettingHandler;
        private BetterListViewDragDropExceptionEventHandler dragDropExceptionHandler;
        private BetterListViewItemDragEventHandler itemDragHandler;
        private BetterListViewItemDropEventHandler itemDropHandler;
        private BetterListViewItemMouseHoverEventHandler itemMouseHoverHandler;
        private BetterListViewColumnWidthChangedEventHandler columnWidthChangedHandler;
        private BetterListViewColumnWidthChangingEventHandler columnWidthChangingHandler;
        private BetterListViewViewChangedEventHandler viewChangedHandler;

        private BetterListViewGroup defaultGroup;
        private Timer labelEditTimer;
        private EventHandler onEmbeddedControlLeave;
        private EventHandler onEmbeddedControlLostFocus;
        private EventHandler onEmbeddedRequestAccept;
        private EventHandler onEmbeddedRequestCancel;

        // Layout
        private SortedDictionary<BetterListViewViewInternal, BetterListViewLayoutGroups> layoutGroupsByView = new SortedDictionary<BetterListViewViewInternal, BetterListViewLayoutGroups>();
        private SortedDictionary<BetterListViewViewInternal, BetterListViewLayoutItems> layoutItemsByView = new SortedDictionary<BetterListViewViewInternal, BetterListViewLayoutItems>();

        /// <summary>
        /// These start as empty read-only lists instead of null, so code that reads them before the
        /// first layout pass gets zero elements.
        /// </summary>
        private ReadOnlyCollection<BetterListViewColumnHeader> columnHeaders = new ReadOnlyCollection<BetterListViewColumnHeader>(new BetterListViewColumnHeader[0]);
        private ReadOnlyCollection<BetterListViewGroup> groups = new ReadOnlyCollection<BetterListViewGroup>(new BetterListViewGroup[0]);
        private ReadOnlyCollection<BetterListViewItem> visibleItems = new ReadOnlyCollection<BetterListViewItem>(new BetterListViewItem[0]);
        private ReadOnlyCollection<BetterListViewItem> selectableItems = new ReadOnlyCollection<BetterListViewItem>(new BetterListViewItem[0]);

        private LayoutMetrics itemLayout = LayoutMetrics.Empty;

        /// <summary>
        /// Starts with one entry of zero, so the list has an offset for the first level before any
        /// layout is computed.
        /// </summary>
        private ReadOnlyCollection<int> levelOffsets = new ReadOnlyCollection<int>(new int[1]);
        private LayoutMetrics layoutMetrics;

        private LayoutExtent columnsExtent;
        private LayoutExtent contentExtent;

        private bool expandButtonsEnabled;
        private Size minimumItemSize;

        /// <summary>
        /// All four ranges start as AnchorState.Empty, meaning no anchor is set for columns,
        /// groups, items or selectable items.
        /// </summary>
        private AnchorState columnRange = AnchorState.Empty;
        private AnchorState groupRange = AnchorState.Empty;
        private AnchorState itemRange = AnchorState.Empty;
        private AnchorState selectableItemRange = AnchorState.Empty;

        /// <summary>
        /// These cached collections stay null until they are assigned; code reading them has to
        /// allow for null.
        /// </summary>
        private ReadOnlyCollection<BetterListViewColumnHeader> cachedColumnHeaders;
        private ReadOnlyCollection<BetterListViewGroup> cachedGroups;
        private ReadOnlyCollection<BetterListViewItem> cachedItems;

        private bool isThumbTracking;

        // Hit test of the last mouse press
        private BetterListViewHitTestInfo mouseDownHitTestInfo = BetterListViewHitTestInfo.Empty;

        // Double-click tracking
        private DateTime lastClickTime = DateTime.MinValue;
        private bool isDoubleClick;

        // Appearance
        private static readonly Color defaultColorColumnResizeLine;
        private static readonly Color defaultColorGridLines;
        private static readonly Color defaultColorSearchHighlight;
        private static readonly Color defaultColorSearchHighlightBorder;
        private static readonly Color defaultColorSearchHighlightText;
        private static readonly Color defaultColorSortedColumn;

        private ContentAlignment backgroundImageAlignment = DefaultBackgroundImageAlignment;
        private byte backgroundImageOpacity = DefaultBackgroundImageOpacity;

        private BetterListViewCheckBoxes checkBoxes;

        private bool checkBoxesAlign = DefaultCheckBoxesAlign;

        /// <summary>
        /// Instance colors take the class-wide defaults at construction, and each control can then
        /// change its own copy.
        /// </summary>
        private Color colorColumnResizeLine = defaultColorColumnResizeLine;
        private Color colorGridLines = defaultColorGridLines;

        private Color insertionMarkColor = BetterListViewInsertionMark.Empty.Color;

        private Color colorSearchHighlight = defaultColorSearchHighlight;
        private Color colorSearchHighlightBorder = defaultColorSearchHighlightBorder;
        private Color colorSearchHighlightText = defaultColorSearchHighlightText;
        private Color colorSortedColumn = defaultColorSortedColumn;

        private BetterListViewColumnHeaderDisplayMode headerDisplayMode = DefaultHeaderDisplayMode;

        private BetterListViewEmptyText emptyText = BetterListViewEmptyText.Empty;
        private Font fontColumns;
        private Font fontGroups;
        private Color foreColorColumns = Color.Empty;
        private Color groupForeColor = Color.Empty;

        private bool fullRowSelect = DefaultFullRowSelect;

        private BetterListViewGridLines gridLines = DefaultGridLines;

        private BetterListViewScrollBarDisplayMode hScrollBarDisplayMode = DefaultScrollBarMode;

        /// <summary>
        /// Scroll bar sizes are read from the system metrics when the control is constructed.
        /// </summary>
        private int horizontalScrollBarHeight = SystemInformation.HorizontalScrollBarHeight;
        /// <summary>
        /// DefaultIndent (-1) means the default indent; zero or more is the indent in pixels.
        /// </summary>
        private int indent = DefaultIndent;

        private BetterListViewSortedColumnsRowsHighlight sortedRowsHighlight = DefaultSortedHighlight;

        private BetterListViewToolTipInfo toolTipInfo = BetterListViewToolTipInfo.Empty;

        private BetterListViewScrollBarDisplayMode vScrollBarDisplayMode = DefaultScrollBarMode;

        private BetterListViewView view = DefaultView;

        private int verticalScrollBarWidth = SystemInformation.VerticalScrollBarWidth;

        // Behavior
        private static readonly BetterListViewSearchSettings defaultSearchSettings;

        /// <summary>
        /// Set from a literal equal to DefaultItemActivation rather than from the constant, so
        /// changing the constant alone leaves this field as it is. The same holds for the literal
        /// initializers of the flags and effects below.
        /// </summary>
        private ItemActivation itemActivation = ItemActivation.Standard;

        private bool allowAutoScroll = true;
        private bool allowAutoToolTips = true;
        private bool allowAutoToolTipsColumns = true;
        private bool allowAutoToolTipsGroups = true;
        private bool allowAutoToolTipsSubItems = true;
        private bool allowDrag;
        private bool allowDrop;
        private bool allowMultiColumnSorting = true;

        private DragDropEffects dragEffects = DragDropEffects.Move | DragDropEffects.Scroll;

        private int autoExpandDelay = DefaultAutoExpandDelay;

        private bool circularSelection;

        /// <summary>
        /// Like itemActivation, this field and several flags below are set from literals that equal
        /// their Default constants.
        /// </summary>
        private BetterListViewUnselectionBehavior unselectionBehavior = BetterListViewUnselectionBehavior.SelectParent;

        private BetterListViewColumnReorderMode columnReorderMode;

        // Columns
        private readonly BetterListViewColumnHeaderCollection columnHeaderCollection;

        // Context menus
        private ContextMenuStrip contextMenu;

        private BetterListViewContextMenuPlacement contextMenuPlacement;

        private ContextMenuStrip contextMenuStripColumns;
        private ContextMenuStrip contextMenuStripGroups;
        private ContextMenuStrip contextMenuStripItems;

        // Groups
        private bool dragSelectionInversion;

        private BetterListViewGroupHeaderBehavior groupHeaderBehavior = DefaultGroupHeaderBehavior;
        private bool groupItemCheck = true;

        private readonly BetterListViewGroupCollection groupCollection;

        // Headers
        private BetterListViewHeaderStyle headerStyle = DefaultHeaderStyle;

        // Selection
        private BetterListViewHideSelectionMode hideSelectionMode;

        // Image lists
        private ImageList columnImageList;
        private ImageList groupImageList;

        // Drag and drop
        private BetterListViewDragDropDisplay itemDropDisplayExternal = BetterListViewDragDropDisplay.Highlight;
        private BetterListViewDragDropDisplay itemDropDisplayInternal = BetterListViewDragDropDisplay.InsertionMark;

        private BetterListViewItemReorderMode itemReorderMode;
        private BetterListViewItemReorderOptions itemReorderOptions;

        // Items
        private readonly BetterListViewItemCollection itemCollection;

        // Label editing
        private BetterListViewLabelEditActivation labelEditActivation;

        private bool labelEditDefaultAccept = true;

        private BetterListViewLabelEditMode labelEditModeItems;
        private BetterListViewLabelEditMode labelEditModeSubItems;

        // Scrolling and insertion mark
        private int maximumAutoSizeWidth = DefaultMaximumAutoSizeWidth;
        private float mouseWheelScrollExtent = DefaultMouseWheelScrollExtent;

        private bool multiSelect = true;

        private bool readOnly;

        // Searching
        private BetterListViewSearchSettings searchSettings = defaultSearchSettings;

        private int searchTimeoutDelay = DefaultSearchTimeoutDelay;

        private bool showDefaultGroupHeader = true;
        private bool showEmptyGroups;
        private bool showGroupExpandButtons = true;
        private bool showGroups;
        private bool showItemExpandButtons = true;
        private bool showToolTips;
        private bool showToolTipsColumns;
        private bool showToolTipsGroups;
        private bool showToolTipsSubItems;
        private bool sortVirtual;

        private BetterListViewSubItemFocusBehavior subItemFocusBehavior = BetterListViewSubItemFocusBehavior.Auto;

        private BetterListViewToolTipOptions toolTipOptions = BetterListViewToolTipOptions.Default;

        private Cursor cursor = Cursors.Default;
        private BetterListViewInsertionMark insertionMark = BetterListViewInsertionMark.Empty;

        // Sorting
        private BetterListViewItemComparer itemComparer = new BetterListViewItemComparer();

        /// <summary>
        /// Holds column indices paired with sort order; ReorderColumns rebuilds it after a move,
        /// because a stored index would otherwise point at whatever column took the old position.
        /// </summary>
        private BetterListViewSortList sortList = new BetterListViewSortList();

        private bool dataBindColumns;

        private bool dataBindPosition = true;

        // Data bindings
        private object dataSource;
        /// <summary>
        /// Display and value members start with an empty binding path until a member is set.
        /// </summary>
        private BindingMemberInfo displayMemberInfo = new BindingMemberInfo(string.Empty);
        private BindingMemberInfo valueMemberInfo = new BindingMemberInfo(string.Empty);

        private bool autoSizeItemsInDetailsView;

        private BetterListViewHotTracking hotTracking = BetterListViewHotTracking.AllHot;

        private int maximumToolTipTextLength = 1000;

        private bool optimizedInvalidation = true;
        private bool smoothScroll = true;
        private bool sortOnCollectionChange = true;

        private string searchText = string.Empty;
        private DateTime lastSearchKeyTime = DateTime.MinValue;

        private BetterListViewSelectedIndexCollection selectedIndices;
        private BetterListViewSelectedItemCollection selectedItems;

        private BetterListViewCheckedIndexCollection checkedIndices;
        private BetterListViewCheckedItemCollection checkedItems;

        private InteractionState interactionState = InteractionState.Empty;

        private SelectionSnapshot currentSelection = SelectionSnapshot.Empty;
        private SelectionTarget focusedElement = SelectionTarget.Empty;

        private BetterListViewHitTestInfo hitTestResult = BetterListViewHitTestInfo.Empty;

        private int selectionChangedSuspendCount;
        private int sortSuspendCount;

        // Postponed calls
        private readonly Dictionary<BetterListViewPostponedCallType, PostponedCall> postponedCalls = new Dictionary<BetterListViewPostponedCallType, PostponedCall>(Enum.GetNames(typeof(BetterListViewPostponedCallType)).Length);

        private ToolTip toolTip;

        #endregion

        /// <summary>
        /// Constructs the control with updates paused, so the collection setup and the initializers
        /// below all run inside one BeginUpdate/EndUpdate pair.
        /// </summary>
        public BetterListView()
        {
            try
            {
                BeginUpdate();

                // The three collections are created here, before anything else, because they are
                // readonly fields and can only be assigned in the constructor.
                this.columnHeaderCollection = new BetterListViewColumnHeaderCollection(true);
                this.groupCollection = new BetterListViewGroupCollection(true);
                this.itemCollection = new BetterListViewItemCollection(true);

                // Each collection points back to this control; Contains at the end of the file
                // compares against this link by reference to recognize its own elements.
                this.columnHeaderCollection.OwnerControl = this;
                this.groupCollection.OwnerControl = this;
                this.itemCollection.OwnerControl = this;

                // Under WinForms rules, with CausesValidation false, moving focus into this
                // control does not raise validation on the control that had focus before.
                CausesValidation = false;

                ControlInitializer.Initialize(this);

                // The initializers run one after another while updates are paused by the
                // BeginUpdate above.
                InitializeDragExpandTimer();
                InitializeDefaults();
                InitializeLayouts();
                InitializeEventHandlers();
                CreateSelectionCollections();
                InitializeToolTip();

                // A single handler instance is shared by both scroll bars, so either one receiving
                // focus is handled by OnScrollBarGotFocus.
                EventHandler scrollBarGotFocusHandler = new EventHandler(OnScrollBarGotFocus);
                HScrollBar.GotFocus += scrollBarGotFocusHandler;
                VScrollBar.GotFocus += scrollBarGotFocusHandler;
            }
            finally
            {
                // Runs in finally so the BeginUpdate at the top is balanced even when an
                // initializer throws.
                EndUpdate(true);
            }
        }

        #region AccessibilityInstance

        protected override void AccessibilityInitialize()
        {
            // The base runs first, so the name, description and role set here replace any values
            // the base assigned.
            base.AccessibilityInitialize();

            AccessibleDefaultActionDescription = String.Empty;
            AccessibleDescription = ResourceStrings.Get(27757);
            AccessibleName = ResourceStrings.Get(27730);
            // The control reports itself as a list to accessibility clients; the description and
            // name come from the resource table.
            AccessibleRole = AccessibleRole.List;
        }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new AccessibilityHelper(this);
        }

        /// <summary>
        /// The object id is passed straight through as the child index of the control's
        /// accessibility object.
        /// </summary>
        protected override AccessibleObject GetAccessibilityObjectById(int objectId)
        {
            return AccessibilityObject.GetChild(objectId);
        }

        #endregion
        #region Actions

        /// <summary>Reorders the columns.</summary>
        /// <param name="indexSource">Index of column to move.</param>
        /// <param name="indexTarget">Index of position to move the column to.</param>
        public void ReorderColumns(int indexSource, int indexTarget)
        {
            // Uses ReorderItems only, so both indices refer to the Columns collection and the
            // items' sub-items move together with the header.
            ReorderColumns(indexSource, indexTarget, BetterListViewColumnReorderOptions.ReorderItems);
        }

        /// <summary>Reorders the columns.</summary>
        /// <param name="indexSource">Index of column to move.</param>
        /// <param name="indexTarget">Index of position to move the column to.</param>
        /// <param name="columnReorderOptions">Additional options to consider during column reordering.</param>
        public void ReorderColumns(int indexSource, int indexTarget, BetterListViewColumnReorderOptions columnReorderOptions)
        {
            // Each option is tested as a bit flag, so both VisibleIndices and ReorderItems can
            // apply in the same call.
            bool visibleIndices = ((columnReorderOptions & BetterListViewColumnReorderOptions.VisibleIndices) == BetterListViewColumnReorderOptions.VisibleIndices);
            bool reorderItems = ((columnReorderOptions & BetterListViewColumnReorderOptions.ReorderItems) == BetterListViewColumnReorderOptions.ReorderItems);

            // Reordering is refused while DataBindColumns is set, and also when the control has no
            // columns.
            ArgumentGuard.CheckFalse(DataBindColumns, ResourceStrings.Get(19884), ResourceStrings.Get(19868));
            ArgumentGuard.Assert(Columns.Count != 0, ResourceStrings.Get(19833));

            if (visibleIndices)
            {
                // In the visible-index path the source must be an existing position in
                // columnHeaders, while the target may equal its count to mean "after the last
                // one".
                ArgumentGuard.Assert(this.columnHeaders.Count != 0, ResourceStrings.Get(19796));
                ArgumentGuard.Range(indexSource, 0, this.columnHeaders.Count - 1, ResourceStrings.Get(19762));
                ArgumentGuard.Range(indexTarget, 0, this.columnHeaders.Count, ResourceStrings.Get(19750));

                // Converts positions in columnHeaders into indices in Columns through each
                // header's Index; a target equal to the count becomes Columns.Count, the end of
                // the full list.
                indexSource = this.columnHeaders[indexSource].Index;
                indexTarget = indexTarget == this.columnHeaders.Count ? Columns.Count : this.columnHeaders[indexTarget].Index;
            }

            // The range checks run again on the Columns indices, so they cover both the direct
            // path and the translated visible-index path.
            ArgumentGuard.Assert(Columns.Count != 0, ResourceStrings.Get(19833));
            ArgumentGuard.Range(indexSource, 0, Columns.Count - 1, ResourceStrings.Get(19762));
            ArgumentGuard.Range(indexTarget, 0, Columns.Count, ResourceStrings.Get(19750));

            // indexTarget is an insertion point before that position, so targets equal to
            // indexSource or indexSource + 1 leave the column where it is. For example, source 2
            // with target 3 inserts right after column 2, which is its current place.
            if (indexSource == indexTarget || indexSource == indexTarget - 1) return;

            // Sub-items are padded up to the larger index plus one. Moving source 1 to target 4
            // gives columnCountNew 5 and indexTargetNew 3, because removing position 1 first
            // shifts later positions down by one. Moving source 4 to target 1 keeps indexTargetNew
            // 1.
            int columnCountNew = Math.Max(indexSource, indexTarget) + 1;
            int indexTargetNew = indexTarget < indexSource ? indexTarget : indexTarget - 1;

            // The argument checks above throw before BeginUpdate, so a rejected call leaves the
            // update state alone, and finally runs EndUpdate after any failure inside.
            try
            {
                // Pause any layout updates
                BeginUpdate();

                // Remember sorted column indices, if reordering will be required
                List<KeyValuePair<BetterListViewColumnHeader, bool>> sortedColumns = null;
                // Sort entries store column indices, which the move changes, so each entry's
                // header object and its ascending flag are captured before the move and turned
                // back into indices afterwards.
                if (reorderItems)
                {
                    sortedColumns = new List<KeyValuePair<BetterListViewColumnHeader, bool>>();
                    foreach (BetterListViewSortInfo sortInfo in this.sortList)
                        sortedColumns.Add(new KeyValuePair<BetterListViewColumnHeader, bool>(Columns[sortInfo.ColumnIndex], sortInfo.OrderAscending));
                }

                // Move the column
                BetterListViewColumnHeader column = Columns[indexSource];
                // The header is removed before it is inserted, which is why the insertion uses
                // indexTargetNew rather than indexTarget.
                Columns.RemoveAt(indexSource);
                Columns.Insert(indexTargetNew, column);

                if (reorderItems)
                {
                    // With a data source, the items are regenerated through UpdateDataSource
                    // instead of having their sub-items moved by hand.
                    if (this.dataSource != null)
                        this.UpdateDataSource(this.dataSource, this.displayMemberInfo, true);
                    else
                    {
                        // The list starts with the top-level item, and CollectItems adds further
                        // items to it, so each collected item gets the same sub-item move.
                        foreach (BetterListViewItem item in this.Items)
                        {
                            List<BetterListViewItem> itemInternalCurrent = new List<BetterListViewItem>(new BetterListViewItem[] { item });
                            item.CollectItems(true, ref itemInternalCurrent);

                            // Items with fewer sub-items than columnCountNew are padded with empty
                            // sub-items, so RemoveAt and Insert at the moved positions stay in
                            // range.
                            foreach (BetterListViewItem itemInternal in itemInternalCurrent)
                            {
                                // Create trailing sub-items
                                while (itemInternal.SubItems.Count < columnCountNew)
                                    itemInternal.SubItems.Add(new BetterListViewSubItem());

                                // The same remove-then-insert with indexTargetNew as for the
                                // header, so each sub-item stays under the header it belonged to
                                // before the move.
                                BetterListViewSubItem subItem = itemInternal.SubItems[indexSource];
                                itemInternal.SubItems.RemoveAt(indexSource);
                                itemInternal.SubItems.Insert(indexTargetNew, subItem);
                            }
                        }
                    }

                    // Restore sorted column indices, if required
                    List<BetterListViewSortInfo> sortInfoList = new List<BetterListViewSortInfo>();
                    // Each captured header now reports its new Index, so the rebuilt entries
                    // follow the moved columns and keep their original order and direction.
                    foreach (KeyValuePair<BetterListViewColumnHeader, bool> columnInfo in sortedColumns)
                    {
                        sortInfoList.Add(new BetterListViewSortInfo(columnInfo.Key.Index, columnInfo.Value));
                    }
                    // The sort list is replaced as a whole instead of being edited in place.
                    this.sortList = new BetterListViewSortList(sortInfoList);
                }
            }
            finally
            {
                // Resume visual updates
                EndUpdate();
            }
        }

        /// <summary>Calls protected virtual callbacks for column header click actions: OnColumnClick, OnColumnClicked, sort handling etc.</summary>
        /// <param name="columnHeader">Column header which is responding to default action.</param>
        /// <param name="middleButton">True if click was initiated with middle mouse button.</param>
        protected internal virtual void DoDefaultAction(BetterListViewColumnHeader columnHeader, bool middleButton)
        {
            // The header must be non-null and belong to this control, checked by reference against
            // its ListView.
            ArgumentGuard.NotNull(columnHeader, ResourceStrings.Get(27713));
            ArgumentGuard.IsTrue(object.ReferenceEquals(columnHeader.ListView, this), ResourceStrings.Get(19754));

            try
            {
                // Updates stay paused across the events and any sort; finally resumes them on
                // every exit path, including the early return on cancel.
                BeginUpdate();

                // The same args object is passed to OnColumnClick, so a handler can set Cancel to
                // stop the sorting and the OnColumnClicked call.
                BetterListViewColumnClickEventArgs e = new BetterListViewColumnClickEventArgs(columnHeader);

                // Pass on clicks of columns as events
                OnColumnClick(e);

                // When cancelled, the method returns before sorting and OnColumnClicked is not
                // raised.
                if (e.Cancel)
                    return;

                // Sort by column, if it's sortable
                BetterListViewColumnHeaderStyle columnHeaderStyle = columnHeader.GetEffectiveStyle(this);

                // Only the Sortable and Unsortable styles take part in sorting; other styles go
                // straight to OnColumnClicked.
                if (columnHeaderStyle == BetterListViewColumnHeaderStyle.Sortable
                    || columnHeaderStyle == BetterListViewColumnHeaderStyle.Unsortable)
                {
                    // Determine the kind of sorting operation to perform
                    BetterListViewSortOptions sortOptions = BetterListViewSortOptions.ColumnClicked;

                    // Undo multi-column sorting when unsortable column is clicked
                    bool doUnsort = columnHeaderStyle == BetterListViewColumnHeaderStyle.Unsortable
                        && this.sortList.Contains(columnHeader.Index)
                        && this.sortList.GetSortOrder(columnHeader.Index) == BetterListViewSortOrder.Descending;

                    // Determine whether multi-column operation is to be performed
                    bool doMultiSort = middleButton || (ModifierKeys & Keys.Control) == Keys.Control;

                    // Multi-column mode comes from the middle button or Ctrl, while Shift alone
                    // picks between toggling and adding a sort column.
                    bool shiftPressed = (ModifierKeys & Keys.Shift) == Keys.Shift;

                    bool doSort;

                    // With multi-column sorting allowed and Ctrl, Shift or the middle button in
                    // use, an already sorted column toggles under Ctrl or middle, while under
                    // Shift alone it toggles only in the unsort case and otherwise adds a sort
                    // column.
                    if (AllowMultiColumnSorting && (doMultiSort || shiftPressed))
                    {
                        // Sort with multiple columns

                        if (doMultiSort)
                            sortOptions |= (this.sortList.Contains(columnHeader.Index) ? BetterListViewSortOptions.ToggleSortOrder : BetterListViewSortOptions.AddSortingColumn);
                        else
                            sortOptions |= (doUnsort ? BetterListViewSortOptions.ToggleSortOrder : BetterListViewSortOptions.AddSortingColumn);

                        // Both multi-column cases end up in the sort step below with ColumnClicked
                        // plus either ToggleSortOrder or AddSortingColumn.
                        doSort = true;
                    }
                    else if (doUnsort)
                    {
                        // Unsort when unsortable column is clicked
                        Unsort();
                        // A plain click on an Unsortable column already sorted descending removes
                        // the sorting, so its clicks go ascending, then descending, then unsorted.
                        doSort = false;
                    }
                    else
                        doSort = true;

                    // A column already in the sort list is toggled with the chosen options, and
                    // any other column is applied with the header's preferred order. For example,
                    // a plain click on an unsorted Sortable column calls ApplySort with
                    // ColumnClicked only.
                    if (doSort)
                    {
                        if (this.sortList.Contains(columnHeader.Index))
                            this.ToggleSortColumn(columnHeader.Index, sortOptions);
                        else
                            this.ApplySort(columnHeader.Index, sortOptions, columnHeader.PreferredSortOrderAscending);
                    }
                }

                // Raised after any sorting or unsorting, and only when OnColumnClick did not
                // cancel.
                OnColumnClicked(new BetterListViewColumnClickedEventArgs(columnHeader));
            }
            finally
            {
                // Passes true to EndUpdate, as the constructor does, while ReorderColumns calls
                // the overload without an argument.
                EndUpdate(true);
            }
        }

        private void ShowContextMenu(ContextMenuStrip contextMenu, Point location, BetterListViewContextMenuPlacement placement)
        {
            // With BelowWithFlip the menu opens below the point if its bottom edge stays above the
            // bottom of the primary screen's working area, and above it otherwise. For example, Y
            // 900 with height 200 and a work-area bottom of 1040 gives 1100, so it opens above.
            // Other placements use the default direction.
            contextMenu.Show(location, (placement == BetterListViewContextMenuPlacement.BelowWithFlip) ? ((location.Y + contextMenu.Height < SystemInformation.WorkingArea.Bottom) ? ToolStripDropDownDirection.BelowLeft : ToolStripDropDownDirection.AboveLeft) : ToolStripDropDownDirection.Default);
        }

        #endregion

        /// <summary>
        /// Returns true only when the element's owner collection is owned by this exact control
        /// instance, compared by reference.
        /// </summary>
        public bool Contains(BetterListViewElementBase element)
        {
            // A null element, or an element that is not in any collection, is not contained.
            if (element != null)
            {
                if (element.OwnerCollection != null)
                    return object.ReferenceEquals(element.OwnerCollection.OwnerControl, this);
            }

            return false;
        }
    }
}
