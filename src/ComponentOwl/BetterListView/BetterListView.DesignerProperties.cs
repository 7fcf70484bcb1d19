/*
 * Holds the designer-visible Appearance and Behavior properties of the list view control, along
 * with the private Reset and ShouldSerialize pairs that the Windows Forms designer finds by name.
 * Most layout-affecting setters follow one sequence: return early when the value is unchanged,
 * store the field, mark the affected items, columns or groups with ClearDirty, call Invalidate
 * with a level and flags, and finally call RefreshView. Color setters ask only for a redraw, while
 * size, indent, view and scroll-bar setters ask for measuring or setup first. Each ShouldSerialize
 * method compares the property against the same constant its Reset method writes, so the designer
 * writes a value only when it differs from what a reset would restore. Many Behavior properties
 * just store a field and trigger no redraw.
 */
namespace ComponentOwl.BetterListView
{
  using System;
  using System.ComponentModel;
  using System.Drawing;
  using System.Reflection;
  using System.Windows.Forms;
  using ComponentOwl.BetterListView.Collections;

  public partial class BetterListView : BetterListViewBase
  {
    #region Public Implementation

    #region [Category: Appearance]

    /// <summary>
    /// Border color of the search text highlight rectangle in search box ([Empty] to set default color)
    /// </summary>
    [Category("Appearance")]
    [Description("Color of the label highlight rectangle border.")]
    public Color ColorSearchHighlightBorder
    {
      get { return this.colorSearchHighlightBorder; }
      set
      {
        // The equality test runs before Empty is mapped to the default. Suppose the field already
        // holds defaultColorSearchHighlightBorder and Color.Empty is assigned. Empty is not equal
        // to the default, so the setter stores the default again and still redraws.
        if (this.colorSearchHighlightBorder == value)
          return;

        // Empty is replaced by defaultColorSearchHighlightBorder, so the stored color is never
        // Empty after a set. ResetColorSearchHighlightBorder and
        // ShouldSerializeColorSearchHighlightBorder use this same constant.
        this.colorSearchHighlightBorder = value.IsEmpty ? defaultColorSearchHighlightBorder : value;
        // The level is None and the only flag is Draw. This asks for a repaint and no
        // re-measuring, since a color does not move any element.
        this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
        // In these setters RefreshView always follows Invalidate. TileSize is the exception,
        // because it relies on BeginUpdate and EndUpdate instead.
        this.RefreshView();
      }
    }

    /// <summary>
    /// Text color of the search text in the search box ([Empty] to set default color)
    /// </summary>
    [Category("Appearance")]
    [Description("Color of the label text within highlight rectangle.")]
    public Color ColorSearchHighlightText
    {
      get { return this.colorSearchHighlightText; }
      set
      {
        // As with the border color, assigning Empty when the field already holds the default is
        // not caught here, so the setter redraws anyway.
        if (this.colorSearchHighlightText == value)
          return;

        // Empty maps to defaultColorSearchHighlightText, the same constant used by
        // ResetColorSearchHighlightText and ShouldSerializeColorSearchHighlightText.
        this.colorSearchHighlightText = value.IsEmpty ? defaultColorSearchHighlightText : value;
        this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
        this.RefreshView();
      }
    }

    /// <summary>
    /// Background color of the column that is sorted
    /// </summary>
    [Category("Appearance")]
    [Description("Color of the sorted column background")]
    public Color ColorSortedColumn
    {
      get { return this.colorSortedColumn; }
      set
      {
        if (this.colorSortedColumn == value)
          return;

        // Empty maps to defaultColorSortedColumn. ResetColorSortedColumn and
        // ShouldSerializeColorSortedColumn use the same constant, and all three must agree or the
        // designer will write a value that equals the reset value.
        this.colorSortedColumn = value.IsEmpty ? defaultColorSortedColumn : value;
        // A background color change needs only a repaint, so no items are marked dirty.
        this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
        this.RefreshView();
      }
    }

