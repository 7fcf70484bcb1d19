using System;
using System.Diagnostics;
using System.Drawing;

namespace ComponentOwl.BetterListView
{
    public partial class BetterListView
    {
        private static bool? isInReleaseMode;

        /// <summary>
        /// Sets the settings that have no field initializer to their defaults and creates the
        /// default group, which holds the items of no group.
        /// </summary>
        private void InitializeDefaults()
        {
            BackColor = SystemColors.Window;

            this.checkBoxes = DefaultCheckBoxes;
            this.columnReorderMode = DefaultColumnReorderMode;
            this.contextMenuPlacement = BetterListViewContextMenuPlacement.Default;
            this.hideSelectionMode = DefaultHideSelectionMode;
            this.itemReorderMode = DefaultItemReorderMode;
            this.itemReorderOptions = DefaultItemReorderOptions;
            this.labelEditActivation = BetterListViewLabelEditActivation.Default;
            this.labelEditModeItems = DefaultLabelEditModeItems;
            this.labelEditModeSubItems = DefaultLabelEditModeSubItems;
            this.allowDrag = DefaultAllowDrag;
            this.allowDrop = DefaultAllowDrop;
            this.circularSelection = DefaultCircularSelection;
            this.dragSelectionInversion = DefaultDragSelectionInversion;

            CreateDefaultGroup();
        }

        /// <summary>The scroll bars never keep the focus: it goes back to the list.</summary>
        private void OnScrollBarGotFocus(object sender, EventArgs e)
        {
            if (CanFocus)
            {
                Focus();
            }
        }

        /// <summary>Whether this assembly was built without debugging support (a release build).</summary>
        private static bool GetIsInReleaseMode()
        {
            if (!isInReleaseMode.HasValue)
            {
                object[] attributes = typeof(BetterListView).Assembly.GetCustomAttributes(typeof(DebuggableAttribute), false);

                isInReleaseMode = attributes.Length == 0 || !((DebuggableAttribute)attributes[0]).IsJITTrackingEnabled;
            }

            return isInReleaseMode.Value;
        }

        /// <summary>
        /// Returns the area that an item covers when drawn (in content coordinates): its extended
        /// outer bounds, one pixel taller on each side when items share a boundary line.
        /// </summary>
        private Rectangle GetItemInvalidationBounds(BetterListViewItem item)
        {
            Rectangle bounds = ((IBetterListViewLayoutElementDisplayable)item).LayoutBounds.BoundsOuterExtended;

            if (LayoutItemsCurrent.SingleBoundary)
            {
                bounds = new Rectangle(bounds.Left, bounds.Top - 1, bounds.Width, bounds.Height + 2);
            }

            return bounds;
        }

        /// <summary>
        /// Lets the items collection refuse, before the list changes, an added or set item that the
        /// data binding refuses (SyncItemChangesToData throws for them while bound).
        /// </summary>
        internal void CheckItemChangeToData(BetterListViewElementCollectionChangeType changeType)
        {
            SyncItemChangesToData(new BetterListViewElementCollectionChangeInfo(changeType, new System.Collections.Generic.Dictionary<BetterListViewElementBase, int>()));
        }
    }
}
