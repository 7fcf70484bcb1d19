using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
    /// <summary>
    /// Base of the list view control: owns the scroll bars, the inner client area, update
    /// suspension, pending invalidation, double-buffered painting and automatic scrolling.
    /// </summary>
    [ToolboxItem(false)]
    public abstract class BetterListViewBase : Control
    {
        /// <summary>Interval of the automatic scrolling timer, in milliseconds.</summary>
        private const int AutoScrollInterval = 50;

        /// <summary>Distance from an edge of the content area within which dragging scrolls.</summary>
        private const int AutoScrollMargin = 16;

        private readonly HScrollBar hScrollBar;
        private readonly VScrollBar vScrollBar;

        private bool hScrollBarVisible;
        private bool vScrollBarVisible;

        // Set while the base itself changes a scroll bar value, so the change is not reported.
        private bool suppressScrollBarEvents;

        private int updateCount;

        // Everything has to be built when the control is first processed.
        private BetterListViewInvalidationInfo invalidationInfo = new BetterListViewInvalidationInfo(BetterListViewInvalidationLevel.Setup, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw, Rectangle.Empty);

        // The control's ResetFontItems and ShouldSerializeFontItems find this field by its name.
        private Font fontItems;

        private bool cacheImages = true;

        private Graphics cachedGraphics;
        private BufferedGraphics drawingBuffer;

        private Timer autoScrollTimer;
        private BetterListViewAutoScrollMode autoScrollMode;

        protected BetterListViewBase()
        {
            this.hScrollBar = new HScrollBar();
            this.vScrollBar = new VScrollBar();

            foreach (ScrollBar scrollBar in new ScrollBar[] { this.hScrollBar, this.vScrollBar })
            {
                scrollBar.Visible = false;
                scrollBar.TabStop = false;
                scrollBar.Scroll += OnScrollBarScrollInternal;
                scrollBar.ValueChanged += OnScrollBarValueChangedInternal;
                Controls.Add(scrollBar);
            }

            AccessibilityInitialize();
        }

        #region Events

        /// <summary>Occurs when the user scrolls the content with a scroll bar.</summary>
        [Category("Action")]
        public event ScrollEventHandler Scroll;

        /// <summary>Occurs when a scroll position has changed.</summary>
        [Category("Property Changed")]
        public event EventHandler ScrollPositionChanged;

        /// <summary>Occurs when the range or page of the horizontal scroll bar has been updated.</summary>
        [Category("Property Changed")]
        public event EventHandler<BetterListViewScrollPropertiesChangedEventArgs> HScrollPropertiesChanged;

        /// <summary>Occurs when the range or page of the vertical scroll bar has been updated.</summary>
        [Category("Property Changed")]
        public event EventHandler<BetterListViewScrollPropertiesChangedEventArgs> VScrollPropertiesChanged;

        #endregion

        #region Appearance

        /// <summary>Font of item texts; the control's font when none is set.</summary>
        [Category("Appearance")]
        public virtual Font FontItems
        {
            get
            {
                return this.fontItems ?? Font;
            }
            set
            {
                if (Equals(this.fontItems, value))
                {
                    return;
                }

                this.fontItems = value;

                // As with the control's other fonts: its font change handling drops cached text
                // measures, measures the elements again and refreshes.
                OnFontChanged(EventArgs.Empty);
            }
        }

        /// <summary>Whether resized images are kept for faster redrawing.</summary>
        [DefaultValue(true)]
        [Category("Performance")]
        public virtual bool CacheImages
        {
            get
            {
                return this.cacheImages;
            }
            set
            {
                this.cacheImages = value;
            }
        }

        /// <summary>Graphics of the control's window, used to measure; null while the control has no handle.</summary>
        internal Graphics CachedGraphics
        {
            get
            {
                return this.cachedGraphics;
            }
        }

        #endregion

        #region Scroll bars

        internal HScrollBar HScrollBar
        {
            get
            {
                return this.hScrollBar;
            }
        }

        internal VScrollBar VScrollBar
        {
            get
            {
                return this.vScrollBar;
            }
        }

        /// <summary>Whether the horizontal scroll bar is shown. A hidden scroll bar scrolls back to its start.</summary>
        internal bool HScrollBarVisible
        {
            get
            {
                return this.hScrollBarVisible;
            }
            set
            {
                SetScrollBarVisible(this.hScrollBar, ref this.hScrollBarVisible, value);
            }
        }

        /// <summary>Whether the vertical scroll bar is shown. A hidden scroll bar scrolls back to its start.</summary>
        internal bool VScrollBarVisible
        {
            get
            {
                return this.vScrollBarVisible;
            }
            set
            {
                SetScrollBarVisible(this.vScrollBar, ref this.vScrollBarVisible, value);
            }
        }

        /// <summary>Scroll positions of both scroll bars.</summary>
        internal Point ScrollPosition
        {
            get
            {
                return new Point(ScrollPositionHorizontal, ScrollPositionVertical);
            }
        }

        /// <summary>Position of the horizontal scroll bar, kept within its scrollable range when set.</summary>
        internal int ScrollPositionHorizontal
        {
            get
            {
                return this.hScrollBar.Value;
            }
            set
            {
                SetScrollBarValue(this.hScrollBar, value);
            }
        }

        /// <summary>Position of the vertical scroll bar, kept within its scrollable range when set.</summary>
        internal int ScrollPositionVertical
        {
            get
            {
                return this.vScrollBar.Value;
            }
            set
            {
                SetScrollBarValue(this.vScrollBar, value);
            }
        }

        internal BetterListViewScrollProperties HScrollProperties
        {
            get
            {
                return new BetterListViewScrollProperties(this.hScrollBar, this.hScrollBarVisible);
            }
        }

        internal BetterListViewScrollProperties VScrollProperties
        {
            get
            {
                return new BetterListViewScrollProperties(this.vScrollBar, this.vScrollBarVisible);
            }
        }

        private void SetScrollBarVisible(ScrollBar scrollBar, ref bool visible, bool value)
        {
            if (visible == value)
            {
                return;
            }

            visible = value;

            if (!value && scrollBar.Value != scrollBar.Minimum)
            {
                // The content is laid out again after a scroll bar shows or hides, so the reset
                // is not reported as scrolling.
                this.suppressScrollBarEvents = true;

                try
                {
                    scrollBar.Value = scrollBar.Minimum;
                }
                finally
                {
                    this.suppressScrollBarEvents = false;
                }
            }

            scrollBar.Visible = value;
        }

        private static void SetScrollBarValue(ScrollBar scrollBar, int value)
        {
            // The last reachable position is Maximum - LargeChange + 1, as with user scrolling.
            int valueMax = Math.Max(scrollBar.Minimum, scrollBar.Maximum - scrollBar.LargeChange + 1);
            int valueNew = Math.Min(Math.Max(value, scrollBar.Minimum), valueMax);

            if (scrollBar.Value != valueNew)
            {
                scrollBar.Value = valueNew;
            }
        }

        private void OnScrollBarScrollInternal(object sender, ScrollEventArgs e)
        {
            if (!this.suppressScrollBarEvents)
            {
                OnScrollBarScroll(sender, e);
            }
        }

        private void OnScrollBarValueChangedInternal(object sender, EventArgs e)
        {
            if (!this.suppressScrollBarEvents)
            {
                OnScrollBarValueChanged(sender, e);
            }
        }

        /// <summary>Called when the user scrolls with one of the scroll bars; raises <see cref="Scroll"/>.</summary>
        protected virtual void OnScrollBarScroll(object sender, ScrollEventArgs e)
        {
            ScrollEventHandler handler = Scroll;

            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>Called when the value of one of the scroll bars has changed; raises <see cref="ScrollPositionChanged"/>.</summary>
        protected virtual void OnScrollBarValueChanged(object sender, EventArgs e)
        {
            EventHandler handler = ScrollPositionChanged;

            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnHScrollPropertiesChanged(BetterListViewScrollPropertiesChangedEventArgs e)
        {
            EventHandler<BetterListViewScrollPropertiesChangedEventArgs> handler = HScrollPropertiesChanged;

            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnVScrollPropertiesChanged(BetterListViewScrollPropertiesChangedEventArgs e)
        {
            EventHandler<BetterListViewScrollPropertiesChangedEventArgs> handler = VScrollPropertiesChanged;

            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region Client area

        /// <summary>The client area of the control, scroll bars included.</summary>
        internal Rectangle ClientRectangleInner
        {
            get
            {
                return ClientRectangle;
            }
        }

        /// <summary>Size of the client area less the visible scroll bars.</summary>
        internal Size ClientSizeInner
        {
            get
            {
                Size size = ClientRectangleInner.Size;

                return new Size(
                    Math.Max(size.Width - (this.vScrollBarVisible ? this.vScrollBar.Width : 0), 0),
                    Math.Max(size.Height - (this.hScrollBarVisible ? this.hScrollBar.Height : 0), 0));
            }
        }

        /// <summary>Computes the area available for content, less the scroll bars that the content needs.</summary>
        /// <param name="widthExceeded">Whether the content is wider than the area, so a horizontal scroll bar is shown.</param>
        /// <param name="heightExceeded">Whether the content is higher than the area, so a vertical scroll bar is shown.</param>
        protected virtual Rectangle GetContentBounds(bool widthExceeded, bool heightExceeded)
        {
            Rectangle bounds = ClientRectangleInner;
            int width = bounds.Width - (heightExceeded ? SystemInformation.VerticalScrollBarWidth : 0);
            int height = bounds.Height - (widthExceeded ? SystemInformation.HorizontalScrollBarHeight : 0);

            return new Rectangle(bounds.Left, bounds.Top, Math.Max(width, 0), Math.Max(height, 0));
        }

        #endregion

        #region Updating and invalidation

        /// <summary>Whether updates are suspended by <see cref="BeginUpdate"/>.</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool IsUpdating
        {
            get
            {
                return this.updateCount != 0;
            }
        }

        /// <summary>Suspends layout and drawing until the matching <see cref="EndUpdate()"/>; calls nest.</summary>
        public void BeginUpdate()
        {
            this.updateCount++;
        }

        /// <summary>Ends an update begun by <see cref="BeginUpdate"/> and refreshes the view when it was the outermost one.</summary>
        public void EndUpdate()
        {
            EndUpdate(false);
        }

        /// <summary>Ends an update begun by <see cref="BeginUpdate"/>.</summary>
        /// <param name="suppressRefresh">
        /// True to leave the pending invalidation for a later refresh, as needed while the control
        /// is processing invalidation itself or is being disposed.
        /// </param>
        public void EndUpdate(bool suppressRefresh)
        {
            if (this.updateCount == 0)
            {
                return;
            }

            this.updateCount--;

            if (this.updateCount == 0 && !suppressRefresh)
            {
                RefreshView();
            }
        }

        /// <summary>The invalidation waiting to be processed by the next refresh.</summary>
        internal BetterListViewInvalidationInfo InvalidationInfo
        {
            get
            {
                return this.invalidationInfo;
            }
            set
            {
                this.invalidationInfo = value;
            }
        }

        /// <summary>Adds a request for layout and drawing work to the pending invalidation; <see cref="RefreshView"/> performs it.</summary>
        internal void Invalidate(BetterListViewInvalidationLevel level, BetterListViewInvalidationFlags flags)
        {
            Invalidate(level, flags, Rectangle.Empty);
        }

        /// <summary>Adds a request for layout and drawing work to the pending invalidation; <see cref="RefreshView"/> performs it.</summary>
        /// <param name="level">Level of layout work.</param>
        /// <param name="flags">Additional work, such as drawing.</param>
        /// <param name="region">Client area to redraw; empty for the whole control.</param>
        internal void Invalidate(BetterListViewInvalidationLevel level, BetterListViewInvalidationFlags flags, Rectangle region)
        {
            this.invalidationInfo = this.invalidationInfo.Merge(level, flags, region);
        }

        /// <summary>
        /// Performs the pending invalidation. The control processes it first; this ends the pass:
        /// the level and region are done, flags whose work could not be done yet stay pending.
        /// </summary>
        internal virtual void RefreshView()
        {
            this.invalidationInfo = new BetterListViewInvalidationInfo(BetterListViewInvalidationLevel.None, this.invalidationInfo.Flags, Rectangle.Empty);
        }

        internal abstract void OnCollectionChanged(BetterListViewElementCollectionBase collection, BetterListViewElementCollectionChangeInfo changeInfo);

        internal abstract void OnElementPropertyChanged(BetterListViewElementCollectionBase collection, ElementPropertyKind elementPropertyType, BetterListViewElementBase element, object oldValue, EventArgs eventArgs);

        /// <summary>Called by a layout when one of its properties has changed: everything is measured and drawn again.</summary>
        internal virtual void OnLayoutPropertyChanged(BetterListViewLayoutBase layout, LayoutPropertyKind layoutPropertyType)
        {
            Invalidate(BetterListViewInvalidationLevel.MeasureElements, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
            RefreshView();
        }

        #endregion

        #region Painting

        /// <summary>Draws the control into its off-screen buffer and shows the redrawn region.</summary>
        internal void DrawingRedraw()
        {
            BufferedGraphics buffer = GetDrawingBuffer();

            if (buffer == null)
            {
                return;
            }

            Rectangle region = this.invalidationInfo.Region;

            DrawingRedrawCore(buffer.Graphics);

            // The window shows the buffer when it paints.
            base.Invalidate(region.IsEmpty ? ClientRectangle : region, false);
        }

        /// <summary>
        /// Draws the control. The control draws its content and calls this last; without visual
        /// styles this draws a sunken border (with them the control draws a flat one).
        /// </summary>
        protected virtual void DrawingRedrawCore(Graphics graphics)
        {
            if (!Application.RenderWithVisualStyles)
            {
                Rectangle bounds = ClientRectangleInner;

                if (bounds.Width > 0 && bounds.Height > 0)
                {
                    ControlPaint.DrawBorder3D(graphics, bounds, Border3DStyle.SunkenOuter);
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Size size = ClientSize;

            if (size.Width > 0 && size.Height > 0)
            {
                bool bufferValid = this.drawingBuffer != null && this.drawingBufferSize == size;

                // Pending drawing, or a buffer that does not match the window, is done now.
                if (!IsUpdating && (!bufferValid || (this.invalidationInfo.Flags & BetterListViewInvalidationFlags.Draw) == BetterListViewInvalidationFlags.Draw))
                {
                    Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);
                    RefreshView();
                    bufferValid = this.drawingBuffer != null && this.drawingBufferSize == size;
                }

                if (!bufferValid)
                {
                    // Drawn here when the refresh could not draw (e.g. while updating).
                    BufferedGraphics buffer = GetDrawingBuffer();

                    if (buffer != null)
                    {
                        this.invalidationInfo = new BetterListViewInvalidationInfo(this.invalidationInfo.Level, this.invalidationInfo.Flags, Rectangle.Empty);
                        DrawingRedrawCore(buffer.Graphics);
                    }
                }

                if (this.drawingBuffer != null)
                {
                    this.drawingBuffer.Render(e.Graphics);
                }
            }

            base.OnPaint(e);
        }

        private Size drawingBufferSize;

        /// <summary>Returns the off-screen buffer matching the client size, or null when there is nothing to draw on.</summary>
        private BufferedGraphics GetDrawingBuffer()
        {
            Size size = ClientSize;

            if (this.cachedGraphics == null || size.Width <= 0 || size.Height <= 0)
            {
                return null;
            }

            if (this.drawingBuffer == null || this.drawingBufferSize != size)
            {
                DisposeDrawingBuffer();

                this.drawingBuffer = BufferedGraphicsManager.Current.Allocate(this.cachedGraphics, new Rectangle(Point.Empty, size));
                this.drawingBufferSize = size;
            }

            return this.drawingBuffer;
        }

        private void DisposeDrawingBuffer()
        {
            if (this.drawingBuffer != null)
            {
                this.drawingBuffer.Dispose();
                this.drawingBuffer = null;
            }
        }

        private void DisposeGraphics()
        {
            DisposeDrawingBuffer();

            if (this.cachedGraphics != null)
            {
                this.cachedGraphics.Dispose();
                this.cachedGraphics = null;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            this.cachedGraphics = CreateGraphics();

            // What was invalidated before the window existed is processed now.
            RefreshView();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            DisposeGraphics();
            base.OnHandleDestroyed(e);
        }

        #endregion

        #region Automatic scrolling

        /// <summary>Whether the content scrolls automatically (while dragging).</summary>
        internal bool AutoScrollEnabled
        {
            get
            {
                return this.autoScrollTimer != null && this.autoScrollTimer.Enabled;
            }
        }

        /// <summary>Starts scrolling the content while the mouse stays near an edge of the content area.</summary>
        internal void AutoScrollStart(BetterListViewAutoScrollMode mode)
        {
            this.autoScrollMode = mode;

            if (this.autoScrollTimer == null)
            {
                this.autoScrollTimer = new Timer();
                this.autoScrollTimer.Interval = AutoScrollInterval;
                this.autoScrollTimer.Tick += OnAutoScrollTimerTick;
            }

            this.autoScrollTimer.Start();
        }

        internal void AutoScrollStop()
        {
            if (this.autoScrollTimer != null)
            {
                this.autoScrollTimer.Stop();
            }
        }

        private void OnAutoScrollTimerTick(object sender, EventArgs e)
        {
            Rectangle bounds = GetContentBounds(this.hScrollBarVisible, this.vScrollBarVisible);
            Point location = PointToClient(MousePosition);

            // Scrolling ends with the drag (no button held) or when the mouse leaves the content.
            if (!IsHandleCreated || MouseButtons == MouseButtons.None ||
                (this.autoScrollMode == BetterListViewAutoScrollMode.Inside && !bounds.Contains(location)))
            {
                AutoScrollStop();
                return;
            }

            if (this.vScrollBarVisible)
            {
                if (location.Y < bounds.Top + AutoScrollMargin)
                {
                    ScrollPositionVertical -= this.vScrollBar.SmallChange;
                }
                else if (location.Y >= bounds.Bottom - AutoScrollMargin)
                {
                    ScrollPositionVertical += this.vScrollBar.SmallChange;
                }
            }

            if (this.hScrollBarVisible)
            {
                if (location.X < bounds.Left + AutoScrollMargin)
                {
                    ScrollPositionHorizontal -= this.hScrollBar.SmallChange;
                }
                else if (location.X >= bounds.Right - AutoScrollMargin)
                {
                    ScrollPositionHorizontal += this.hScrollBar.SmallChange;
                }
            }
        }

        #endregion

        #region Accessibility

        /// <summary>Sets the accessible properties of the control and its scroll bars.</summary>
        protected virtual void AccessibilityInitialize()
        {
            AccessibleRole = AccessibleRole.Client;
            this.hScrollBar.AccessibleRole = AccessibleRole.ScrollBar;
            this.vScrollBar.AccessibleRole = AccessibleRole.ScrollBar;
        }

        #endregion

        /// <summary>Sets the control styles for painting in <see cref="OnPaint"/> from the off-screen buffer.</summary>
        internal void InitializeStyles()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Opaque | ControlStyles.Selectable, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.autoScrollTimer != null)
                {
                    this.autoScrollTimer.Dispose();
                    this.autoScrollTimer = null;
                }

                DisposeGraphics();
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>State of one of the control's scroll bars.</summary>
    public struct BetterListViewScrollProperties
    {
        private readonly bool visible;
        private readonly bool enabled;
        private readonly int minimum;
        private readonly int maximum;
        private readonly int smallChange;
        private readonly int largeChange;
        private readonly int value;

        internal BetterListViewScrollProperties(ScrollBar scrollBar, bool visible)
        {
            this.visible = visible;
            this.enabled = scrollBar.Enabled;
            this.minimum = scrollBar.Minimum;
            this.maximum = scrollBar.Maximum;
            this.smallChange = scrollBar.SmallChange;
            this.largeChange = scrollBar.LargeChange;
            this.value = scrollBar.Value;
        }

        public bool Visible { get { return this.visible; } }
        public bool Enabled { get { return this.enabled; } }
        public int Minimum { get { return this.minimum; } }
        public int Maximum { get { return this.maximum; } }
        public int SmallChange { get { return this.smallChange; } }
        public int LargeChange { get { return this.largeChange; } }
        public int Value { get { return this.value; } }
    }
}
