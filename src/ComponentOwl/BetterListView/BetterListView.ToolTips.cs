/*
 * Chooses and shows the tooltip for the list element under the mouse, using the current hit-test
 * result and each element's layout bounds. UpdateToolTip runs one branch for a column header,
 * sub-item, item, group or empty content area. It copies that element's tooltip collection, may
 * add an automatic client tip with truncated text, then picks the tip whose region holds the
 * mouse. The element and region form a ToolTipTarget kept in the shared toolTip's Tag, which later
 * calls compare to tell whether the target changed. ClearToolTip resets that tag,
 * ApplyToolTipOptions copies timing settings before each show, and DisposeToolTip detaches the
 * draw and popup handlers before disposal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Resources;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Windows.Forms.VisualStyles;

using ComponentOwl.BetterListView.Collections;

namespace ComponentOwl.BetterListView
{
    #region BetterListView

    public partial class BetterListView
        : BetterListViewBase, IEnumerable<BetterListViewItem>
    {
        #region NativeMethods
        /// <summary>
        /// Win32 entry points from user32 for mouse capture and for loading and setting cursors,
        /// declared through platform invoke.
        /// </summary>
        internal static class NativeMethods
        {
            public const int IDC_HAND = 32649;
            [DllImport("user32.dll", EntryPoint = "GetCapture", CharSet = CharSet.Auto, ExactSpelling = true)]
            public static extern IntPtr GetCapture();
            [DllImport("user32.dll")]
            public static extern int LoadCursor(int hInstance, int lpCursorName);
            [DllImport("user32.dll")]
            public static extern int SetCursor(int hCursor);
        }

        #endregion

        #region Delegates
        private delegate void ColumnAutoResizeHandler(
            Dictionary<BetterListViewColumnHeader, BetterListViewColumnHeaderAutoResizeStyle> columns, int extraPadding,
            bool userCode);

        private delegate void EnsureVisibleHandler(BoundsRequest ensureVisibleData, bool suppressRefresh);
        #endregion

        #region Static Constructor
        /// <summary>
        /// Sets shared defaults once per type; some colors are semi-transparent variants of system
        /// colors, such as alpha 128 over ControlDark for the column resize line and alpha 64 over
        /// Control for the sorted column.
        /// </summary>
        static BetterListView()
        {
            defaultColorColumnResizeLine = Color.FromArgb(128, SystemColors.ControlDark);
            defaultColorGridLines = SystemColors.Control;
            defaultColorSearchHighlight = Color.FromArgb(254, 228, 101);
            defaultColorSearchHighlightBorder = Color.FromArgb(255, 171, 0);
            defaultColorSearchHighlightText = SystemColors.ControlText;
            defaultColorSortedColumn = Color.FromArgb(64, SystemColors.Control);

            // Default search matches by prefix or substring with the listed option flags, over a
            // read-only set holding only the value 0.
            defaultSearchSettings = new BetterListViewSearchSettings(
                BetterListViewSearchMode.PrefixOrSubstring,
                BetterListViewSearchOptions.FirstWordOnly | BetterListViewSearchOptions.PlaySound |
                BetterListViewSearchOptions.PrefixPreference | BetterListViewSearchOptions.UpdateSearchHighlight,
                new ReadOnlySet<int>(new int[] { 0 }));
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Reads the hit location from HitTestResult, but tests Text-location tips against the live
        /// mouse position, so both should describe the same point when this runs.
        /// </summary>
        private void UpdateToolTip()
        {
            // element and rect together identify the target; toolTipInfo stays Empty when no tip
            // applies, and then nothing is shown.
            BetterListViewElementBase element = null;
            var rect = Rectangle.Empty;
            var textPartiallyVisible = false;
            var toolTipInfo = BetterListViewToolTipInfo.Empty;
            var mouseLoc = PointToClient(MousePosition);
            // In details view, sub-item 0 stands for the item itself in the third branch below.
            var isDetailsView = ViewInternal == BetterListViewViewInternal.DetailsColumns;
            var result = HitTestResult;

            // Branches are tried in the order column header, sub-item, item, group, content area,
            // and only the first match runs; each of the first four also needs its Show flag.
            if ((result.Locations & BetterListViewHitTestLocations.ColumnHeader) ==
                BetterListViewHitTestLocations.ColumnHeader && ShowToolTipsColumns)
            {
                result = HitTestResult;
                var column = result.ColumnHeader;
                element = column;
                // The layout bounds are cloned and the clone is moved into client coordinates;
                // column headers are offset by ItemsOrigin, while items, sub-items and groups use
                // ContentOffset.
                var boundsColumn =
                    (BetterListViewColumnHeaderBounds) ((IBetterListViewLayoutElementDisplayable) column).LayoutBounds.Clone();
                boundsColumn.Offset(ItemsOrigin);

                // The automatic entry below is added to this clone, not to column.ToolTips.
                var toolTipCollection = (BetterListViewToolTipInfoCollection) column.ToolTips.Clone();
                // The automatic tip with truncated column text is added only when automatic column
                // tips are allowed and no Client tip exists, so a user-defined Client tip takes
                // precedence.
                if (AllowAutoToolTipsColumns && !toolTipCollection.ContainsLocation(BetterListViewToolTipLocation.Client))
                {
                    toolTipCollection.Add(new BetterListViewToolTipInfo(BetterListViewToolTipLocation.Client,
                                                                        TruncateToolTipText(column.Text), true));
                }

                // Text-location tips carry bounds relative to the element's inner bounds, and the
                // first whose offset region holds the mouse wins. Example: tip bounds (10,2,40,12)
                // with inner bounds at (100,30) are tested as (110,32,40,12).
                foreach (BetterListViewToolTipInfo elementToolTip in toolTipCollection)
                {
                    if (elementToolTip.Location != BetterListViewToolTipLocation.Text)
                        continue;

                    var toolTipBounds = elementToolTip.Bounds;
                    toolTipBounds.Offset(boundsColumn.BoundsInner.Location);

                    if (!toolTipBounds.Contains(mouseLoc))
                        continue;

                    // rect keeps the tip's relative bounds rather than the offset ones, and only
                    // serves as part of the target identity.
                    rect = elementToolTip.Bounds;
                    toolTipInfo = elementToolTip;
                    break;
                }

                // Without a region match, the hit location picks the tip in the order image, text,
                // border, sort glyph, then Client; Client is skipped while the mouse is on the
                // border.
                if (toolTipInfo.IsEmpty)
                {
                    if ((HitTestResult.Locations & BetterListViewHitTestLocations.ColumnHeaderImage) ==
                        BetterListViewHitTestLocations.ColumnHeaderImage &&
                        toolTipCollection.TryGetToolTipInfo(BetterListViewToolTipLocation.Image, out toolTipInfo))
                    {
                        rect = boundsColumn.BoundsImage;
                    }
                    else if ((HitTestResult.Locations & BetterListViewHitTestLocations.ColumnHeaderText) ==
                             BetterListViewHitTestLocations.ColumnHeaderText &&
                             toolTipCollection.TryGetToolTipInfo(BetterListViewToolTipLocation.Text, out toolTipInfo))
                    {
                        rect = boundsColumn.BoundsText;
                    }
                    else if ((HitTestResult.Locations & BetterListViewHitTestLocations.ColumnHeaderBorder) ==
                             BetterListViewHitTestLocations.ColumnHeaderBorder &&
                             toolTipCollection.TryGetToolTipInfo(BetterListViewToolTipLocation.Border, out toolTipInfo))
                    {
                        rect = boundsColumn.BoundsInner;
                    }
                    else if ((HitTestResult.Locations & BetterListViewHitTestLocations.ColumnHeaderSortGlyph) ==
                             BetterListViewHitTestLocations.ColumnHeaderSortGlyph &&
                             toolTipCollection.TryGetToolTipInfo(BetterListViewToolTipLocation.SortGlyph, out toolTipInfo))
                    {
                        rect = boundsColumn.BoundsSortGlyph;
                    }
                    else if ((HitTestResult.Locations & BetterListViewHitTestLocations.ColumnHeaderBorder) !=
                             BetterListViewHitTestLocations.ColumnHeaderBorder && 
                             toolTipCollection.TryGetToolTipInfo(BetterListViewToolTipLocation.Client, out toolTipInfo))
                    {
                        rect = boundsColumn.BoundsOuter;
                    }
                }

                // Text counts as partly visible when layout shrank it, or when its bounds cross
                // any edge of the content area for the current scroll bars. Example: text right
                // edge 210 against content right edge 200 gives true.
                if (boundsColumn.IsTextShrunk)
                {
                    textPartiallyVisible = true;
                }
                else
                {
                    var textBounds = boundsColumn.BoundsText;
                    var contentBounds = GetContentBounds(HScrollBarVisible, VScrollBarVisible);
                    textPartiallyVisible = textBounds.Left < contentBounds.Left || textBounds.Right > contentBounds.Right || textBounds.Top < contentBounds.Top || textBounds.Bottom > contentBounds.Bottom;
                }
            }

            else if ((HitTestResult.Locations & BetterListViewHitTestLocations.SubItem) ==
                     BetterListViewHitTestLocations.SubItem && HitTestResult.SubItem.Index != 0 && ShowToolTipsSubItems)
            {
                // Only sub-items with index above 0 reach here; sub-item 0 falls to the item
                // branch in details view. The bounds come from the owning item's layout at the
                // sub-item's index.
                var subItem = HitTestResult.SubItem;
                var item = subItem.Item;
                element = subItem;
                var boundsSubItem =
                    (BetterListViewSubItemBounds)
                    ((BetterListViewItemBounds) ((IBetterListViewLayoutElementDisplayable) item).LayoutBounds)
                        .SubItemBounds[subItem.Index].Clone();
                boundsSubItem.Offset(ContentOffset);

                var toolTipCollection = (BetterListViewToolTipInfoCollection) subItem.ToolTips.Clone();
                if (AllowAutoToolTipsSubItems && !toolTipCollection.ContainsLocation(BetterListViewToolTipLocation.Client))
                {
                    toolTipCollection.Add(new BetterListViewToolTipInfo(BetterListViewToolTipLocation.Client,
                                                                        TruncateToolTipText(subItem.Text), true));
                }

                foreach (BetterListViewToolTipInfo elementToolTip in toolTipCollection)
                {
                    if (elementToolTip.Location != BetterListViewToolTipLocation.Text)
                        continue;

                    var toolTipBounds = elementToolTip.Bounds;
                    toolTipBounds.Offset(boundsSubItem.BoundsInner.Location);

                    if (!toolTipBounds.Contains(mouseLoc))
                        continue;

                    rect = elementToolTip.Bounds;
                    toolTipInfo = elementToolTip;
                    break;
                }

                // The sub-item fallback order is image, text, then Client, with no border test.
                if (toolTipInfo.IsEmpty)
                {
                    if ((HitTestResult.Locations & BetterListViewHitTestLocations.SubItemImage) ==
                        BetterListViewHitTestLocations.SubItemImage &&
                        toolTipCollection.TryGetToolTipInfo(BetterListViewToolTipLocation.Image, out toolTipInfo))
                    {
                        rect = boundsSubItem.BoundsImage;
                    }
                    else if ((HitTestResult.Locations & BetterListViewHitTestLocations.SubItemText) ==
                             BetterListViewHitTestLocations.SubItemText &&
                             toolTipCollection.TryGetToolTipInfo(BetterListViewToolTipLocation.Text, out toolTipInfo))
                    {
                        rect = boundsSubItem.BoundsText;
                    }
                    else if (toolTipCollection.TryGetToolTipInfo(BetterListViewToolTipLocation.Client, out toolTipInfo))
                    {
                        rect = boundsSubItem.BoundsOuter;
                    }
                }

                if (boundsSubItem.IsTextShrunk)
                {
                    textPartiallyVisible = true;
                }
                else
                {
                    var textBounds = boundsSubItem.BoundsText;
                    var contentBounds = GetContentBounds(HScrollBarVisible, VScrollBarVisible);
                    textPartiallyVisible = textBounds.Left < contentBounds.Left || textBounds.Right > contentBounds.Right || textBounds.Top < contentBounds.Top || textBounds.Bottom > contentBounds.Bottom;
                }
            }

            else if (((isDetailsView && (HitTestResult.Locations & BetterListViewHitTestLocations.SubItem) ==
                                        BetterListViewHitTestLocations.SubItem && HitTestResult.SubItem.Index == 0) ||
                      !isDetailsView && (HitTestResult.Locations & BetterListViewHitTestLocations.Item) ==
                      BetterListViewHitTestLocations.Item) && ShowToolTips)
            {
                // Reached for sub-item 0 in details view, or for any item hit in other views; the
                // tip belongs to the displayed item, and sub-item 0's bounds stand for the item's
                // image and text.
                var item = HitTestResult.ItemDisplay;
                var subItem = HitTestResult.SubItem;
                element = item;
                var boundsItem = (BetterListViewItemBounds) ((IBetterListViewLayoutElementDisplayable) item).LayoutBounds.Clone();
                boundsItem.Offset(ContentOffset);

                var toolTipCollection = (BetterListViewToolTipInfoCollection) item.ToolTips.Clone();
                if (AllowAutoToolTips && !toolTipCollection.ContainsLocation(BetterListViewToolTipLocation.Client))
                {
                    toolTipCollection.Add(new BetterListViewToolTipInfo(BetterListViewToolTipLocation.Client,
                                                                        TruncateToolTipText(item.Text), true));
                }

                foreach (BetterListViewToolTipInfo elementToolTip in toolTipCollection)
                {
                    if (elementToolTip.Location != BetterListViewToolTipLocation.Text)
                        continue;

                    var toolTipBounds = elementToolTip.Bounds;
                    toolTipBounds.Offset(boundsItem.BoundsInner.Location);

                    if (!toolTipBounds.Contains(mouseLoc))
                        continue;

                    rect = elementToolTip.Bounds;
                    toolTipInfo = elementToolTip;
                    break;
                }

                // The item fallback order is expand button, check box of the hit sub-item, image,
                // text, then Client. The Client region is sub-item 0's outer bounds in details
                // view and the extended outer bounds otherwise.
                if (toolTipInfo.IsEmpty)
                {
                    result = HitTestResult;
                    if ((result.Locations & BetterListViewHitTestLocations.ItemExpandButton) ==
                        BetterListViewHitTestLocations.ItemExpandButton &&
                        toolTipCollection.TryGetToolTipInfo(BetterListViewToolTipLocation.ExpandButton,
                                                            out toolTipInfo))
                    {
                        rect = boundsItem.BoundsExpandButton;
                    }
                    else
                    {
                        result = HitTestResult;
                        if ((result.Locations & BetterListViewHitTestLocations.SubItemCheckBox) ==
                            BetterListViewHitTestLocations.SubItemCheckBox &&
                            toolTipCollection.TryGetToolTipInfo(BetterListViewToolTipLocation.CheckBox,
                                                                out toolTipInfo))
                        {
                            // The check box region comes from the sub-item that was hit, while
                            // image and text regions come from sub-item 0.
                            rect = boundsItem.SubItemBounds[subItem.Index].BoundsCheckBox;
                        }
                        else
                        {
                            result = HitTestResult;
                            if ((result.Locations & BetterListViewHitTestLocations.ItemImage) ==
                                BetterListViewHitTestLocations.ItemImage &&
                                toolTipCollection.TryGetToolTipInfo(BetterListViewToolTipLocation.Image,
                                                                    out toolTipInfo))
                            {
                                rect = boundsItem.SubItemBounds[0].BoundsImage;
                            }
                            else
                            {
                                result = HitTestResult;
                                if ((result.Locations & BetterListViewHitTestLocations.ItemText) ==
                                    BetterListViewHitTestLocations.ItemText &&
                                    toolTipCollection.TryGetToolTipInfo(BetterListViewToolTipLocation.Text,
                                                                        out toolTipInfo))
                                {
                                    rect = boundsItem.SubItemBounds[0].BoundsText;
                                }
                                else if (
                                    toolTipCollection.TryGetToolTipInfo(BetterListViewToolTipLocation.Client,
                                                                        out toolTipInfo))
                                {
                                    rect = isDetailsView
                                               ? boundsItem.SubItemBounds[0].BoundsOuter
                                               : boundsItem.BoundsOuterExtended;
                                }
                            }
                        }
                    }
                }

                // Partial visibility for items is judged from sub-item 0's text only.
                if (boundsItem.SubItemBounds[0].IsTextShrunk)
                {
                    textPartiallyVisible = true;
                }
                else
                {
                    var textBounds = boundsItem.SubItemBounds[0].BoundsText;
                    var contentBounds = GetContentBounds(HScrollBarVisible, VScrollBarVisible);
                    textPartiallyVisible = textBounds.Left < contentBounds.Left || textBounds.Right > contentBounds.Right || textBounds.Top < contentBounds.Top || textBounds.Bottom > contentBounds.Bottom;
                }
            }

            else if ((HitTestResult.Locations & BetterListViewHitTestLocations.Group) ==
                     BetterListViewHitTestLocations.Group && ShowToolTipsGroups)
            {
                // Groups follow the same steps, using the header text for the automatic tip. Their
                // fallback order is expand button, image, text, then Client.
                result = HitTestResult;
                var group = result.Group;
                element = group;
                var boundsGroup = (BetterListViewGroupBounds) ((IBetterListViewLayoutElementDisplayable) group).LayoutBounds.Clone();
                boundsGroup.Offset(ContentOffset);

                var toolTipCollection = (BetterListViewToolTipInfoCollection) group.ToolTips.Clone();
                if (AllowAutoToolTipsGroups && !toolTipCollection.ContainsLocation(BetterListViewToolTipLocation.Client))
                {
                    toolTipCollection.Add(new BetterListViewToolTipInfo(BetterListViewToolTipLocation.Client,
                                                                        TruncateToolTipText(group.Header), true));
                }

                foreach (BetterListViewToolTipInfo elementToolTip in toolTipCollection)
                {
                    if (elementToolTip.Location != BetterListViewToolTipLocation.Text)
                        continue;

                    var toolTipBounds = elementToolTip.Bounds;
                    toolTipBounds.Offset(boundsGroup.BoundsInner.Location);

                    if (!toolTipBounds.Contains(mouseLoc))
                        continue;

                    rect = elementToolTip.Bounds;
                    toolTipInfo = elementToolTip;
                    break;
                }

                if (toolTipInfo.IsEmpty)
                {
                    result = HitTestResult;
                    if ((result.Locations & BetterListViewHitTestLocations.GroupExpandButton) ==
                        BetterListViewHitTestLocations.GroupExpandButton &&
                        toolTipCollection.TryGetToolTipInfo(BetterListViewToolTipLocation.ExpandButton,
                                                            out toolTipInfo))
                    {
                        rect = boundsGroup.BoundsExpandButton;
                    }
                    else
                    {
                        result = HitTestResult;
                        if ((result.Locations & BetterListViewHitTestLocations.GroupImage) ==
                            BetterListViewHitTestLocations.GroupImage &&
                            toolTipCollection.TryGetToolTipInfo(BetterListViewToolTipLocation.Image, out toolTipInfo))
                        {
                            rect = boundsGroup.BoundsImage;
                        }
                        else
                        {
                            result = HitTestResult;
                            if ((result.Locations & BetterListViewHitTestLocations.GroupText) ==
                                BetterListViewHitTestLocations.GroupText &&
                                toolTipCollection.TryGetToolTipInfo(BetterListViewToolTipLocation.Text, out toolTipInfo))
                            {
                                rect = boundsGroup.BoundsText;
                            }
                            else if (
                                toolTipCollection.TryGetToolTipInfo(BetterListViewToolTipLocation.Client, out toolTipInfo))
                            {
                                rect = boundsGroup.BoundsOuter;
                            }
                        }
                    }
                }

                if (boundsGroup.IsTextShrunk)
                {
                    textPartiallyVisible = true;
                }
                else
                {
                    var textBounds = boundsGroup.BoundsText;
                    var contentBounds = GetContentBounds(HScrollBarVisible, VScrollBarVisible);
                    textPartiallyVisible = textBounds.Left < contentBounds.Left || textBounds.Right > contentBounds.Right || textBounds.Top < contentBounds.Top || textBounds.Bottom > contentBounds.Bottom;
                }
            }

            else if ((HitTestResult.Locations & BetterListViewHitTestLocations.ContentArea) ==
                     BetterListViewHitTestLocations.ContentArea)
            {
                // In the empty content area only the control-wide ToolTipInfo applies; no
                // automatic tip is created here.
                if (!ToolTipInfo.IsEmpty)
                {
                    var clientBounds = ClientRectangleInner;
                    // A Text-location control tip is placed relative to ClientRectangleInner; when
                    // the mouse is outside it, the whole inner client rectangle becomes the
                    // region.
                    if (ToolTipInfo.Location == BetterListViewToolTipLocation.Text)
                    {
                        var elementToolTip = ToolTipInfo;
                        var toolTipBounds = new Rectangle(clientBounds.Left + elementToolTip.Bounds.Left, clientBounds.Top + elementToolTip.Bounds.Top,
                                               elementToolTip.Bounds.Width, elementToolTip.Bounds.Height);
                        if (toolTipBounds.Contains(mouseLoc))
                        {
                            rect = elementToolTip.Bounds;
                            toolTipInfo = elementToolTip;
                        }
                    }

                    if (toolTipInfo.IsEmpty)
                    {
                        rect = clientBounds;
                        toolTipInfo = ToolTipInfo;
                    }

                    // Forced false, so a control tip that shows only on partial text visibility
                    // never appears in the content area.
                    textPartiallyVisible = false;
                }
            }

            // element stays null and rect empty when no branch matched.
            var toolTipTarget = new ToolTipTarget(element, rect);
            var toolTipTargetOld = (ToolTipTarget) toolTip.Tag;

            // Any change of element or region hides the current tip. Because toolTipTargetOld
            // still holds the earlier non-empty tag, the new tip is not set in this call but in a
            // later one, once the stored tag reads Empty.
            if (toolTipTarget != toolTipTargetOld)
            {
                ClearToolTip();
            }

            // Nothing is shown unless the previous tag is empty and a tip was found.
            if (!toolTipTargetOld.IsEmpty || toolTipInfo.IsEmpty)
                return;

            // Tips flagged ShowOnPartialTextVisibility appear only when the text is shrunk or
            // clipped.
            if (toolTipInfo.ShowOnPartialTextVisibility && !textPartiallyVisible)
                return;

            // Clears again so that only this tip's text is registered before the options and tag
            // are set.
            ClearToolTip();

            ApplyToolTipOptions();
            // The stored target lets later calls detect when the mouse moves to a different
            // element or region.
            toolTip.Tag = toolTipTarget;

            // Empty colors fall back to the tooltip defaults.
            toolTip.BackColor = toolTipInfo.ToolTipBackColor.IsEmpty
                                    ? BetterListViewToolTipInfo.DefaultToolTipBackColor
                                    : toolTipInfo.ToolTipBackColor;
            toolTip.ForeColor = toolTipInfo.ToolTipForeColor.IsEmpty
                                    ? BetterListViewToolTipInfo.DefaultToolTipForeColor
                                    : toolTipInfo.ToolTipForeColor;
            toolTip.IsBalloon = toolTipInfo.ToolTipIsBalloon;
            toolTip.OwnerDraw = toolTipInfo.ToolTipOwnerDraw;
            toolTip.StripAmpersands = toolTipInfo.ToolTipStripAmpersands;
            toolTip.ToolTipIcon = toolTipInfo.ToolTipIcon;
            toolTip.ToolTipTitle = toolTipInfo.ToolTipTitle;
            // The text is registered on the control itself, so the standard ToolTip shows it after
            // its configured delays.
            toolTip.SetToolTip(this, toolTipInfo.Text);
        }

        /// <summary>
        /// Same effect as ClearToolTip; options are reapplied on the next show.
        /// </summary>
        private void ResetToolTip()
        {
            ClearToolTip();
        }

        /// <summary>
        /// Copies timing and display settings from ToolTipOptions; it runs before each show, so
        /// option changes take effect with the next tip.
        /// </summary>
        private void ApplyToolTipOptions()
        {
            toolTip.AutomaticDelay = ToolTipOptions.AutomaticDelay;
            toolTip.AutoPopDelay = ToolTipOptions.AutoPopDelay;
            toolTip.InitialDelay = ToolTipOptions.InitialDelay;
            toolTip.ReshowDelay = ToolTipOptions.ReshowDelay;
            toolTip.ShowAlways = ToolTipOptions.ShowAlways;
            toolTip.UseAnimation = ToolTipOptions.UseAnimation;
            toolTip.UseFading = ToolTipOptions.UseFading;
        }

        private void ClearToolTip()
        {
            // Removes every text registered on the tooltip and resets the tag to ToolTipTarget.Empty.
            toolTip.RemoveAll();
            toolTip.Hide(this);
            toolTip.Tag = ToolTipTarget.Empty;
        }

        /// <summary>
        /// Handlers are removed before disposal so the tooltip no longer holds delegates pointing
        /// back to this control.
        /// </summary>
        private void DisposeToolTip()
        {
            toolTip.Draw -= HandleDrawToolTip;
            toolTip.Popup -= HandlePopupToolTip;
            toolTip.Dispose();
        }

        /// <summary>
        /// Forwards the owner-draw event to OnDrawToolTip; ToolTip raises Draw only when OwnerDraw
        /// is true, which comes from ToolTipOwnerDraw.
        /// </summary>
        private void HandleDrawToolTip(object sender, DrawToolTipEventArgs e)
        {
            OnDrawToolTip(e);
        }

        private void HandlePopupToolTip(object sender, PopupEventArgs e)
        {
            OnPopupToolTip(e);
        }

        /// <summary>
        /// Text shorter than MaximumToolTipTextLength passes unchanged; otherwise it keeps
        /// MaximumToolTipTextLength - 1 characters and appends a resource string. Example: with a
        /// limit of 100, a 150-character text keeps 99 characters plus the suffix, and a text of
        /// exactly 100 characters is also cut.
        /// </summary>
        private string TruncateToolTipText(string value)
        {
            if (value.Length < MaximumToolTipTextLength)
                return value;

            return value.Substring(0, MaximumToolTipTextLength - 1) + ResourceStrings.Get(14980);
        }
        #endregion
    }

    #endregion
}
