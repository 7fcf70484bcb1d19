using System;

namespace ComponentOwl.BetterListView
{
    /// <summary>The view in which the control shows its items.</summary>
    public enum BetterListViewView
    {
        Details,
        SmallIcon,
        LargeIcon,
        List,
        Tile,
        Thumbnails
    }

    /// <summary>
    /// The view as the layout sees it: Details splits into Details (no columns) and DetailsColumns.
    /// Every value needs an item layout of its own.
    /// </summary>
    public enum BetterListViewViewInternal
    {
        Details,
        DetailsColumns,
        SmallIcon,
        LargeIcon,
        List,
        Tile,
        Thumbnails
    }

    /// <summary>Grid lines drawn in Details view.</summary>
    public enum BetterListViewGridLines
    {
        None,
        Vertical
    }

    /// <summary>Appearance and behavior of column headers.</summary>
    public enum BetterListViewHeaderStyle
    {
        None,
        Clickable
    }

    /// <summary>When a scroll bar is shown.</summary>
    public enum BetterListViewScrollBarDisplayMode
    {
        Hide,
        ShowIfNeeded,
        ShowAlways
    }

    /// <summary>How selection is shown while the control has no focus.</summary>
    public enum BetterListViewHideSelectionMode
    {
        Hide,
        KeepSelection,
        ShowNonFocusedSelection
    }

    /// <summary>Elements that show a hot state under the mouse cursor.</summary>
    [Flags]
    public enum BetterListViewHotTracking
    {
        ColumnHeaderHot = 1,
        GroupHot = 2,
        ItemHot = 4,
        AllHot = ColumnHeaderHot | GroupHot | ItemHot
    }

    /// <summary>Where the mouse has to be for the content to scroll automatically.</summary>
    public enum BetterListViewAutoScrollMode
    {
        /// <summary>Scroll while the mouse is inside the content area, near one of its edges.</summary>
        Inside
    }

    /// <summary>Where a context menu opens.</summary>
    public enum BetterListViewContextMenuPlacement
    {
        Default,
        Mouse,
        TopLeft,
        BelowWithFlip,
        Explorer
    }

    /// <summary>What happens with the selection of items hidden by collapsing their parent.</summary>
    public enum BetterListViewUnselectionBehavior
    {
        None,
        SelectParent,
        StayUnselected
    }

    /// <summary>How labels are edited.</summary>
    public enum BetterListViewLabelEditMode
    {
        None,
        Text,
        CustomControl
    }

    /// <summary>What starts a label edit.</summary>
    [Flags]
    public enum BetterListViewLabelEditActivation
    {
        Default = 0,
        SingleClick = 1,
        ClickThrough = 2,
        Immediate = 4,
        Keyboard = 8
    }

    /// <summary>Whether and how the user may reorder columns.</summary>
    public enum BetterListViewColumnReorderMode
    {
        Disabled,
        Enabled,
        Custom
    }

    /// <summary>Options of a column reorder.</summary>
    [Flags]
    public enum BetterListViewColumnReorderOptions
    {
        Default = 0,
        VisibleIndices = 1,
        ReorderItems = 2,
        Animate = 4
    }

    /// <summary>What changed a check state.</summary>
    public enum BetterListViewCheckStateChangeMode
    {
        UserCode,
        Mouse,
        Keyboard
    }

    /// <summary>Cursor shown over the control.</summary>
    internal enum CursorKind
    {
        Default,
        Hand,
        Move,
        ColumnResize
    }
}
