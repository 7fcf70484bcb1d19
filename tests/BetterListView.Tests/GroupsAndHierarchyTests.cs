/*
 * Tests the grouping and item hierarchy of BetterListView by building a list in a ListViewForm and
 * reading where the control lays out items and group headers. TwoGroups and Tree build the two
 * fixtures, and tests change them by mouse clicks, arrow keys sent through PressArrow, or property
 * setters, calling ListViewForm.Pump before reading bounds. GetItemBounds and GetGroupBounds
 * return null for anything not shown, and the tests rely on that for collapsed or hidden entries.
 * DragListView fakes a drag by moving the real cursor and calling the drag handlers, then waits so
 * the auto-expand timer can fire.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ComponentOwl.BetterListView;
using Xunit;

namespace BetterListView.Tests
{
    public class GroupsAndHierarchyTests
    {
        private static Point Center(Rectangle bounds)
        {
            // Integer division rounds down, so bounds at (10, 20) of size 31 x 15 give (25, 27).
            return new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
        }

        /// <summary>Sends an arrow key the way the message loop does: arrows are command keys (ProcessCmdKey).</summary>
        private static void PressArrow(Control control, Keys key)
        {
            // The key code travels in wParam and lParam is zero, and PreProcessMessage is what
            // routes it to ProcessCmdKey.
            var message = Message.Create(control.Handle, 0x100, (System.IntPtr)(int)key, System.IntPtr.Zero);
            control.PreProcessMessage(ref message);
            // Pumping after the key lets the control finish its changes before the caller asserts.
            ListViewForm.Pump();
        }

        private static BetterListViewItem Item(string text)
        {
            return new BetterListViewItem(new[] { text });
        }

        /// <summary>Two groups of two items ("a0", "a1", "b0", "b1") with groups shown.</summary>
        private static ListViewForm TwoGroups(out BetterListViewGroup first, out BetterListViewGroup second)
        {
            // Items[0] to Items[3] are a0, a1, b0 and b1 in that order, and the tests index them
            // by position.
            var host = new ListViewForm();
            var listView = host.ListView;
            // Items are added between BeginUpdate and EndUpdate, so the layout is built once after
            // all of them are added.
            listView.BeginUpdate();
            listView.ShowGroups = true;
            listView.Columns.Add(new BetterListViewColumnHeader("Name") { Width = 150 });
            first = new BetterListViewGroup("First");
            second = new BetterListViewGroup("Second");
            listView.Groups.Add(first);
            listView.Groups.Add(second);
            foreach (string text in new[] { "a0", "a1" })
                { var item = Item(text); item.Group = first; listView.Items.Add(item); }
            foreach (string text in new[] { "b0", "b1" })
                { var item = Item(text); item.Group = second; listView.Items.Add(item); }
            listView.EndUpdate();
            // The value returned by Show is what the caller disposes through its using block.
            return host.Show();
        }

        /// <summary>"parent" with "child" (which has "grandchild") and "sibling" under it.</summary>
        private static ListViewForm Tree(out BetterListViewItem parent, out BetterListViewItem child)
        {
            var host = new ListViewForm();
            var listView = host.ListView;
            listView.BeginUpdate();
            listView.Columns.Add(new BetterListViewColumnHeader("Name") { Width = 200 });
            parent = Item("parent");
            child = Item("child");
            child.ChildItems.Add(Item("grandchild"));
            parent.ChildItems.Add(child);
            parent.ChildItems.Add(Item("sibling"));
            // Only parent and last are top-level entries of Items, so Items[1] is "last", while
            // child, grandchild and sibling are reachable only through ChildItems.
            listView.Items.Add(parent);
            listView.Items.Add(Item("last"));
            listView.EndUpdate();
            return host.Show();
        }

        [Fact]
        public void GroupsShowHeadersAndCollapseByMouseAndKeyboard()
        {
            BetterListViewGroup first, second;
            using (var host = TwoGroups(out first, out second))
            {
                var listView = host.ListView;
                var events = new List<string>();
                // The events list records the order of collapses and expands, which is checked at
                // the end of the test.
                listView.GroupCollapse += (sender, e) => events.Add("collapse " + e.Group.Header);
                listView.GroupExpand += (sender, e) => events.Add("expand " + e.Group.Header);

                // Each group's header stands above its items.
                BetterListViewGroupBounds firstBounds = listView.GetGroupBounds(first);
                BetterListViewGroupBounds secondBounds = listView.GetGroupBounds(second);
                Assert.NotNull(firstBounds);
                Assert.NotNull(secondBounds);
                Rectangle a1 = listView.GetItemBounds(listView.Items[1]).BoundsOuter;
                Rectangle b0 = listView.GetItemBounds(listView.Items[2]).BoundsOuter;
                // The header's bottom may touch the first item's top, but the two must not
                // overlap.
                Assert.True(firstBounds.BoundsOuter.Bottom <= listView.GetItemBounds(listView.Items[0]).BoundsOuter.Top);
                Assert.True(a1.Bottom <= secondBounds.BoundsOuter.Top && secondBounds.BoundsOuter.Bottom <= b0.Top);

                // A click on the expand button collapses the group: its items go, the next group moves up.
                listView.Click(Center(firstBounds.BoundsExpandButton));
                Assert.False(first.IsExpanded);
                // A collapsed group's items get null bounds because they are no longer laid out.
                Assert.Null(listView.GetItemBounds(listView.Items[0]));
                // Compared with the bounds taken before the click, the second header now starts
                // higher.
                Assert.True(listView.GetGroupBounds(second).BoundsOuter.Top < secondBounds.BoundsOuter.Top);

                // A click on the header text focuses the group; then Right expands it and Left collapses it.
                listView.Click(Center(listView.GetGroupBounds(first).BoundsText));
                PressArrow(listView, Keys.Right);
                Assert.True(first.IsExpanded);
                Assert.NotNull(listView.GetItemBounds(listView.Items[0]));
                PressArrow(listView, Keys.Left);
                Assert.False(first.IsExpanded);

                // Each user action raises exactly one event: the button click, Right and Left.
                Assert.Equal(new[] { "collapse First", "expand First", "collapse First" }, events);
            }
        }

        [Fact]
        public void ChildItemsAreIndentedAndExpandByMouseAndKeyboard()
        {
            BetterListViewItem parent, child;
            using (var host = Tree(out parent, out child))
            {
                var listView = host.ListView;
                var events = new List<string>();
                listView.ItemCollapse += (sender, e) => events.Add("collapse " + e.Item.Text);
                listView.ItemExpand += (sender, e) => events.Add("expand " + e.Item.Text);

                // Items are expanded at first and show their children one level deeper, under them.
                Rectangle parentBounds = listView.GetItemBounds(parent).BoundsOuter;
                Rectangle childBounds = listView.GetItemBounds(child).BoundsOuter;
                // The grandchild is reached through ChildItems because it is not in Items.
                Rectangle grandchildBounds = listView.GetItemBounds(child.ChildItems[0]).BoundsOuter;
                Assert.True(childBounds.Top >= parentBounds.Bottom && grandchildBounds.Top >= childBounds.Bottom);
                Assert.True(childBounds.Left > parentBounds.Left && grandchildBounds.Left > childBounds.Left);
                // Each level is indented by the same step, so grandchild-to-child equals
                // child-to-parent.
                Assert.Equal(grandchildBounds.Left - childBounds.Left, childBounds.Left - parentBounds.Left);

                // A click on the expand button collapses the parent: its descendants leave, the next item moves up.
                Rectangle lastBounds = listView.GetItemBounds(listView.Items[1]).BoundsOuter;
                Rectangle button = listView.GetItemBounds(parent).BoundsExpandButton;
                // An item with children has a non-empty expand button to click on.
                Assert.False(button.IsEmpty);
                listView.Click(Center(button));
                Assert.False(parent.IsExpanded);
                Assert.Null(listView.GetItemBounds(child));
                // After the collapse nothing sits between the parent and the next top-level item,
                // so "last" starts right at the parent's bottom edge.
                Assert.Equal(parentBounds.Bottom, listView.GetItemBounds(listView.Items[1]).BoundsOuter.Top);
                Assert.True(lastBounds.Top > parentBounds.Bottom);

                // With the parent focused, Right expands it and Left collapses it.
                listView.FocusedItem = parent;
                PressArrow(listView, Keys.Right);
                Assert.True(parent.IsExpanded);
                Assert.NotNull(listView.GetItemBounds(child));
                PressArrow(listView, Keys.Left);
                Assert.False(parent.IsExpanded);

                Assert.Equal(new[] { "collapse parent", "expand parent", "collapse parent" }, events);
            }
        }

        [Fact]
        public void DraggingOverCollapsedItemExpandsItWhenCheckAutoExpandAllows()
        {
            using (var form = new Form { ClientSize = new Size(400, 300), StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) })
            {
                // With a 50 ms delay, DragAt keeps the drag in place for 200 ms.
                var listView = new DragListView { Dock = DockStyle.Fill, AutoExpandDelay = 50 };
                form.Controls.Add(listView);
                listView.Columns.Add(new BetterListViewColumnHeader("Name") { Width = 200 });
                var parent = Item("parent");
                parent.ChildItems.Add(Item("child"));
                var other = Item("other");
                other.ChildItems.Add(Item("other child"));
                var dragged = Item("dragged");
                listView.Items.AddRange(new[] { parent, other, dragged });
                // Both parents start collapsed, so only a successful auto-expand can open them.
                parent.IsExpanded = false;
                other.IsExpanded = false;
                form.Show();
                ListViewForm.Pump();

                var targets = new List<string>();
                // The handler records each item asked about and refuses only "other", which lets
                // the test tell an allowed expand from a vetoed one.
                listView.CheckAutoExpand += (sender, e) =>
                {
                    targets.Add(e.TargetItem.Text);
                    e.IsValid = e.TargetItem != other;
                };
                var data = new DataObject();
                // The drag data carries the dragged item together with this list's DragSourceID.
                data.SetData(typeof(BetterListViewItemDragData), new BetterListViewItemDragData(new BetterListViewItemCollection { dragged }, listView.DragSourceID));

                // The first call enters the control; the second only moves within it, so it passes
                // false.
                listView.DragAt(data, listView.GetItemBounds(parent).BoundsOuter, true);
                Assert.True(parent.IsExpanded);
                listView.DragAt(data, listView.GetItemBounds(other).BoundsOuter, false);
                Assert.False(other.IsExpanded);
                // Both items are offered to CheckAutoExpand, once each, although only "parent"
                // opens.
                Assert.Equal(new[] { "parent", "other" }, targets);
            }
        }

        [Fact]
        public void GroupSettingsDecideWhichHeadersAreShown()
        {
            BetterListViewGroup first, second;
            using (var host = TwoGroups(out first, out second))
            {
                var listView = host.ListView;
                var empty = new BetterListViewGroup("Empty");
                listView.Groups.Add(empty);
                var loose = Item("loose");
                // "loose" has no group, so it belongs to the default group.
                listView.Items.Add(loose);
                ListViewForm.Pump();

                // The empty group is hidden; items without a group stand first under the default group header.
                Assert.Null(listView.GetGroupBounds(empty));
                Rectangle looseBounds = listView.GetItemBounds(loose).BoundsOuter;
                Assert.True(looseBounds.Bottom <= listView.GetGroupBounds(first).BoundsOuter.Top);
                // The loose item lies between the default group's header and the first group's
                // header.
                Assert.True(looseBounds.Top >= listView.GetGroupBounds(listView.DefaultGroup).BoundsOuter.Bottom);

                // The empty group gets a header only once ShowEmptyGroups is set.
                listView.ShowEmptyGroups = true;
                ListViewForm.Pump();
                Assert.NotNull(listView.GetGroupBounds(empty));

                // Without the default header the loose item moves up to the top.
                listView.ShowDefaultGroupHeader = false;
                ListViewForm.Pump();
                Assert.True(listView.GetItemBounds(loose).BoundsOuter.Top < looseBounds.Top);

                // Without groups no header is shown and the items stand in the collection's order.
                listView.ShowGroups = false;
                ListViewForm.Pump();
                Assert.Null(listView.GetGroupBounds(first));
                // Starting at -1 lets the first row's top of 0 pass, and each later top must be
                // strictly lower than the one before, following a0, a1, b0, b1 and then loose.
                int previous = -1;
                foreach (BetterListViewItem item in listView.Items)
                {
                    int top = listView.GetItemBounds(item).BoundsOuter.Top;
                    Assert.True(top > previous);
                    previous = top;
                }
            }
        }

        [Fact]
        public void CollapsingGroupMovesFocusToItAndKeepsSelection()
        {
            BetterListViewGroup first, second;
            using (var host = TwoGroups(out first, out second))
            {
                var listView = host.ListView;
                BetterListViewItem a1 = listView.Items[1];
                // The click focuses a1 and selects it.
                listView.Click(Center(listView.GetItemBounds(a1).BoundsOuter));
                Assert.Same(a1, listView.FocusedItem);

                // The group is collapsed in code here, not by a click, and focus still moves to
                // its header.
                first.IsExpanded = false;
                ListViewForm.Pump();
                Assert.Same(first, listView.FocusedGroup);
                listView.Items[0].Selected = true;
                // Selecting the hidden a0 in code keeps a1 selected as well.
                Assert.True(a1.Selected && listView.Items[0].Selected);

                // An item selected in code while hidden is drawn selected once Right expands the focused group.
                PressArrow(listView, Keys.Right);
                Assert.True(first.IsExpanded);
                Rectangle bounds = listView.GetItemBounds(listView.Items[0]).BoundsOuter;
                using (Bitmap bitmap = listView.Snapshot())
                    Assert.NotEqual(Color.White.ToArgb(), bitmap.GetPixel(bounds.Right - 3, bounds.Top + bounds.Height / 2).ToArgb());
            }
        }

        [Fact]
        public void CollapsingItemUnselectsDescendantsAsCollapsedItemUnselectionSays()
        {
            // Each behavior gets a fresh Tree, so no selection state carries over between passes.
            foreach (BetterListViewUnselectionBehavior behavior in new[] { BetterListViewUnselectionBehavior.SelectParent, BetterListViewUnselectionBehavior.StayUnselected, BetterListViewUnselectionBehavior.None })
            {
                BetterListViewItem parent, child;
                using (var host = Tree(out parent, out child))
                {
                    var listView = host.ListView;
                    listView.CollapsedItemUnselection = behavior;
                    BetterListViewItem grandchild = child.ChildItems[0];
                    // The click selects the grandchild and focuses it.
                    listView.Click(Center(listView.GetItemBounds(grandchild).BoundsOuter));
                    Assert.Same(grandchild, listView.FocusedItem);

                    // Collapsed in code: focus moves from the hidden grandchild to the collapsed item.
                    child.IsExpanded = false;
                    ListViewForm.Pump();
                    Assert.Same(child, listView.FocusedItem);
                    // Only None leaves the hidden grandchild selected; only SelectParent selects
                    // the collapsed child, and StayUnselected does neither.
                    Assert.Equal(behavior == BetterListViewUnselectionBehavior.None, grandchild.Selected);
                    Assert.Equal(behavior == BetterListViewUnselectionBehavior.SelectParent, child.Selected);

                    // Collapsed by Left: the same rule holds.
                    listView.FocusedItem = parent;
                    PressArrow(listView, Keys.Left);
                    Assert.False(parent.IsExpanded);
                    // The child is unselected in every pass: under SelectParent the collapse of
                    // parent passes the selection up to parent.
                    Assert.False(child.Selected);
                    Assert.Equal(behavior == BetterListViewUnselectionBehavior.None, grandchild.Selected);
                    Assert.Equal(behavior == BetterListViewUnselectionBehavior.SelectParent, parent.Selected);
                }
            }
        }

        [Fact]
        public void KeyboardMovesBetweenChildAndParentAndIndentSetsTheStep()
        {
            BetterListViewItem parent, child;
            using (var host = Tree(out parent, out child))
            {
                var listView = host.ListView;
                BetterListViewItem grandchild = child.ChildItems[0];
                listView.FocusedItem = grandchild;

                // Left on an item without children goes to its parent, then collapses the parent.
                PressArrow(listView, Keys.Left);
                // The grandchild has no children, so Left moves focus to its parent instead of
                // collapsing anything.
                Assert.Same(child, listView.FocusedItem);
                PressArrow(listView, Keys.Left);
                // The second Left collapses the child itself, and the parent stays open.
                Assert.False(child.IsExpanded);
                Assert.True(parent.IsExpanded);

                // The step is the indent in use before Indent is changed, measured between one
                // level and the next.
                int step = listView.GetItemBounds(child).BoundsOuter.Left - listView.GetItemBounds(parent).BoundsOuter.Left;
                listView.Indent = step + 20;
                ListViewForm.Pump();
                // After Indent is set to step + 20, the distance between the two levels is exactly
                // that value.
                Assert.Equal(step + 20, listView.GetItemBounds(child).BoundsOuter.Left - listView.GetItemBounds(parent).BoundsOuter.Left);
                // A negative Indent is rejected with ArgumentException.
                Assert.Throws<System.ArgumentException>(() => listView.Indent = -2);
            }
        }

        [Fact]
        public void ChildItemsAreShownOnlyInDetailsView()
        {
            BetterListViewItem parent, child;
            using (var host = Tree(out parent, out child))
            {
                var listView = host.ListView;
                listView.View = BetterListViewView.List;
                ListViewForm.Pump();
                Assert.NotNull(listView.GetItemBounds(parent));
                // In List view the parent is still laid out, but its children get no bounds.
                Assert.Null(listView.GetItemBounds(child));
            }
        }

        [Fact]
        public void AutoExpandSkipsDraggedItemsWithAutoCollapseAndOpensGroups()
        {
            using (var form = new Form { ClientSize = new Size(400, 300), StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) })
            {
                // With AutoExpandDelay 0 the wait loop in DragAt runs no pass, so each assertion
                // sees the state just after OnDragOver returns.
                var listView = new DragListView { Dock = DockStyle.Fill, AutoExpandDelay = 0, ShowGroups = true };
                form.Controls.Add(listView);
                listView.ItemReorderMode = BetterListViewItemReorderMode.Enabled;
                listView.ItemReorderOptions = BetterListViewItemReorderOptions.AutoCollapse;
                listView.Columns.Add(new BetterListViewColumnHeader("Name") { Width = 200 });
                // The group starts collapsed, so "grouped" is hidden until the drag opens it.
                var group = new BetterListViewGroup("Closed") { IsExpanded = false };
                listView.Groups.Add(group);
                var parent = Item("parent");
                parent.ChildItems.Add(Item("child"));
                var grouped = Item("grouped");
                grouped.Group = group;
                listView.Items.AddRange(new[] { parent, grouped });
                form.Show();
                ListViewForm.Pump();

                // Reordering collapses the dragged parent; hovering over it does not open it again.
                var data = new DataObject();
                // The dragged item is parent itself, so hovering over it hovers over a dragged
                // item.
                data.SetData(typeof(BetterListViewItemDragData), new BetterListViewItemDragData(new BetterListViewItemCollection { parent }, listView.DragSourceID));
                listView.DragAt(data, listView.GetItemBounds(parent).BoundsOuter, true);
                // AutoCollapse closed the dragged parent, and the hover over it did not open it
                // again.
                Assert.False(parent.IsExpanded);

                // Hovering over a collapsed group's header opens the group.
                listView.DragAt(data, listView.GetGroupBounds(group).BoundsText, false);
                Assert.True(group.IsExpanded);
                Assert.NotNull(listView.GetItemBounds(grouped));
            }
        }

        [Fact]
        public void FirstChildItemMakesRoomForExpandButtonsInEveryRow()
        {
            // Fill(3) supplies the three items read below as Items[0] to Items[2].
            using (var host = new ListViewForm().Fill(3).Show())
            {
                var listView = host.ListView;
                BetterListViewItem item = listView.Items[1];
                // This is the left edge before any item has children.
                int flat = listView.GetItemBounds(item).BoundsOuter.Left;

                // The rows stay aligned: each one leaves room for an expand button once any item has child items.
                item.ChildItems.Add(Item("kid"));
                ListViewForm.Pump();
                Assert.False(listView.GetItemBounds(item).BoundsExpandButton.IsEmpty);
                int left = listView.GetItemBounds(item).BoundsOuter.Left;
                Assert.True(left > flat);
                // The rows without children move by the same amount, so all three stay aligned.
                Assert.Equal(left, listView.GetItemBounds(listView.Items[0]).BoundsOuter.Left);
                Assert.Equal(left, listView.GetItemBounds(listView.Items[2]).BoundsOuter.Left);

                // With no child items left anywhere, every row goes back to the flat left edge.
                item.ChildItems.Clear();
                ListViewForm.Pump();
                Assert.Equal(flat, listView.GetItemBounds(listView.Items[0]).BoundsOuter.Left);
                Assert.Equal(flat, listView.GetItemBounds(item).BoundsOuter.Left);
            }
        }

        [Fact]
        public void LeftOnItemGoesToItsGroupHeaderOnlyWhileGroupsAreShown()
        {
            BetterListViewGroup first, second;
            using (var host = TwoGroups(out first, out second))
            {
                var listView = host.ListView;
                BetterListViewItem a1 = listView.Items[1];
                listView.Click(Center(listView.GetItemBounds(a1).BoundsOuter));
                // With groups shown, Left from an item focuses its group's header.
                PressArrow(listView, Keys.Left);
                Assert.Same(first, listView.FocusedGroup);

                // Without groups there is no header to go to: the focus stays on the item.
                listView.ShowGroups = false;
                ListViewForm.Pump();
                // Clicking a1 again gives it the focus before the second Left.
                listView.Click(Center(listView.GetItemBounds(a1).BoundsOuter));
                PressArrow(listView, Keys.Left);
                Assert.Same(a1, listView.FocusedItem);
                Assert.Null(listView.FocusedGroup);

                // In rows of icons the first item of a group's row has no item on its left.
                listView.ShowGroups = true;
                listView.Items.Add(new BetterListViewItem(new[] { "b2" }) { Group = second });
                // Items now hold a0, a1, b0, b1 and b2, and in LargeIcon view the second group's
                // icons share a row.
                listView.View = BetterListViewView.LargeIcon;
                ListViewForm.Pump();
                // Items[2] is b0, first in its group's row, so nothing lies to its left; b1's left
                // neighbour is b0.
                Assert.Null(listView.FindNearestItem(listView.Items[2], SearchDirectionHint.Left));
                Assert.Same(listView.Items[2], listView.FindNearestItem(listView.Items[3], SearchDirectionHint.Left));
            }
        }

        /// <summary>
        /// Both drag tests wrap a DragListView in a Form disposed by a using block, which disposes
        /// this control too and runs its Dispose override.
        /// </summary>
        private sealed class DragListView : ComponentOwl.BetterListView.BetterListView
        {
            // The expand timer reads the real mouse position; it is put back afterwards for the other tests.
            private Point? savedCursor;

            /// <summary>Drags data into the middle of the bounds and holds it there past AutoExpandDelay.</summary>
            public void DragAt(IDataObject data, Rectangle bounds, bool enter)
            {
                Point screen = PointToScreen(Center(bounds));
                // Only the first call saves the position, so later calls do not overwrite it with
                // a position already moved.
                savedCursor = savedCursor ?? Cursor.Position;
                Cursor.Position = screen;
                // The key state is 0, every effect is allowed, and the effect starts as None.
                var args = new DragEventArgs(data, 0, screen.X, screen.Y, DragDropEffects.All, DragDropEffects.None);
                if (enter)
                    OnDragEnter(args);
                OnDragOver(args);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // Messages are pumped for four times AutoExpandDelay, every 10 ms, so the expand
                // timer can fire and be handled before DragAt returns.
                while (watch.ElapsedMilliseconds < AutoExpandDelay * 4)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                }
            }

            protected override void Dispose(bool disposing)
            {
                // The cursor is put back only if a drag moved it.
                if (savedCursor.HasValue)
                    Cursor.Position = savedCursor.Value;
                base.Dispose(disposing);
            }
        }
    }
}
