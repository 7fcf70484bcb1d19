/*
 * Paints the list view and keeps its cached measurements in step with property changes.
 * DrawingRedrawCore runs one layered pass, clipped to the invalidated region: background, empty
 * text, group and item backgrounds, grid lines, items, group headers, insertion mark, drag
 * selection, column headers, column reorder and resize feedback, the scroll bar corner and the
 * border. Before drawing, each element's layout bounds are cloned and shifted by ContentOffset
 * (groups, items) or ItemsOrigin (columns), so the stored layout is never moved. Drawing of each
 * element goes through an On… raiser whose event args carry hit-test state worked out here. Font,
 * color, enabled and image list changes call Invalidate and then RefreshView.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
    /// <summary>
    ///     Ultimate ListView control replacement.
    /// </summary>
    public partial class BetterListView : BetterListViewBase, IEnumerable<BetterListViewItem>
    {
        #region Properties

        /// <summary>
        /// Setter requests a draw-only invalidation only when the value actually changes, so
        /// repeated sets cost nothing; callers such as ResetFocusRectangleDisplay follow it with
        /// RefreshView.
        /// </summary>
        private bool FocusRectangleDisplay
        {
            get
            {
                return focusRectangleVisible;
            }
            set
            {
                if ( value != focusRectangleVisible )
                {
                    focusRectangleVisible = value;
                    Invalidate( BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw );
                }
            }
        }

        /// <summary>
        /// True only with at least one column header and a non-empty visible column range; the
        /// header loop in DrawingRedrawCore walks columnRange.Start through End inclusive and
        /// relies on this check.
        /// </summary>
        private bool ShowColumnHeaders
        {
            get
            {
                return columnHeaders.Count != 0 && columnRange.IsEmpty == false;
            }
        }

        /// <summary>
        /// Having no groups or an empty visible group range turns headers off whatever ShowGroups
        /// says; otherwise ShowGroups decides.
        /// </summary>
        private bool ShowGroupHeaders
        {
            get
            {
                if ( groups.Count == 0 || groupRange.IsEmpty )
                {
                    return false;
                }

                return ShowGroups;
            }
        }

        /// <summary>
        /// Gates every item layer in DrawingRedrawCore; itemRange indexes into visibleItems, so
        /// both must be non-empty.
        /// </summary>
        private bool ShowItems
        {
            get
            {
                return visibleItems.Count != 0 && itemRange.IsEmpty == false;
            }
        }

        /// <summary>
        /// Same test as ShowItems, applied to the selectableItems list and its range.
        /// </summary>
        private bool ShowSelectableItems
        {
            get
            {
                return selectableItems.Count != 0 && selectableItemRange.IsEmpty == false;
            }
        }
        #endregion Properties

        #region Public Methods

        public void RedrawItems()
        {
            // With no items and no groups there is nothing to repaint, so no invalidation is
            // queued.
            if ( Items.Count == 0 && Groups.Count == 0 )
            {
                return;
            }

            // Draw-only invalidation: layout and measurements are kept, and only the pixels are
            // redone.
            Invalidate( BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw );
            RefreshView();
        }

        /// <summary>
        ///     Resets display of focus rectangle.
        /// </summary>
        public void ResetFocusRectangleDisplay()
        {
            // Going through the property setter means a repaint is queued only if the rectangle
            // was showing; RefreshView is called either way.
            FocusRectangleDisplay = false;
            RefreshView();
        }

        /// <summary>
        ///     Sets image list of the items in the specified view.
        /// </summary>
        /// <param name="view">View whose image list is to be changed.</param>
        /// <param name="imageList">
        ///     Value determining image list of the items in the specified view. Pass null to reset image list used
        ///     in the view and use the main image list instead.
        /// </param>
        public void SetImageListItems( BetterListViewView view, ImageList imageList )
        {
            // Set to true only when the mapping for the view really changes: a different ImageList
            // reference is stored, or an existing entry is removed. Passing the same list twice,
            // or null for a view that has no entry, changes nothing and skips the refresh.
            bool changed = false;

            if ( imageList != null )
            {
                // Lists are compared by reference, not by value, and the key is checked before the
                // indexer is read.
                bool isDifferent = ( imageListsByView.ContainsKey( view ) == false ) ||
                                   ( ReferenceEquals( imageListsByView[ view ], imageList ) == false );

                if ( isDifferent )
                {
                    imageListsByView[ view ] = imageList;
                    changed = true;
                }
            }
            else
            {
                if ( imageListsByView.ContainsKey( view ) )
                {
                    imageListsByView.Remove( view );
                    changed = true;
                }
                else
                {
                    changed = false;
                }
            }

            // Only a change to the active View touches items. A list set for any other view is
            // just stored, with no remeasure or redraw.
            if ( View == view && changed )
            {
                foreach ( BetterListViewItem item in this )
                {
                    // Only items whose image comes from an image list (an index or key is set and
                    // Image is null) drop their scaled image and are marked ClearDirty. Items with
                    // their own Image keep it.
                    if ( item.Image == null && ( item.ImageIndex != -1 || item.ImageKey.Length != 0 ) )
                    {
                        item.UnscaleImage();
                        ( (IBetterListViewStateElement)item ).SetState( BetterListViewElementState.ClearDirty );
                    }
                }

                // MeasureElements level, with Position and Draw flags, because a different image
                // list can change item sizes and therefore the layout.
                Invalidate( BetterListViewInvalidationLevel.MeasureElements, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw );
                RefreshView();
            }
        }
        #endregion Public Methods

        #region Methods

        /// <inheritdoc />
        protected override void DrawingRedrawCore( Graphics graphics )
        {
            Rectangle clientRectangle = ClientRectangleInner;

            // A zero or negative inner client area (for example a collapsed control) draws
            // nothing, and the base class is not called either.
            if ( clientRectangle.Width <= 0 || clientRectangle.Height <= 0 )
            {
                return;
            }

            Point itemsOrigin = ItemsOrigin;
            Point contentOffset = ContentOffset;

            // An empty invalidation region stands for the whole inner client area. Every
            // intersection test below culls against this rectangle.
            Rectangle invalidationClientRegion = InvalidationInfo.Region;

            if ( invalidationClientRegion.IsEmpty )
            {
                invalidationClientRegion = ClientRectangleInner;
            }

            graphics.SetClip( invalidationClientRegion );

            BetterListViewColumnHeaderBounds boundsColumnSortingFirst = null;

            // Finds the bounds of the first sort column so its rows can be highlighted in the
            // background. ShowAlways needs one or more sort entries and ShowMultiColumnOnly needs
            // two or more. Any other mode leaves the bounds null.
            switch ( SortedColumnsRowsHighlight )
            {
                case BetterListViewSortedColumnsRowsHighlight.ShowAlways:
                    if ( sortList.Count != 0 )
                    {
                        // Only sortList[0], the primary sort column, is highlighted, even when
                        // several columns are sorted.
                        BetterListViewColumnHeader column = Columns[ sortList[ 0 ].ColumnIndex ];

                        if ( column != null )
                        {
                            boundsColumnSortingFirst = (BetterListViewColumnHeaderBounds)( (IBetterListViewLayoutElementDisplayable)column ).LayoutBounds;
                        }
                    }

                    break;

                case BetterListViewSortedColumnsRowsHighlight.ShowMultiColumnOnly:
                    if ( sortList.Count > 1 )
                    {
                        BetterListViewColumnHeader column = Columns[ sortList[ 0 ].ColumnIndex ];

                        if ( column != null )
                        {
                            boundsColumnSortingFirst = (BetterListViewColumnHeaderBounds)( (IBetterListViewLayoutElementDisplayable)column ).LayoutBounds;
                        }
                    }

                    break;
            }

            if ( boundsColumnSortingFirst != null )
            {
                // The offset is applied to the result of Clone, not to the column's LayoutBounds,
                // which later passes read again unshifted.
                boundsColumnSortingFirst = (BetterListViewColumnHeaderBounds)boundsColumnSortingFirst.Clone();
                // Shifted by itemsOrigin, the same origin the column headers use, so the highlight
                // lines up with the header drawn later.
                boundsColumnSortingFirst.Offset( itemsOrigin );
            }

            // Content bounds depend on which scroll bars are visible; the background event is
            // skipped when they have no area.
            Rectangle contentBounds = GetContentBounds( HScrollBarVisible, VScrollBarVisible );

            if ( contentBounds.Width > 0 && contentBounds.Height > 0 )
            {
                OnDrawBackground( new BetterListViewDrawBackgroundEventArgs( graphics,
                                                                             contentBounds,
                                                                             boundsColumnSortingFirst ) );
            }

            // Set once here so every image drawn in the later layers is scaled bicubically.
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;

            // Mouse position is read once in client coordinates and reused by the column reorder
            // feedback below.
            Point mouse = PointToClient( MousePosition );
            Rectangle boundsColumns = ColumnsArea;
            Rectangle contentBoundsInner = BoundsContent;
            BetterListViewEmptyText emptyText = EmptyText;

            // Empty text is tested against Items.Count, so it also shows when only groups exist.
            // It is centered in the content bounds, and the Preserve flags make TextRenderer keep
            // the clip and transform already set.
            if ( Items.Count == 0 && emptyText.IsEmpty == false && invalidationClientRegion.IntersectsWith( contentBoundsInner ) )
            {
                TextRenderer.DrawText( graphics , 
                                       emptyText.Text, 
                                       emptyText.Font,
                                       contentBoundsInner, 
                                       emptyText.Color,
                                       TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.WordEllipsis | 
                                       TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform | TextFormatFlags.NoPadding );
            }

            // Items and groups are clipped to the content area intersected with the invalidation
            // region, so they cannot paint over the column header strip.
            graphics.SetClip( contentBoundsInner );
            graphics.IntersectClip( invalidationClientRegion );

            #region draw groups

            // Layer order matters, because each later layer paints over the earlier ones: group
            // backgrounds, item backgrounds, grid lines, items, group headers, insertion mark.
            // Backgrounds are drawn only while the control is enabled.
            if ( ShowGroupHeaders && Enabled )
            {
                for ( int index = groupRange.Start; index <= groupRange.End; index++ )
                {
                    BetterListViewGroup group = groups[ index ];

                    // The default group's header, and its background here, is drawn only when
                    // ShowDefaultGroupHeader is set; other groups always are.
                    if ( ReferenceEquals( group, defaultGroup ) == false || ShowDefaultGroupHeader )
                    {
                        // Clone before Offset so the stored layout bounds stay in layout
                        // coordinates; only the copy is moved into client coordinates.
                        var bounds = (BetterListViewGroupBounds)( (IBetterListViewLayoutElementDisplayable)group ).LayoutBounds.Clone();
                        bounds.Offset( contentOffset );

                        // Groups are culled by BoundsSpacing, items by BoundsOuterExtended and
                        // columns by BoundsOuter, so spacing and extended areas still repaint when
                        // they alone are dirty.
                        if ( invalidationClientRegion.IntersectsWith( bounds.BoundsSpacing ) )
                        {
                            DrawGroupBackgroundInternal( graphics, group, bounds );
                        }
                    }
                }
            }

            if ( ShowItems && Enabled )
            {
                for ( int index = itemRange.Start; index <= itemRange.End; index++ )
                {
                    BetterListViewItem item = visibleItems[ index ];

                    var bounds = (BetterListViewItemBounds)( (IBetterListViewLayoutElementDisplayable)item ).LayoutBounds.Clone();
                    bounds.Offset( contentOffset );

                    if ( invalidationClientRegion.IntersectsWith( bounds.BoundsOuterExtended ) )
                    {
                        DrawItemBackgroundInternal( graphics, item, bounds );
                    }
                }
            }

            if ( ShowItems )
            {
                // Grid lines are drawn only in Details view, after item backgrounds and before
                // item content, and do not depend on Enabled.
                if ( GridLines != BetterListViewGridLines.None && View == BetterListViewView.Details )
                {
                    if ( contentBoundsInner.Width > 0 && contentBoundsInner.Height > 0 )
                    {
                        BackgroundPainter.DrawGridLines( graphics,
                                                         GridLines,
                                                         columnHeaders,
                                                         columnRange,
                                                         selectableItems,
                                                         selectableItemRange,
                                                         contentBoundsInner,
                                                         contentOffset,
                                                         ColorGridLines );
                    }
                }

                for ( int index = itemRange.Start; index <= itemRange.End; index++ )
                {
                    BetterListViewItem item = visibleItems[ index ];

                    // Items that report a different ListView are skipped in the content pass,
                    // while the background pass above draws them regardless.
                    if ( ReferenceEquals( item.ListView, this ) )
                    {
                        var bounds = (BetterListViewItemBounds)( (IBetterListViewLayoutElementDisplayable)item ).LayoutBounds.Clone();
                        bounds.Offset( contentOffset );

                        if ( invalidationClientRegion.IntersectsWith( bounds.BoundsOuterExtended ) )
                        {
                            DrawItemInternal( graphics, item, bounds );
                        }
                    }
                }
            }

            // Group headers are drawn after items so they stay on top, and without region culling;
            // DrawGroupInternal adds hit-test state.
            if ( ShowGroupHeaders )
            {
                for ( int index = groupRange.Start; index <= groupRange.End; index++ )
                {
                    BetterListViewGroup group = groups[ index ];

                    if ( ReferenceEquals( group, defaultGroup ) == false || ShowDefaultGroupHeader )
                    {
                        var bounds = (BetterListViewGroupBounds)( (IBetterListViewLayoutElementDisplayable)group ).LayoutBounds.Clone();
                        bounds.Offset( contentOffset );
                        DrawGroupInternal( graphics, group, bounds );
                    }
                }
            }

            // The insertion mark needs items or group headers to anchor to;
            // DrawInsertionMarkInternal makes its own further checks.
            if ( ShowItems || ShowGroupHeaders )
            {
                DrawInsertionMarkInternal( graphics, InsertionMark );
            }

            #endregion

            // The drag selection rectangle is rebuilt from the current mouse position on every
            // paint and stays inside the items clip, beneath the headers.
            if ( SelectionState.State == BetterListViewState.ItemSelection )
            {
                OnDrawDragSelection( new BetterListViewDrawDragSelectionEventArgs( graphics, GetSelectionRectangle( PointToClient( MousePosition ) ) ) );
            }

            #region draw headers

            // Headers get their own clip: the column strip intersected with the invalidation
            // region.
            graphics.SetClip( boundsColumns );
            graphics.IntersectClip( invalidationClientRegion );

            if ( ShowColumnHeaders && boundsColumns.Height > 0 )
            {
                // The strip is filled with BackColor first so no stale pixels remain between or
                // behind headers.
                using ( Brush brushBackground = new SolidBrush( BackColor ) )
                {
                    graphics.FillRectangle( brushBackground, boundsColumns );
                }

                for ( int index = columnRange.Start; index <= columnRange.End; index++ )
                {
                    BetterListViewColumnHeader columnHeader = columnHeaders[ index ];
                    var bounds = (BetterListViewColumnHeaderBounds)( (IBetterListViewLayoutElementDisplayable)columnHeader ).LayoutBounds.Clone();
                    bounds.Offset( itemsOrigin );

                    if ( invalidationClientRegion.IntersectsWith( bounds.BoundsOuter ) )
                    {
                        DrawColumnHeaderBackgroundInternal( graphics, columnHeader, bounds );
                        DrawColumnHeaderInternal( graphics, columnHeader, bounds );
                    }
                }

                // Right edge of the last visible column in client coordinates; its layout bounds
                // are unshifted, so itemsOrigin.X is added next.
                int columnsRight = columnRange.IsEmpty ? 0 : ( (IBetterListViewLayoutElementDisplayable)columnHeaders[ columnRange.End ] ).LayoutBounds.BoundsOuter.Right;
                columnsRight += itemsOrigin.X;

                if ( columnsRight < boundsColumns.Right )
                {
                    // Width is boundsColumns.Width - columnsRight + 2. With Left 0, Width 500 and
                    // columnsRight 420, the rectangle spans X 420 to 502, and the header clip
                    // trims the last two pixels.
                    Rectangle boundsUniformColumnHeaderArea = new Rectangle( columnsRight, boundsColumns.Top,
                                                                             boundsColumns.Width - columnsRight + 2, boundsColumns.Height );

                    if ( invalidationClientRegion.IntersectsWith( boundsUniformColumnHeaderArea ) )
                    {
                        BackgroundPainter.DrawColumnHeaderUnusedArea( graphics, boundsUniformColumnHeaderArea, ColumnHeaderBrushes.UnusedBackground );
                    }
                }
            }

            // During a column drag, the captured image of the dragged column follows the mouse,
            // and an insertion mark shows where it would land.
            if ( SelectionState.State == BetterListViewState.ColumnReorder )
            {
                ColumnReorderState data = SelectionState.ColumnReorder;

                var columnBoundsOld = (BetterListViewColumnHeaderBounds)( (IBetterListViewLayoutElementDisplayable)data.ColumnHeader ).LayoutBounds.Clone();
                columnBoundsOld.Offset( itemsOrigin );

                // X is the column's shifted left edge, plus horizontal scrolling since the drag
                // began, plus the mouse movement since then. Left 100, scroll delta 30 and mouse
                // delta 50 give 180.
                Rectangle columnMoveRectangle = new Rectangle( columnBoundsOld.BoundsOuter.Left + ( ScrollPositionHorizontal - data.ScrollPositionHorizontal ) +
                                                               ( mouse.X - data.StartLocation.X ), columnBoundsOld.BoundsOuter.Top, columnBoundsOld.BoundsOuter.Width,
                                                               columnBoundsOld.BoundsOuter.Height );

                Bitmap bitmap = SelectionState.ColumnReorder.ColumnImage;
                graphics.DrawImage( bitmap, columnMoveRectangle, 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel );

                BetterListViewColumnHeader columnHeader;
                BetterListViewHitPart hitLocation;

                // Mouse X is clamped to the column span, Left through Left + columnsExtent.Width -
                // 1, and probed at the header top. With Left 0 and extent 400, X -15 becomes 0 and
                // X 650 becomes 399.
                GetColumnHeaderAt( new Point( Math.Min( Math.Max( mouse.X, boundsColumns.Left ), boundsColumns.Left + columnsExtent.Width - 1 ), boundsColumns.Top ),
                                   out columnHeader, out hitLocation );

                // When no header is found, the drop defaults to the right side of the last column.
                if ( columnHeader == null )
                {
                    columnHeader = Columns[ Columns.Count - 1 ];
                    hitLocation = BetterListViewHitPart.Right;
                }

                // Reassigned to the target header's unshifted bounds: X values below add
                // itemsOrigin.X by hand, while Top is used as stored.
                columnBoundsOld = (BetterListViewColumnHeaderBounds)( (IBetterListViewLayoutElementDisplayable)columnHeader ).LayoutBounds.Clone();

                int columnInsertionMarkX = -1;

                // Right half of the last column puts the mark at its right edge minus one. Left
                // half of any column puts it at that column's left edge. Right half of another
                // column puts it at the next column's left edge, but only if that column is
                // visible; otherwise X stays -1 and no mark is drawn.
                if ( columnHeader.Index == Columns.Count - 1 && ( hitLocation & BetterListViewHitPart.Right ) == BetterListViewHitPart.Right )
                {
                    columnInsertionMarkX = ( columnBoundsOld.BoundsOuter.Right - 1 ) + itemsOrigin.X;
                }
                else if ( ( hitLocation & BetterListViewHitPart.Right ) != BetterListViewHitPart.Right )
                {
                    columnInsertionMarkX = columnBoundsOld.BoundsOuter.Left + itemsOrigin.X;
                }
                else if ( columnHeader.Index < Columns.Count - 1 && Columns[ columnHeader.Index + 1 ].Visible )
                {
                    columnInsertionMarkX = ( (IBetterListViewLayoutElementDisplayable)Columns[ columnHeader.Index + 1 ] ).LayoutBounds.BoundsOuter.Left + itemsOrigin.X;
                }

                if ( columnInsertionMarkX != -1 )
                {
                    // Mark height is the header height plus itemsOrigin.Y. An empty
                    // ColorInsertionMark falls back to ForeColor.
                    ImageHelper.DrawInsertionMark( graphics, new Point( columnInsertionMarkX, columnBoundsOld.BoundsOuter.Top ), columnBoundsOld.BoundsOuter.Height + itemsOrigin.Y, false,
                                                                  ColorInsertionMark.IsEmpty ? ForeColor : ColorInsertionMark, true );
                }
            }

            #endregion

            // Resize guide and scroll bar corner are clipped only to the client rectangle, not to
            // the invalidation region.
            graphics.SetClip( clientRectangle );

            if ( SelectionState.State == BetterListViewState.ColumnResize )
            {
                ColumnResizeState data = SelectionState.ColumnResize;

                // The guide line is shown only while the resize is still being tracked, not after
                // it has been applied. It is placed Width pixels from the column's scrolled left
                // edge, minus one.
                if ( data.Resized == false )
                {
                    // Left 100, itemsOrigin.X -20 and Width 150 give x = 229.
                    int x = ( (IBetterListViewLayoutElementDisplayable)data.ColumnHeader ).LayoutBounds.BoundsOuter.Left + itemsOrigin.X + data.Width - 1;

                    using ( Pen pen = new Pen( ColorColumnResizeLine ) )
                    {
                        // In Details view the guide runs down through the item rows to the content
                        // bottom; in other views it stops at the header bottom.
                        if ( View == BetterListViewView.Details )
                        {
                            graphics.DrawLine( pen, x, clientRectangle.Top, x, ( contentBoundsInner.Bottom - 1 ) );
                        }
                        else
                        {
                            graphics.DrawLine( pen, x, clientRectangle.Top, x, ( (IBetterListViewLayoutElementDisplayable)data.ColumnHeader ).LayoutBounds.BoundsOuter.Bottom - 1 );
                        }
                    }
                }
            }

            // The square where both scroll bars meet belongs to neither bar, so it is filled with
            // the system control color.
            if ( HScrollBarVisible && VScrollBarVisible && clientRectangle.Width > 0 && clientRectangle.Height > 0 )
            {
                graphics.FillRectangle( SystemBrushes.Control, clientRectangle.Right - VScrollBarWidth, ( clientRectangle.Bottom - HScrollBarHeight ), VScrollBarWidth, HScrollBarHeight );
            }

            // The border is drawn only under visual styles, within the invalidation region; the
            // client clip is restored afterwards.
            if ( Application.RenderWithVisualStyles )
            {
                graphics.SetClip( clientRectangle );
                graphics.IntersectClip( invalidationClientRegion );
                ImageHelper.DrawBorder( graphics, clientRectangle );
                graphics.SetClip( clientRectangle );
            }

            // The clip is reset before the base class draws, so base drawing is not limited by any
            // clip set here.
            graphics.ResetClip();

            base.DrawingRedrawCore( graphics );
        }

        /// <inheritdoc />
        protected override void OnBackColorChanged( EventArgs e )
        {
            base.OnBackColorChanged( e );
            // Colors do not affect measurements, so a draw-only invalidation is enough.
            Invalidate( BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw );
            RefreshView();
        }

        /// <inheritdoc />
        protected override void OnEnabledChanged( EventArgs e )
        {
            // Any label edit in progress is ended before the repaint; Enabled controls which
            // backgrounds, insertion marks and group states are drawn.
            FinishLabelEdit( true );
            Invalidate( BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw );
            RefreshView();

            base.OnEnabledChanged( e );
        }

        /// <inheritdoc />
        protected override void OnFontChanged( EventArgs e )
        {
            //resets layout info of all items

            foreach ( BetterListViewColumnHeader columnHeader in Columns )
            {
                // Font changes affect measurement. Scaled images and display data are dropped for
                // columns, items, the default group, the other groups and sub-items, items and
                // groups are marked ClearDirty, and then the full layout is remeasured.
                columnHeader.UnscaleImage();
            }

            foreach ( BetterListViewItem item in this )
            {
                item.UnscaleImage();
            }

            // The default group is reset on its own, separately from the Groups collection loop.
            defaultGroup.UnscaleImage();
            ( (IBetterListViewStateElement)defaultGroup ).SetState( BetterListViewElementState.ClearDirty );

            foreach ( BetterListViewGroup group in Groups )
            {
                group.UnscaleImage();
                ( (IBetterListViewStateElement)group ).SetState( BetterListViewElementState.ClearDirty );
            }

            foreach ( BetterListViewItem item in this )
            {
                foreach ( BetterListViewSubItem subItem in item.SubItems )
                {
                    subItem.UnscaleDisplayData();
                }
            }

            // Items are marked ClearDirty only after all sub-item display data has been unscaled.
            foreach ( BetterListViewItem item in this )
            {
                ( (IBetterListViewStateElement)item ).SetState( BetterListViewElementState.ClearDirty );
            }

            // Queued before base.OnFontChanged, and RefreshView comes last, once the base handler
            // has run.
            Invalidate( BetterListViewInvalidationLevel.MeasureElements, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw );


            base.OnFontChanged( e );
            RefreshView();
        }

        /// <inheritdoc />
        protected override void OnForeColorChanged( EventArgs e )
        {
            base.OnForeColorChanged( e );
            Invalidate( BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw );
            RefreshView();
        }

        /// <inheritdoc />
        protected override void OnPaint( PaintEventArgs eventArgs )
        {
            // When both the design-mode and release-mode checks hold, normal painting is skipped:
            // every item is marked dirty, a full remeasure is queued, and the method returns
            // without calling base.OnPaint.
            if ( BetterListViewGlobals.IsInDesignMode() && GetIsInReleaseMode() )
            {
                foreach ( BetterListViewItem item in this )
                {
                    ( (IBetterListViewStateElement)item ).SetState( BetterListViewElementState.ClearDirty );
                }

                Invalidate( BetterListViewInvalidationLevel.MeasureElements, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw );
                RefreshView();

                return;
            }

            base.OnPaint( eventArgs );
        }

        /// <inheritdoc />
        protected override void OnVisibleChanged( EventArgs eventArgs )
        {
            // Ends any label edit before the visibility change reaches the base class.
            FinishLabelEdit( true );
            base.OnVisibleChanged( eventArgs );
        }

        void DrawGroupBackgroundInternal( Graphics graphics, BetterListViewGroup group, BetterListViewGroupBounds bounds )
        {
            // Bounds arrive already shifted into client coordinates; drawing and customization
            // happen in OnDrawGroupBackground.
            OnDrawGroupBackground( new BetterListViewDrawGroupBackgroundEventArgs( graphics, group, bounds ) );
        }

        void DrawGroupInternal( Graphics graphics, BetterListViewGroup group, BetterListViewGroupBounds bounds )
        {
            // Hit-test locations are passed only for the group under the last hit test; every
            // other group gets None, so only one group can show hot or pressed parts.
            BetterListViewGroupStateInfo stateInfo = GetGroupStateInfo( group , ReferenceEquals( HitTestResult.Group , group ) ? HitTestResult.Locations : BetterListViewHitTestLocations.None );
            OnDrawGroup( new BetterListViewDrawGroupEventArgs( graphics, group, bounds, stateInfo ) );
        }

        /// <summary>
        /// Maps a group's focus, hover, selection, expansion and enabled state to a display variant
        /// and an expand button image. Later checks overwrite earlier ones: focus, then hover, then
        /// selection. Expanded, focused, hovered and selected while enabled gives
        /// ExpandedSelectedHotFocused; disabled gives ExpandedSelectedDisabledHot, dropping focus.
        /// Layouts without expandable groups always count as expanded.
        /// </summary>
        void ComputeGroupDrawState( BetterListViewGroup group, BetterListViewGroupStateInfo stateInfo,
                                    out GroupDrawBounds displayType, out ExpandButtonImage shape )
        {
            bool groupFocused = ( stateInfo.GroupState & BetterListViewGroupState.Focused ) == BetterListViewGroupState.Focused;
            bool groupMouseHover = ( stateInfo.GroupState & BetterListViewGroupState.Hot ) == BetterListViewGroupState.Hot;

            bool allowsExpandableGroups = LayoutGroupsCurrent.AllowsExpandableGroups;
            bool isExpanded = allowsExpandableGroups == false || group.IsExpanded;
            bool groupSelected = CurrentSelection.Groups.Contains( group );
            bool enabled = Enabled;

            displayType = GroupDrawBounds.None;

            if ( groupFocused )
            {
                displayType = GroupDrawBounds.Focused;
            }

            if ( isExpanded == false )
            {
                if ( groupMouseHover )
                {
                    // Collapsed selected variants ignore focus entirely, so selection replaces
                    // CollapsedHotFocused with CollapsedSelectedHot.
                    displayType = groupFocused ? GroupDrawBounds.CollapsedHotFocused : GroupDrawBounds.CollapsedHot;
                }

                if ( groupSelected )
                {
                    if ( enabled == false )
                    {
                        displayType = groupMouseHover ? GroupDrawBounds.CollapsedSelectedDisabledHot : GroupDrawBounds.CollapsedSelectedDisabled;
                    }
                    else
                    {
                        displayType = groupMouseHover ? GroupDrawBounds.CollapsedSelectedHot : GroupDrawBounds.CollapsedSelected;
                    }
                }
            }
            else
            {
                if ( groupMouseHover )
                {
                    displayType = groupFocused ? GroupDrawBounds.ExpandedHotFocused : GroupDrawBounds.ExpandedHot;
                }

                if ( groupSelected )
                {
                    if ( enabled == false )
                    {
                        displayType = groupMouseHover ? GroupDrawBounds.ExpandedSelectedDisabledHot : GroupDrawBounds.ExpandedSelectedDisabled;
                    }
                    else if ( groupMouseHover == false )
                    {
                        displayType = groupFocused ? GroupDrawBounds.ExpandedSelectedFocused : GroupDrawBounds.ExpandedSelected;
                    }
                    else
                    {
                        displayType = groupFocused ? GroupDrawBounds.ExpandedSelectedHotFocused : GroupDrawBounds.ExpandedSelectedHot;
                    }
                }
            }

            // Collapsed button images get a Highlight variant when the group is selected; expanded
            // ones do not. Any state outside the six cases throws.
            shape = ExpandButtonImage.None;
            BetterListViewGroupExpandButtonState state = stateInfo.ExpandButtonState;

            switch ( state )
            {
                case BetterListViewGroupExpandButtonState.CollapsedNormal:
                    shape = groupSelected ? ExpandButtonImage.CollapsedNormalHighlight : ExpandButtonImage.CollapsedNormal;
                    break;

                case BetterListViewGroupExpandButtonState.CollapsedHot:
                    shape = groupSelected ? ExpandButtonImage.CollapsedHotHighlight : ExpandButtonImage.CollapsedHot;
                    break;

                case BetterListViewGroupExpandButtonState.CollapsedPressed:
                    shape = groupSelected ? ExpandButtonImage.CollapsedPressedHighlight : ExpandButtonImage.CollapsedPressed;
                    break;

                case BetterListViewGroupExpandButtonState.ExpandedNormal:
                    shape = ExpandButtonImage.ExpandedNormal;
                    break;

                case BetterListViewGroupExpandButtonState.ExpandedHot:
                    shape = ExpandButtonImage.ExpandedHot;
                    break;

                case BetterListViewGroupExpandButtonState.ExpandedPressed:
                    shape = ExpandButtonImage.ExpandedPressed;
                    break;

                default:
                    throw new ApplicationException( String.Format( "Unknown state: '{0}'", stateInfo.ExpandButtonState ) );
            }
        }

        void DrawInsertionMarkInternal( Graphics graphics, BetterListViewInsertionMark insertionMark )
        {
            // Nothing is drawn when the control is disabled, when the mark or its location is
            // empty, or when the drop is onto an element rather than between elements.
            if ( Enabled == false || insertionMark.IsEmpty || insertionMark.InsertionLocation.IsEmpty || insertionMark.InsertionLocation.DropPart == BetterListViewDropPart.On )
            {
                return;
            }

            Point lineStartPoint;
            int lineDrawingLength;
            bool lineHorizontal;

            // Group target: a horizontal line along the bottom of the group's selection bounds.
            // The copy is shifted right by the expand button offset, and the length shrinks by the
            // same amount.
            if ( insertionMark.InsertionLocation.Address.IsGroup )
            {
                BetterListViewGroup group = GetGroupByAddress( insertionMark.InsertionLocation.Address, true );
                var boundsGroup = (BetterListViewGroupBounds)( (IBetterListViewLayoutElementDisplayable)group ).LayoutBounds.Clone();
                boundsGroup.Offset( ContentOffset );
                int boundsOffset = LayoutGroupsCurrent.GetExpandButtonOffset( group );
                boundsGroup.Offset( new Point( boundsOffset, 0 ) );

                lineStartPoint = new Point( boundsGroup.BoundsSelection.Left, boundsGroup.BoundsSelection.Bottom - 1 );
                lineDrawingLength = boundsGroup.BoundsSelection.Width - boundsOffset;
                lineHorizontal = true;
            }
            else
            {
                BetterListViewItem item = GetItemFromAddress( insertionMark.InsertionLocation.Address );

                // Reads the item's layout state directly, separately from the range culling used
                // by the item loops.
                if ( ( (IBetterListViewStateElement)item ).State != ElementState.Displayed )
                {
                    return; //does not display insertion mark for not visible items
                }

                Point contentOffset = ContentOffset;
                var bounds = (BetterListViewItemBounds)( (IBetterListViewLayoutElementDisplayable)item ).LayoutBounds.Clone();
                bounds.Offset( contentOffset );

                bool viewDetails = View == BetterListViewView.Details;

                // In Details view, when the target level is shallower than the item's, walk up the
                // parents until the level is no deeper than the target. The line spans that
                // ancestor's width, while its height comes from the original item. An item at
                // level 3 with target level 1 climbs to its level-1 ancestor.
                if ( viewDetails && insertionMark.InsertionLocation.Level != -1 && insertionMark.InsertionLocation.Level < item.Level )
                {
                    BetterListViewItem itemCurrent = item;

                    if ( insertionMark.InsertionLocation.Level != -1 )
                    {
                        while ( itemCurrent.ParentItem != null && insertionMark.InsertionLocation.Level < itemCurrent.Level )
                        {
                            itemCurrent = itemCurrent.ParentItem;
                        }
                    }

                    var itemBoundsAbove = (BetterListViewItemBounds)( (IBetterListViewLayoutElementDisplayable)itemCurrent ).LayoutBounds.Clone();
                    itemBoundsAbove.Offset( contentOffset );

                    lineStartPoint = new Point( itemBoundsAbove.BoundsOuterExtended.Left, insertionMark.ShowAfterItem ? bounds.BoundsSpacing.Bottom : bounds.BoundsOuterExtended.Top );
                    lineDrawingLength = itemBoundsAbove.BoundsOuterExtended.Width;
                }
                else if ( viewDetails && insertionMark.InsertionLocation.DropPart == BetterListViewDropPart.Inside )
                {
                    // A drop inside an item draws the line below it, indented to where a child at
                    // Level + 1 would start; the width is clamped at zero.
                    int indentChild = LayoutItemsCurrent.GetChildItemOffset( graphics, Indent, item.Level + 1 );
                    lineStartPoint = new Point( bounds.BoundsOuterExtended.Left + indentChild, bounds.BoundsSpacing.Bottom );
                    lineDrawingLength = Math.Max( bounds.BoundsOuterExtended.Width - indentChild, 0 );
                }
                else
                {
                    // A vertical layout draws a horizontal line at the item's top, or below its
                    // spacing for ShowAfterItem. A horizontal layout draws a vertical line at its
                    // left, or right of its spacing.
                    if ( LayoutItemsCurrent.DirectionVertical )
                    {
                        lineStartPoint = insertionMark.ShowAfterItem ? new Point( bounds.BoundsOuterExtended.Left, bounds.BoundsSpacing.Bottom ) : bounds.BoundsOuterExtended.Location;
                        lineDrawingLength = bounds.BoundsOuterExtended.Width;
                    }
                    else
                    {
                        lineStartPoint = insertionMark.ShowAfterItem ? new Point( bounds.BoundsSpacing.Right, bounds.BoundsOuterExtended.Top ) : bounds.BoundsOuterExtended.Location;
                        lineDrawingLength = bounds.BoundsOuterExtended.Height;
                    }
                }

                // Orientation follows the item layout's direction, including for the
                // Details-specific cases above.
                lineHorizontal = LayoutItemsCurrent.DirectionVertical;
            }

            // The location's offset moves the start along the line and shortens it by the same
            // amount, capped at the line length. Length 200 and offset 30 give a 170-pixel line;
            // offset 250 is capped to 200, leaving length 0.
            int offset = Math.Min( insertionMark.InsertionLocation.Offset, lineDrawingLength );

            if ( offset != 0 )
            {
                if ( lineHorizontal )
                {
                    lineStartPoint = new Point( lineStartPoint.X + offset, lineStartPoint.Y );
                }
                else
                {
                    lineStartPoint = new Point( lineStartPoint.X, lineStartPoint.Y + offset );
                }

                lineDrawingLength -= offset;
            }

            // Color comes from the mark first, then the control's ColorInsertionMark, then
            // BetterListViewInsertionMark.DefaultColor.
            Color color = insertionMark.Color;

            if ( color.IsEmpty )
            {
                color = ColorInsertionMark;
            }

            if ( color.IsEmpty )
            {
                color = BetterListViewInsertionMark.DefaultColor;
            }

            OnDrawInsertionMark( new BetterListViewDrawInsertionMarkEventArgs( graphics, insertionMark.InsertionLocation, lineStartPoint, lineDrawingLength, lineHorizontal, color, insertionMark.Enabled ) );
        }

        void DrawItemBackgroundInternal( Graphics graphics, BetterListViewItem item, BetterListViewItemBounds bounds )
        {
            // Bounds are already in client coordinates; OnDrawItemBackground does the drawing and
            // raises the customization event.
            OnDrawItemBackground( new BetterListViewDrawItemBackgroundEventArgs( graphics, item, bounds ) );
        }

        void DrawItemInternal( Graphics graphics, BetterListViewItem item, BetterListViewItemBounds bounds )
        {
            BetterListViewHitTestInfo hitTestInfo = HitTestResult;
            BetterListViewSubItem subItem;
            BetterListViewHitTestLocations itemHitTestLocations;

            // The item under the hit test gets the full hit locations. An item sharing the hit's
            // selectable item gets only ItemSelection. All others get None and no sub-item.
            if ( ReferenceEquals( hitTestInfo.ItemDisplay, item ) )
            {
                subItem = hitTestInfo.SubItem;
                itemHitTestLocations = HitTestResult.Locations;
            }
            else if ( HitTestResult.ItemSelection != null &&
                      ReferenceEquals( HitTestResult.ItemSelection, item.SelectableItem ) &&
                      ( HitTestResult.Locations & BetterListViewHitTestLocations.ItemSelection ) == BetterListViewHitTestLocations.ItemSelection )
            {
                subItem = HitTestResult.SubItem;
                itemHitTestLocations = BetterListViewHitTestLocations.ItemSelection;
            }
            else
            {
                subItem = null;
                itemHitTestLocations = BetterListViewHitTestLocations.None;
            }

            // The state info combines the item with the sub-item and locations chosen above, so
            // the hot and selection visuals follow the last hit test.
            BetterListViewItemStateInfo stateInfo = GetItemStateInfo( item, subItem, itemHitTestLocations );

            // Enabled and Focused are passed alongside, so the drawing code sees control-level
            // state as well as per-item state.
            OnDrawItem( new BetterListViewDrawItemEventArgs( graphics, Enabled, Focused, item, bounds, stateInfo ) );
        }
        #endregion Methods
    }
}