    /// <summary>
    /// Display mode of the column headers in Details view
    /// </summary>
    [Category("Appearance")]
    [Description("Display mode of the column headers")]
    public BetterListViewColumnHeaderDisplayMode ColumnsDisplayMode
    {
      get { return this.headerDisplayMode; }
      set
      {
        if (this.headerDisplayMode == value)
          return;

        this.headerDisplayMode = value;
        // Every item is marked ClearDirty before the invalidation. This happens in all views, not
        // only in Details.
        foreach (BetterListViewItem item in this)
          ((IBetterListViewStateElement)item).SetState(BetterListViewElementState.ClearDirty);

        // This uses the Setup level, as the View setter does, together with Position and Draw.
        // Elements are positioned again as well as repainted.
        this.Invalidate(BetterListViewInvalidationLevel.Setup, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
        this.RefreshView();
      }
    }

    /// <summary>
    /// Text to be displayed for no items role
    /// </summary>
    [Category("Appearance")]
    [Description("Text to be shown when there are no items in BetterListView")]
    public BetterListViewEmptyText EmptyText
    {
      get { return this.emptyText; }
      set
      {
        // If the new EmptyText compares equal to the current one, nothing is stored or redrawn.
        if (this.emptyText == value)
          return;

        this.emptyText = value;
        // Empty text affects only what is painted, so only Draw is requested.
        this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
        this.RefreshView();
      }
    }


    /// <summary>
    /// Font used for column headers texts
    /// </summary>
    [Category("Appearance")]
    [Description("Font of column headers texts")]
    public Font FontColumns
    {
      // When no column font has been set, the getter falls back to the control's Font.
      // ShouldSerializeFontColumns therefore checks the field rather than this property, so the
      // inherited font is never written by the designer.
      get { return this.fontColumns != null ? this.fontColumns : this.Font; }
      set
      {
        // The comparison is by reference. A different Font instance with the same family and size
        // still counts as a change and raises OnFontChanged.
        if (object.ReferenceEquals(this.fontColumns, value))
          return;

        this.fontColumns = value;
        // This setter calls no Invalidate of its own. It goes through the control's font-change
        // path by raising OnFontChanged with empty arguments.
        this.OnFontChanged(EventArgs.Empty);
      }
    }

    /// <summary>
    /// Font used for group texts
    /// </summary>
    [Category("Appearance")]
    [Description("Font of group texts")]
    public Font FontGroups
    {
      // The fallback is BetterListViewGroup.DefaultFont, not the control's Font. Changing the
      // control Font therefore leaves the group font alone while fontGroups is null.
      get { return this.fontGroups != null ? this.fontGroups : BetterListViewGroup.DefaultFont; }
      set
      {
        if (object.ReferenceEquals(this.fontGroups, value))
          return;

        this.fontGroups = value;
        // As with FontColumns, the change reaches layout only through OnFontChanged.
        this.OnFontChanged(EventArgs.Empty);
      }
    }

    /// <summary>
    /// Font used for item texts
    /// </summary>
    [Category("Appearance")]
    [Description("Font of item texts")]
    public override Font FontItems
    {
      get
      {
        // The value is kept in the base class. ResetFontItems and ShouldSerializeFontItems reach
        // its private field directly.
        return base.FontItems;
      }
      set
      {
        // The base setter stores the font first. The loop below then visits every sub-item of
        // every item and calls InvalidateFonts, so this setter has no early return on an unchanged
        // value.
        base.FontItems = value;

        // Update fonts on all child item elements
        foreach (BetterListViewItem item in this)
          foreach (BetterListViewSubItem subItem in item.SubItems)
            subItem.InvalidateFonts();
      }
    }

    /// <summary>
    /// Foreground color of column headers ([empty] uses default)
    /// </summary>
    [Category("Appearance")]
    [Description("Foreground color of column headers texts")]
    public Color ForeColorColumns
    {
      // An Empty field means the control ForeColor is inherited. Reading the property never shows
      // Empty unless ForeColor itself is Empty.
      get { return !this.foreColorColumns.IsEmpty ? this.foreColorColumns : this.ForeColor; }
      set
      {
        // The check is on the raw field. Assigning Color.Empty while the field is already Empty
        // returns here.
        if (this.foreColorColumns == value)
          return;

        // Unlike the search highlight colors, Empty is stored unchanged here, and the getter reads
        // it as "inherit ForeColor".
        this.foreColorColumns = value;
        this.OnForeColorChanged(EventArgs.Empty);
      }
    }

    /// <summary>
    /// Foreground color of group texts ([empty] uses default)
    /// </summary>
    [Category("Appearance")]
    [Description("Foreground color of group texts")]
    public Color ForeColorGroups
    {
      // An Empty field falls back to BetterListViewGroup.DefaultForeColor rather than to the
      // control ForeColor.
      get { return !this.groupForeColor.IsEmpty ? this.groupForeColor : BetterListViewGroup.DefaultForeColor; }
      set
      {
        if (this.groupForeColor == value)
          return;

        // Empty is stored as is. ResetForeColorGroups sets the field back to Empty directly.
        this.groupForeColor = value;
        this.OnForeColorChanged(EventArgs.Empty);
      }
    }


    /// <summary>
    /// If [True] Full Row Select is allowed (Details View)
    /// </summary>
    [Category("Appearance")]
    [Description("Allow selection across all columns (Details view)")]
    [DefaultValue(true)]
    public bool FullRowSelect
    {
      get { return this.fullRowSelect; }
      set
      {
        if (this.fullRowSelect == value)
          return;
        // The new value is stored whatever the current view is.
        this.fullRowSelect = value;

        // Only Details view with visible columns triggers re-measuring. In every other case this
        // setter just stores the flag and requests nothing.
        if (this.View == BetterListViewView.Details && this.ColumnsVisible)
        {
          foreach (BetterListViewItem item in this)
            ((IBetterListViewStateElement)item).SetState(BetterListViewElementState.ClearDirty);

          // Row width depends on this flag, so elements are measured again rather than only
          // redrawn.
          this.Invalidate(BetterListViewInvalidationLevel.MeasureElements, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
          this.RefreshView();
        }
      }
    }

    /// <summary>
    /// Show/hide grid lines (Details View)
    /// </summary>
    [Category("Appearance")]
    [Description("Show grid lines (Details view)")]
    public BetterListViewGridLines GridLines
    {
      get { return this.gridLines; }
      set
      {
        if (this.gridLines == value)
          return;

        // Grid lines are painted over the existing layout, so only Draw is requested.
        this.gridLines = value;
        this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
        this.RefreshView();
      }
    }

    /// <summary>
    /// Horizontal scroll bar dispaly mode
    /// </summary>
    [Category("Appearance")]
    [Description("Display of the horizontal scroll bar")]
    public BetterListViewScrollBarDisplayMode HScrollBarDisplayMode
    {
      get { return this.hScrollBarDisplayMode; }
      set
      {
        if (this.hScrollBarDisplayMode == value)
          return;

        this.hScrollBarDisplayMode = value;
        // Two invalidation depths are used here. In Details view with autoSizeItemsInDetailsView,
        // items are marked dirty and measured again at the MeasureElements level. Otherwise only
        // the content extent is measured again at the MeasureContent level, with items left as
        // they are.
        if (this.View == BetterListViewView.Details && this.autoSizeItemsInDetailsView)
        {
          // Invalidate items (because width of the full-width item has changed)
          foreach (BetterListViewItem item in this)
            ((IBetterListViewStateElement)item).SetState(BetterListViewElementState.ClearDirty);

          this.Invalidate(BetterListViewInvalidationLevel.MeasureElements, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
        }
        else
          this.Invalidate(BetterListViewInvalidationLevel.MeasureContent, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);

        // RefreshView runs after either branch.
        this.RefreshView();
      }
    }

    /// <summary>
    /// Height of the horizontal scroll bar
    /// </summary>
    [Category("Appearance")]
    [Description("Horizontal scroll bar height.")]
    public int HScrollBarHeight
    {
      get { return this.horizontalScrollBarHeight; }
      set
      {
        // Any value of zero or below is rejected, and the check comes before the equality test.
        // For example, 0 fails and 1 passes.
        ArgumentGuard.IsTrue(value > 0, ResourceStrings.Get(26552));
        if (this.horizontalScrollBarHeight == value)
          return;

        this.horizontalScrollBarHeight = value;
        // A new scroll-bar height changes the content area but not the item measurements, so
        // MeasureContent is enough.
        this.Invalidate(BetterListViewInvalidationLevel.MeasureContent, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
        this.RefreshView();
      }
    }

    /// <summary>
    /// Level (in pixels) of child item indentation (Details view; [-1] to set default indent)
    /// </summary>
    [Category("Appearance")]
    [Description("Indentation of child items (in pixels)")]
    [DefaultValue(DefaultIndent)]
    public int Indent
    {
      get { return this.indent; }
      set
      {
        // Accepted values are DefaultIndent or any value of zero or more. For example, 0 and 20
        // pass, while any negative number other than DefaultIndent fails.
        ArgumentGuard.IsTrue(value == DefaultIndent || value >= 0, ResourceStrings.Get(12833));
        if (this.indent == value)
          return;

        // The value is stored in every view, but items are marked dirty and measured again only in
        // Details view.
        this.indent = value;
        if (this.View == BetterListViewView.Details)
        {
          // Indentation only affects Details view
          foreach (BetterListViewItem item in this)
            ((IBetterListViewStateElement)item).SetState(BetterListViewElementState.ClearDirty);

          this.Invalidate(BetterListViewInvalidationLevel.MeasureElements, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
          this.RefreshView();
        }
      }
    }

    #region SortedColumnsRowsHighlight

    /// <summary>
    /// Highlight mode of a sorted column ([ColorSortedColumn] defines the background color)
    /// </summary>
    [Category("Appearance")]
    [Description("Display mode of a sorted column; highlight color is specified by ColorSortedColumn property")]
    public BetterListViewSortedColumnsRowsHighlight SortedColumnsRowsHighlight
    {
      get { return this.sortedRowsHighlight; }
      set
      {
        if (this.sortedRowsHighlight == value)
          return;

        this.sortedRowsHighlight = value;
        // The highlight is painted over the existing layout, so this asks for a redraw only.
        this.Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
        this.RefreshView();
      }
    }

    #endregion SortedColumnsRowsHighlight

    /// <summary>
    /// Size of the tile item
    /// </summary>
    [Category("Appearance")]
    [Description("Size of the tiles shown in Tile view")]
    public Size TileSize
    {
      get
      {
        // TileSize has no backing field. It reads the item width and height of the layout object
        // kept for the internal Tile view in layoutItemsByView.
        BetterListViewLayoutItems layout = this.layoutItemsByView[BetterListViewViewInternal.Tile];
        return new Size(layout.ItemWidth, layout.ItemHeight);
      }
      set
      {
        BetterListViewLayoutItems layout = this.layoutItemsByView[BetterListViewViewInternal.Tile];
        // The layout is written only when at least one dimension differs. For example, setting 216
        // by 48 when the layout already holds 216 by 48 does nothing.
        if (layout.ItemWidth != value.Width || layout.ItemHeight != value.Height)
        {
          try
          {
            // No Invalidate or RefreshView call appears here. Width and height are written between
            // BeginUpdate and EndUpdate.
            this.BeginUpdate();
            layout.ItemWidth = value.Width;
            layout.ItemHeight = value.Height;
          }
          finally
          {
            // EndUpdate sits in finally, so the update started above is always closed, even if
            // assigning the width or height throws.
            this.EndUpdate();
          }
        }
      }
    }

    #region ToolTipInfo

    /// <summary>
    /// Information about client area ToolTip (defines how and when it's displayed)
    /// </summary>
    [Category("Appearance")]
    [Description("Client area ToolTip settings for this control")]
    public BetterListViewToolTipInfo ToolTipInfo
    {
      get { return this.toolTipInfo; }
      set
      {
        if (this.toolTipInfo == value)
          return;

        // Only the field changes, and no redraw or refresh is requested.
        this.toolTipInfo = value;
      }
    }

    #endregion

    /// <summary>
    /// ListView control's view mode
    /// </summary>
    [Category("Appearance")]
    [Description("Way of displaying BetterListView items")]
    public BetterListViewView View
    {
      get { return this.view; }
      set
      {
        if (this.view == value)
          return;

        // The previous view is captured before it is overwritten, because the ViewChanged event
        // arguments need both the old and the new value.
        BetterListViewView oldView = this.view;
        this.view = value;
        // Each item is notified of the view change before any dirty flags are set.
        foreach (BetterListViewItem item in this)
          item.OnViewChanged();

        // Update columns, items & groups
        foreach (BetterListViewColumnHeader header in this.Columns)
          ((IBetterListViewStateElement)header).SetState(BetterListViewElementState.ClearDirty);
        // Columns, items, the default group and every group in Groups are all marked ClearDirty,
        // because each of them is laid out again under the new view.
        foreach (BetterListViewItem item in this)
          ((IBetterListViewStateElement)item).SetState(BetterListViewElementState.ClearDirty);
        ((IBetterListViewStateElement)this.defaultGroup).SetState(BetterListViewElementState.ClearDirty);
        foreach (BetterListViewGroup group in this.Groups)
          ((IBetterListViewStateElement)group).SetState(BetterListViewElementState.ClearDirty);

        // The Setup level with Position and Draw is requested after all elements are marked dirty.
        this.Invalidate(BetterListViewInvalidationLevel.Setup, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
        // The current selection is captured and then set again through SetSelection in UserCode
        // mode. This happens after FocusRectangleDisplay is turned off and before RefreshView.
        SelectionSnapshot selection = this.CurrentSelection;
        this.FocusRectangleDisplay = false;
        this.SetSelection(selection, BetterListViewSelectionChangeMode.UserCode);
        this.RefreshView();

        // ViewChanged is raised last, after RefreshView, with the view that was captured earlier
        // and the new value.
        this.OnViewChanged(new BetterListViewViewChangedEventArgs(oldView, value));
      }
    }

    /// <summary>
    /// Vertical scroll bar display mode
    /// </summary>
    [Category("Appearance")]
    [Description("Display of the vertical scroll bar")]
    public BetterListViewScrollBarDisplayMode VScrollBarDisplayMode
    {
      get { return this.vScrollBarDisplayMode; }
      set
      {
        if (this.vScrollBarDisplayMode == value)
          return;

        this.vScrollBarDisplayMode = value;
        // The branch is the same as in HScrollBarDisplayMode. Full-width items in Details view
        // need re-measuring, and other views need only MeasureContent.
        if (this.View == BetterListViewView.Details && this.autoSizeItemsInDetailsView)
        {
          // Invalidate items (because width of the full-width item has changed)
          foreach (BetterListViewItem item in this)
            ((IBetterListViewStateElement)item).SetState(BetterListViewElementState.ClearDirty);

          this.Invalidate(BetterListViewInvalidationLevel.MeasureElements, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
        }
        else
          this.Invalidate(BetterListViewInvalidationLevel.MeasureContent, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);

        this.RefreshView();
      }
    }

    /// <summary>
    /// Width of the vertical scroll bar
    /// </summary>
    [Category("Appearance")]
    [Description("Vertical scroll bar width.")]
    public int VScrollBarWidth
    {
      get { return this.verticalScrollBarWidth; }
      set
      {
        // This is the same guard as HScrollBarHeight: zero and negative widths are rejected before
        // the equality test.
        ArgumentGuard.IsTrue(value > 0, ResourceStrings.Get(26552));
        if (this.verticalScrollBarWidth == value)
          return;

        this.verticalScrollBarWidth = value;
        // The width changes the content area only, so items are not marked dirty.
        this.Invalidate(BetterListViewInvalidationLevel.MeasureContent, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
        this.RefreshView();
      }
    }


    #region Reset/ShouldSerialize methods

    /// <summary>
    /// The Windows Forms designer finds each private ResetX and ShouldSerializeX method by its
    /// property name. In every pair here, ShouldSerialize returns false exactly when the property
    /// equals what Reset writes.
    /// </summary>
    private void ResetBackgroundImageAlignment()
    {
      this.BackgroundImageAlignment = ContentAlignment.BottomRight;
    }

    private void ResetCheckBoxes()
    {
      this.CheckBoxes = BetterListViewCheckBoxes.Hide;
    }

    private void ResetColorColumnResizeLine()
    {
      this.ColorColumnResizeLine = defaultColorColumnResizeLine;
    }

    private void ResetColorGridLines()
    {
      this.ColorGridLines = defaultColorGridLines;
    }

    private void ResetColorInsertionMark()
    {
      // The insertion mark default is the color carried by BetterListViewInsertionMark.Empty,
      // which ShouldSerializeColorInsertionMark compares against.
      this.ColorInsertionMark = BetterListViewInsertionMark.Empty.Color;
    }

    private void ResetColorSearchHighlight()
    {
      this.ColorSearchHighlight = defaultColorSearchHighlight;
    }

    private void ResetColorSearchHighlightBorder()
    {
      this.ColorSearchHighlightBorder = defaultColorSearchHighlightBorder;
    }

    private void ResetColorSearchHighlightText()
    {
      this.ColorSearchHighlightText = defaultColorSearchHighlightText;
    }

    private void ResetColorSortedColumn()
    {
      this.ColorSortedColumn = defaultColorSortedColumn;
    }

    private void ResetColumnsDisplayMode()
    {
      this.ColumnsDisplayMode = BetterListViewColumnHeaderDisplayMode.ShowDetails;
    }

    private void ResetEmptyText()
    {
      this.EmptyText = BetterListViewEmptyText.Empty;
    }

    private void ResetFontColumns()
    { 
      // The field is cleared directly, without going through the setter, so OnFontChanged is not
      // raised. The getter then falls back to the control Font.
      this.fontColumns = null;
    }

    private void ResetFontGroups()
    {
      // The field is cleared directly, after which FontGroups returns
      // BetterListViewGroup.DefaultFont.
      this.fontGroups = null;
    }

    private void ResetFontItems()
    {
      // Base property returns default and shadows generic property so it cannot be used
      FieldInfo info = typeof(BetterListViewBase).GetField("fontItems", BindingFlags.Instance | BindingFlags.NonPublic);
      // GetField looks the field up by its exact name. If no such field exists, info is null and
      // SetValue throws a NullReferenceException.
      info.SetValue(this, null);
    }

    private void ResetForeColorColumns()
    {
      // Clearing the field to Empty makes ForeColorColumns inherit ForeColor again.
      this.foreColorColumns = Color.Empty;
    }

    private void ResetForeColorGroups()
    {
      this.groupForeColor = Color.Empty;
    }

    private void ResetGridLines()
    {
      this.GridLines = BetterListViewGridLines.Vertical;
    }

    private void ResetHScrollBarDisplayMode()
    {
      this.HScrollBarDisplayMode = BetterListViewScrollBarDisplayMode.ShowIfNeeded;
    }

    private void ResetHScrollBarHeight()
    {
      // The default is the current system scroll-bar height. ShouldSerializeHScrollBarHeight reads
      // the same metric, so the value a machine treats as default depends on its settings.
      this.HScrollBarHeight = SystemInformation.HorizontalScrollBarHeight;
    }

    private void ResetSortedColumnsRowsHighlight()
    {
      this.SortedColumnsRowsHighlight = BetterListViewSortedColumnsRowsHighlight.ShowMultiColumnOnly;
    }

    private void ResetTileSize()
    {
      // This 216 by 48 size must match the one in ShouldSerializeTileSize.
      this.TileSize = new Size(216, 48);
    }

    private void ResetToolTipInfo()
    {
      this.ToolTipInfo = BetterListViewToolTipInfo.Empty;
    }

    private void ResetView()
    {
      this.View = BetterListViewView.Details;
    }

    private void ResetVScrollBarDisplayMode()
    {
      this.VScrollBarDisplayMode = BetterListViewScrollBarDisplayMode.ShowIfNeeded;
    }

    private void ResetVScrollBarWidth()
    {
      this.VScrollBarWidth = SystemInformation.VerticalScrollBarWidth;
    }

    private bool ShouldSerializeBackgroundImageAlignment()
    {
      return this.BackgroundImageAlignment != ContentAlignment.BottomRight;
    }

    private bool ShouldSerializeBackgroundImageOpacity()
    {
      return this.BackgroundImageOpacity != DefaultBackgroundImageOpacity;
    }

    private bool ShouldSerializeCheckBoxes()
    {
      return this.CheckBoxes != BetterListViewCheckBoxes.Hide;
    }

    private bool ShouldSerializeColorColumnResizeLine()
    {
      return this.ColorColumnResizeLine != defaultColorColumnResizeLine;
    }

    private bool ShouldSerializeColorGridLines()
    {
      return this.ColorGridLines != defaultColorGridLines;
    }

    private bool ShouldSerializeColorInsertionMark()
    {
      return this.ColorInsertionMark != BetterListViewInsertionMark.Empty.Color;
    }

    private bool ShouldSerializeColorSearchHighlight()
    {
      return this.ColorSearchHighlight != defaultColorSearchHighlight;
    }

    private bool ShouldSerializeColorSearchHighlightBorder()
    {
      return this.ColorSearchHighlightBorder != defaultColorSearchHighlightBorder;
    }

    private bool ShouldSerializeColorSearchHighlightText()
    {
      return this.ColorSearchHighlightText != defaultColorSearchHighlightText;
    }

    private bool ShouldSerializeColorSortedColumn()
    {
      return this.ColorSortedColumn != defaultColorSortedColumn;
    }

    private bool ShouldSerializeColumnsDisplayMode()
    {
      return this.ColumnsDisplayMode != BetterListViewColumnHeaderDisplayMode.ShowDetails;
    }

    private bool ShouldSerializeEmptyText()
    {
      // This uses EmptyText.IsEmpty rather than comparing with BetterListViewEmptyText.Empty,
      // which is the value ResetEmptyText assigns.
      return !this.EmptyText.IsEmpty;
    }

    private bool ShouldSerializeFontColumns()
    {
      // This checks the field, so a column font that only comes from the control Font is not
      // written.
      return this.fontColumns != null;
    }

    private bool ShouldSerializeFontGroups()
    {
      // A group font is written only when it is set and not equal by value to DefaultFont. Font
      // equality compares attributes, so a separate instance with the same family, size and style
      // is also skipped.
      return this.fontGroups != null && !object.Equals(this.fontGroups, BetterListViewGroup.DefaultFont);
    }

    private bool ShouldSerializeFontItems()
    {
      // Base property returns default and shadows generic property so it cannot be used
      FieldInfo info = typeof(BetterListViewBase).GetField("fontItems", BindingFlags.Instance | BindingFlags.NonPublic);
      // A null base field means no explicit item font was set, so nothing is serialized.
      return info.GetValue(this) != null;
    }

    private bool ShouldSerializeForeColorColumns()
    {
      return !this.foreColorColumns.IsEmpty;
    }

    private bool ShouldSerializeForeColorGroups()
    {
      // This is skipped when Empty and also when it explicitly equals
      // BetterListViewGroup.DefaultForeColor.
      return !this.groupForeColor.IsEmpty && this.groupForeColor != BetterListViewGroup.DefaultForeColor;
    }

    private bool ShouldSerializeGridLines()
    {
      return this.GridLines != BetterListViewGridLines.Vertical;
    }

    private bool ShouldSerializeHScrollBarDisplayMode()
    {
      return this.HScrollBarDisplayMode != BetterListViewScrollBarDisplayMode.ShowIfNeeded;
    }

    private bool ShouldSerializeHScrollBarHeight()
    {
      // This is compared against the live system metric, the same one used by
      // ResetHScrollBarHeight.
      return this.HScrollBarHeight != SystemInformation.HorizontalScrollBarHeight;
    }

    private bool ShouldSerializeSortedColumnsRowsHighlight()
    {
      return this.SortedColumnsRowsHighlight != BetterListViewSortedColumnsRowsHighlight.ShowMultiColumnOnly;
    }

    private bool ShouldSerializeTileSize()
    {
      // This reads through the TileSize getter, so the comparison is against the Tile layout's
      // current dimensions.
      return this.TileSize != new Size(216, 48);
    }

    private bool ShouldSerializeToolTipInfo()
    {
      // This uses the equality operator on ToolTipInfo against the Empty instance that
      // ResetToolTipInfo assigns.
      return this.ToolTipInfo != BetterListViewToolTipInfo.Empty;
    }

    private bool ShouldSerializeView()
    {
      return this.View != BetterListViewView.Details;
    }

    private bool ShouldSerializeVScrollBarDisplayMode()
    {
      return this.VScrollBarDisplayMode != BetterListViewScrollBarDisplayMode.ShowIfNeeded;
    }

    private bool ShouldSerializeVScrollBarWidth()
    {
      // This is compared against the live system metric, like the horizontal height.
      return this.VScrollBarWidth != SystemInformation.VerticalScrollBarWidth;
    }

    #endregion Reset/ShouldSerialize methods

    #endregion [Category: Appearance]

    #region [Category: Behavior]

    /// <summary>
    /// Mode of selecting items
    /// </summary>
    [Category("Behavior")]
    [Description("Item activation mode")]
    public ItemActivation Activation
    {
      // Activation and the auto-scroll and tool-tip flags below store their fields directly, with
      // no change check and no redraw.
      get { return this.itemActivation; }
      set { this.itemActivation = value; }
    }

    /// <summary>
    /// Allow automatic scrolling of content when mouse is outside client area on some actions ([True] default)
    /// </summary>
    [Category("Behavior")]
    [Description("Allow automatic scrolling of content when mouse is outside client area on some actions")]
    [DefaultValue(true)]
    public bool AllowAutoScroll
    {
      get { return this.allowAutoScroll; }
      set { this.allowAutoScroll = value; }
    }

    /// <summary>
    /// When [True] then ToolTips are automatically created for item area (disables standard ToolTip feature of the control)
    /// </summary>
    [Category("Behavior")]
    [Description("Allow automatic ToolTips to be displayed on items")]
    [DefaultValue(true)]
    public bool AllowAutoToolTips
    {
      get { return this.allowAutoToolTips; }
      set { this.allowAutoToolTips = value; }
    }

    /// <summary>
    /// When [True] then ToolTips are automatically created for column headers (disables standard ToolTip feature of the control)
    /// </summary>
    [Category("Behavior")]
    [Description("Allow automatic ToolTips to be displayed on column headers")]
    [DefaultValue(true)]
    public bool AllowAutoToolTipsColumns
    {
      get { return this.allowAutoToolTipsColumns; }
      set { this.allowAutoToolTipsColumns = value; }
    }

    /// <summary>
    /// When [True] then ToolTips are automatically created for groups (disables standard ToolTip feature of the control)
    /// </summary>
    [Category("Behavior")]
    [Description("Allow automatic ToolTips to be displayed on groups")]
    [DefaultValue(true)]
    public bool AllowAutoToolTipsGroups
    {
      get { return this.allowAutoToolTipsGroups; }
      set { this.allowAutoToolTipsGroups = value; }
    }

    /// <summary>
    /// When [True] then ToolTips are automatically created for sub-items (disables standard ToolTip feature of the control)
    /// </summary>
    [Category("Behavior")]
    [Description("Allow automatic ToolTips to be displayed on sub-items")]
    [DefaultValue(true)]
    public bool AllowAutoToolTipsSubItems
    {
      get { return this.allowAutoToolTipsSubItems; }
      set { this.allowAutoToolTipsSubItems = value; }
    }

    /// <summary>
    /// Allowed drag effects for Drag and Drop operation on items
    /// </summary>
    [Category("Behavior")]
    [Description("Allowed effects for Drag and Drop operations")]
    [Editor(typeof(EnumFlagsEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public DragDropEffects AllowedDragEffects
    {
      // The flags value is stored as given. The EnumFlagsEditor attribute only changes how the
      // designer edits it.
      get { return this.dragEffects; }
      set { this.dragEffects = value; }
    }

    /// <summary>
    /// When [True] then item can be Drag&amp;Dropped
    /// </summary>
    [Category("Behavior")]
    [Description("Allow Drag and Drop operation to be initiated")]
    [DefaultValue(false)]
    public bool AllowDrag
    {
      get { return this.allowDrag; }
      set { this.allowDrag = value; }
    }

    /// <summary>
    /// When [True] then data can be Dropped on the control with Drag&amp;Drop mechanism
    /// </summary>
    [Category("Behavior")]
    [Description("Allow dropping data on the control with Drag and Drop mechanism")]
    [DefaultValue(false)]
    public override bool AllowDrop
    {
      get
      {
        // The getter reads base.AllowDrop, while the setter writes only the allowDrop field and
        // then calls RefreshAllowDrop. Reading the property returns the base value, not the field.
        return base.AllowDrop;
      }
      set
      {
        if (this.allowDrop == value)
          return;

        this.allowDrop = value;
        this.RefreshAllowDrop();
      }
    }

    /// <summary>
    /// If [True] multi-column sorting is allowed
    /// </summary>
    [Category("Behavior")]
    [Description("Allow for sorting with multiple columns using Shift modifier key")]
    [DefaultValue(true)]
    public bool AllowMultiColumnSorting
    {
      get { return this.allowMultiColumnSorting; }
      set
      {
        if (this.allowMultiColumnSorting == value)
          return;

        // When multi-column sorting is turned off while more than one sort entry exists, sortList
        // is replaced by a new list holding only its first entry. For example, a sort by column 2
        // and then column 0 keeps only column 2. No re-sort or redraw is requested here.
        if (value == false && this.sortList.Count > 1)
          this.sortList = new BetterListViewSortList(new BetterListViewSortInfo[] { this.sortList[0] });

        this.allowMultiColumnSorting = value;
      }
    }

    /// <summary>
    /// Time period of auto expanding group or parent item while dragging the data over them
    /// </summary>
    [Category("Behavior")]
    [Description("Time period (in milliseconds) before group or item is expanded when dragging data over it")]
    [DefaultValue(DefaultAutoExpandDelay)]
    public int AutoExpandDelay
    {
      get { return this.autoExpandDelay; }
      set
      {
        // Negative delays are rejected, while 0 passes. There is no equality check, so every valid
        // value is stored.
        ArgumentGuard.IsTrue(value >= 0, ResourceStrings.Get(26549));
        this.autoExpandDelay = value;
      }
    }

    /// <summary>
    /// Allow selection to loop on edges
    /// </summary>
    [Category("Behavior")]
    [Description("Allow jumping to item on another side of the list by moving selection")]
    [DefaultValue(false)]
    public bool CircularSelection
    {
      get { return this.circularSelection; }
      set { this.circularSelection = value; }
    }

    /// <summary>
    /// How collapsed items are unselected
    /// </summary>
    [Category("Behavior")]
    [Description("Determines how the collapsed items are unselected")]
    public BetterListViewUnselectionBehavior CollapsedItemUnselection
    {
      get { return this.unselectionBehavior; }
      set
      {
        if (this.unselectionBehavior == value)
          return;

        this.unselectionBehavior = value;

        // StayUnselected returns right after storing the mode, and the current selection is left
        // untouched. Every other mode goes on to prune the selection.
        if (value == BetterListViewUnselectionBehavior.StayUnselected)
          return;

        SelectionSnapshot oldSelection = this.CurrentSelection;
        Set<BetterListViewItem> newSelection = new Set<BetterListViewItem>();
        // Only selected items whose IsSelectable is true are kept in newSelection.
        foreach (BetterListViewItem item in oldSelection.Items.Keys)
        {
          if (((IBetterListViewStateElement)item).IsSelectable)
            newSelection.Add(item);
        }
        // A lower count means some items were filtered out. For example, 5 selected items with 2
        // no longer selectable gives 3, so the snapshot is rewritten with those 3 items and the
        // groups GetSelectedGroups finds for them.
        if (newSelection.Count != oldSelection.Items.Count)
        {
          // Force unselection of some items
          oldSelection.SetItems(this.GetSelectedGroups(newSelection), newSelection);
        }

        // SetSelection runs in Collapse mode even when no item was removed, followed by
        // RefreshView.
        this.SetSelection(oldSelection, BetterListViewSelectionChangeMode.Collapse);

        this.RefreshView();
      }
    }

    /// <summary>
    /// Determines if it is allowed for the user to change the columns display position.
    /// </summary>
    [Category("Behavior")]
    [Description("Column reordering mode")]
    public BetterListViewColumnReorderMode ColumnReorderMode
    {
      get { return this.columnReorderMode; }
      set { this.columnReorderMode = value; }
    }

    /// <summary>
    /// Collection of columns displayed in Details view
    /// </summary>
    [Category("Behavior")]
    [Description("Collection of column headers")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    [MergableProperty(false)]
    [Localizable(true)]
    public BetterListViewColumnHeaderCollection Columns
    {
      // The collection has no setter. DesignerSerializationVisibility.Content makes the designer
      // write the columns it contains rather than assign the property.
      get { return this.columnHeaderCollection; }
    }

    /// <summary>
    /// Context menu available in control area
    /// </summary>
    [Category("Behavior")]
    [Description("Common ContextMenuStrip")]
    [DefaultValue(null)]
    public override ContextMenuStrip ContextMenuStrip
    {
      get
      {
        return this.contextMenu;
      }
      set
      {
        // The menu is kept in the contextMenu field, and base.ContextMenuStrip is not assigned by
        // this setter.
        this.contextMenu = value;
      }
    }

    /// <summary>
    /// Context menu placement when invoked by keyboard
    /// </summary>
    [Category("Behavior")]
    [Description("Context menu placement when invoked by keyboard")]
    public BetterListViewContextMenuPlacement ContextMenuStripPlacement
    {
      get
      {
        return this.contextMenuPlacement;
      }
      set
      {
        // The placement is stored with no check and no redraw.
        this.contextMenuPlacement = value;
      }
    }

    /// <summary>
    /// ContextMenuStrip availbale for column headers
    /// </summary>
    [Category("Behavior")]
    [Description("ContextMenuStrip available by clicking on the column header")]
    [DefaultValue(null)]
    public ContextMenuStrip ContextMenuStripColumns
    {
      get
      {
        return this.contextMenuStripColumns;
      }
      set
      {
        // This menu is separate from ContextMenuStrip and is stored without any check.
        this.contextMenuStripColumns = value;
      }
    }

    /// <summary>
    /// ContextMenuStrip available for groups
    /// </summary>
    [Category("Behavior")]
    [Description("ContextMenuStrip available by clicking the group area")]
    [DefaultValue(null)]
    public ContextMenuStrip ContextMenuStripGroups
    {
      get
      {
        return this.contextMenuStripGroups;
      }
      set
      {
        // This is stored like ContextMenuStripColumns, with no change check or refresh.
        this.contextMenuStripGroups = value;
      }
    }

    #endregion [Category: Behavior]

    #endregion Public Implementation
  }
}
