using System;
using System.Drawing;

namespace ComponentOwl.BetterListView
{
    /// <summary>
    /// How much of the control has to be recomputed. The values are ordered: processing a level
    /// also runs every step of the lower levels (see ProcessInvalidation).
    /// </summary>
    public enum BetterListViewInvalidationLevel
    {
        /// <summary>Nothing is recomputed; only the flags (e.g. Draw) apply.</summary>
        None = 0,
        /// <summary>The ranges of displayed elements are recomputed.</summary>
        Cache = 1,
        /// <summary>The scroll bars are updated.</summary>
        Scroll = 2,
        /// <summary>Scroll bar visibility is computed again.</summary>
        Resize = 3,
        /// <summary>The content is laid out again.</summary>
        Layout = 4,
        /// <summary>Bounds of elements are computed again.</summary>
        ElementBounds = 5,
        /// <summary>Bounds of the whole content are computed again.</summary>
        ContentBounds = 6,
        /// <summary>The content is measured again.</summary>
        MeasureContent = 7,
        /// <summary>Every element is measured again.</summary>
        MeasureElements = 8,
        /// <summary>The content has changed: the lists of displayed elements are built again.</summary>
        Setup = 9
    }

    /// <summary>Additional work requested along with an invalidation level.</summary>
    [Flags]
    public enum BetterListViewInvalidationFlags
    {
        None = 0,
        /// <summary>The control has to be redrawn.</summary>
        Draw = 1,
        /// <summary>Element positions have to be recalculated.</summary>
        Position = 2,
        /// <summary>The invalidated element measures itself again.</summary>
        MeasureElementSelf = 4
    }

    /// <summary>Pending invalidation: level, flags and the client region to redraw (empty means all of it).</summary>
    public struct BetterListViewInvalidationInfo
    {
        private readonly BetterListViewInvalidationLevel level;
        private readonly BetterListViewInvalidationFlags flags;
        private readonly Rectangle region;

        public BetterListViewInvalidationInfo(BetterListViewInvalidationLevel level, BetterListViewInvalidationFlags flags, Rectangle region)
        {
            this.level = level;
            this.flags = flags;
            this.region = region;
        }

        public BetterListViewInvalidationLevel Level
        {
            get { return this.level; }
        }

        public BetterListViewInvalidationFlags Flags
        {
            get { return this.flags; }
        }

        public Rectangle Region
        {
            get { return this.region; }
        }

        /// <summary>
        /// Combines this pending invalidation with a new request: the higher level wins, flags add
        /// up, and redraw regions join (an empty region stands for the whole client area).
        /// </summary>
        public BetterListViewInvalidationInfo Merge(BetterListViewInvalidationLevel levelNew, BetterListViewInvalidationFlags flagsNew, Rectangle regionNew)
        {
            BetterListViewInvalidationLevel levelMerged = (BetterListViewInvalidationLevel)Math.Max((int)this.level, (int)levelNew);
            Rectangle regionMerged = this.region;

            if ((flagsNew & BetterListViewInvalidationFlags.Draw) == BetterListViewInvalidationFlags.Draw)
            {
                if ((this.flags & BetterListViewInvalidationFlags.Draw) != BetterListViewInvalidationFlags.Draw)
                {
                    regionMerged = regionNew;
                }
                else if (this.region.IsEmpty || regionNew.IsEmpty)
                {
                    regionMerged = Rectangle.Empty;
                }
                else
                {
                    regionMerged = Rectangle.Union(this.region, regionNew);
                }
            }

            return new BetterListViewInvalidationInfo(levelMerged, this.flags | flagsNew, regionMerged);
        }

        public override string ToString()
        {
            return string.Format("{0}, {1}, {2}", this.level, this.flags, this.region);
        }
    }
}
