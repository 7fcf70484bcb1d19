using System;

namespace ComponentOwl.BetterListView
{
    /// <summary>
    /// Kinds of calls that wait for the control to be updated. At most one call of each kind is
    /// pending; they run in the order of these values.
    /// </summary>
    internal enum BetterListViewPostponedCallType
    {
        AutoResizeColumns,
        EnsureVisible
    }

    /// <summary>
    /// Wait level of a postponed call: a call runs when the control processes a level at or above
    /// the call's own. The values are ordered from the earliest to the latest point.
    /// </summary>
    internal enum PostponedCallKind
    {
        /// <summary>Run at the first opportunity, during layout.</summary>
        Default = 0,
        /// <summary>The content has been laid out.</summary>
        Layout = 1,
        /// <summary>Run once the layout, including the bottom of the content, is fixed.</summary>
        BottomFixed = 2,
        /// <summary>The scroll bars are up to date, so elements can be scrolled into view.</summary>
        EnsureVisible = 3,
        /// <summary>The window handle has been created: every pending call runs.</summary>
        HandleCreated = 4
    }

    /// <summary>A call waiting for the control to be updated.</summary>
    internal struct PostponedCall
    {
        public readonly Delegate method;
        public readonly object[] arguments;
        public readonly PostponedCallKind waitLevel;

        public PostponedCall(Delegate method, object[] arguments, PostponedCallKind waitLevel)
        {
            this.method = method;
            this.arguments = arguments;
            this.waitLevel = waitLevel;
        }
    }
}
