/*
 * Drives drag and drop, hit testing and scrolling of the list by calling its protected input
 * handlers through reflection, one call per simulated event. DragAndDrop plays the drag loop in
 * order (enter, over, then optionally drop), carrying over the effect that the control chose in
 * the over step. InItem and the controls' own rect getters give the client points that each step
 * aims at. Reorderable and TwoGroups build shown lists with reordering turned on, and the tests
 * then read back events, insertion marks, item order, groups and scroll positions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using ComponentOwl.BetterListView;
using Xunit;

namespace BetterListView.Tests
{
    public class DragDropHitTestScrollingTests
    {
        // Calls one of the control's protected input handlers (OnDragEnter, OnMouseWheel, ...).
        private static void Raise(Control control, string handler, object args)
        {
            // GetMethod with only a name and flags throws AmbiguousMatchException if more than one
            // non-public instance method has that name, and returns null for a name it cannot
            // find. The handler is looked up on BetterListView, so any subclass passed in still
            // runs that type's implementation.
            typeof(ComponentOwl.BetterListView.BetterListView).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new[] { args });
            // Pump runs after every simulated event, so each assertion reads the state left after
            // that event.
            ListViewForm.Pump();
        }

        // The data a drag of these items from a control with the given source id carries.
        private static DataObject DragData(string sourceId, params BetterListViewItem[] items)
        {
            var data = new DataObject();
            data.SetData(typeof(BetterListViewItemDragData), new BetterListViewItemDragData(new BetterListViewItemCollection(items), sourceId));
            return data;
        }

        // Drags the data into the control, over the client point and drops it there, as the drag loop does.
        private static DragEventArgs DragAndDrop(TestListView listView, IDataObject data, Point client, bool drop = true)
        {
            Point screen = listView.PointToScreen(client);
            const DragDropEffects allowed = DragDropEffects.Move | DragDropEffects.Copy;
            Raise(listView, "OnDragEnter", new DragEventArgs(data, 1, screen.X, screen.Y, allowed, DragDropEffects.None));
            // This instance is kept so the test can read back the Effect that the control's
            // OnDragOver set on it.
            var over = new DragEventArgs(data, 1, screen.X, screen.Y, allowed, DragDropEffects.None);
            Raise(listView, "OnDragOver", over);
            if (drop)
                Raise(listView, "OnDragDrop", new DragEventArgs(data, 0, screen.X, screen.Y, allowed, over.Effect));
            return over;
        }

        // A point in the item's row: dy from its middle.
        private static Point InItem(TestListView listView, BetterListViewItem item, int dy)
        {
            Rectangle bounds = listView.GetItemBounds(item).BoundsOuter;
            // Example: bounds with top 40 and height 20 give y = 40 + 10 + dy, so dy 5 gives 55,
            // in the lower half of the row; dy 0 aims at the exact middle.
            return new Point(bounds.Left + 5, bounds.Top + bounds.Height / 2 + dy);
        }

        /// <summary>
        /// Joins the items' texts with commas, so an item order can be compared as one string, for
        /// example "a,b".
        /// </summary>
        private static string Texts(IEnumerable<BetterListViewItem> items)
        {
            var texts = new List<string>();
            foreach (BetterListViewItem item in items)
                texts.Add(item.Text);
            return string.Join(",", texts);
        }

        private static ListViewForm Reorderable(int count)
        {
            var host = new ListViewForm().Fill(count).Show();
            host.ListView.ItemReorderMode = BetterListViewItemReorderMode.Enabled;
            return host;
        }

        // Groups shown: item "a" in the first group, "b" in the second.
        private static ListViewForm TwoGroups(BetterListViewItemReorderOptions options)
        {
            // Fill(0) gives a list with no items, so the two items below are the only ones.
            var host = Reorderable(0);
            var listView = host.ListView;
            listView.ShowGroups = true;
            listView.ItemReorderOptions = options;
            // The items below use Groups[0] and Groups[1], so a group must already sit at index 0
            // and "Second" becomes index 1.
            listView.Groups.Add(new BetterListViewGroup("Second"));
            listView.Items.Add(new BetterListViewItem(new[] { "a" }) { Group = listView.Groups[0] });
            listView.Items.Add(new BetterListViewItem(new[] { "b" }) { Group = listView.Groups[1] });
            ListViewForm.Pump();
            return host;
        }

        [Fact]
        public void DroppingOwnItemsBelowAnItemReordersThem()
        {
            using (var host = Reorderable(5))
            {
                var listView = host.ListView;
                var events = new List<string>();
                listView.ItemDrag += (s, e) => events.Add("drag");
                listView.CheckItemReorder += (s, e) => events.Add("check");
                listView.ItemReorder += (s, e) => events.Add("reorder");
                listView.ItemReordered += (s, e) => events.Add("reordered");

                // The source id equals the control's own DragSourceID, which makes the drag count
                // as the control's own items, so a drop is a reorder and not a foreign drop.
                IDataObject data = DragData(listView.DragSourceID, listView.Items[0]);
                Point below3 = InItem(listView, listView.Items[3], 5);
                // The first pass stops after OnDragOver, so the feedback can be checked before
                // anything moves.
                DragEventArgs over = DragAndDrop(listView, data, below3, false);

                // The feedback: Move, and an insertion mark after item 3.
                Assert.Equal(DragDropEffects.Move, over.Effect);
                Assert.Contains("drag", events);
                Assert.Equal(BetterListViewDropPart.After, listView.InsertionMark.InsertionLocation.DropPart);
                Assert.Same(listView.Items[3], listView.GetItemFromAddress(listView.InsertionMark.InsertionLocation.Address));

                // The second pass replays the whole sequence, including enter and over, and then
                // drops. Item 0 lands after item 3: 0,1,2,3,4 becomes 1,2,3,0,4.
                DragAndDrop(listView, data, below3);
                Assert.Equal("item 1,item 2,item 3,item 0,item 4", Texts(listView.Items));
                Assert.Equal("reorder", events[events.Count - 2]);
                Assert.Equal("reordered", events[events.Count - 1]);
                // After the drop the insertion mark is cleared.
                Assert.True(listView.InsertionMark.IsEmpty);
            }
        }

        [Fact]
        public void HitTestAndGeometryNameTheSameElements()
        {
            // The list is shown only after ShowGroups is set, so the first layout already has
            // groups.
            using (var host = new ListViewForm().Fill(4))
            {
                var listView = host.ListView;
                listView.ShowGroups = true;
                host.Show();
                BetterListViewGroup group = listView.Groups[0];
                BetterListViewItem item = listView.Items[2];

                Rectangle row = listView.GetItemRect(2);
                Rectangle cell = listView.GetSubItemRect(2, 1);
                Rectangle header = listView.GetGroupRect(0);
                // GetItemRect with no portion argument returns the extended outer bounds, the same
                // rectangle that GetItemBounds reports.
                Assert.Equal(listView.GetItemBounds(item).BoundsOuterExtended, row);
                Assert.True(header.Bottom <= listView.GetItemRect(0).Top, header + " above items");

                Rectangle label = listView.GetItemRect(2, BetterListViewItemBoundsPortion.Label);
                Point inText = new Point(label.Left + 2, label.Top + label.Height / 2);
                BetterListViewHitTestInfo info = listView.HitTest(inText);
                Assert.Same(item, info.ItemDisplay);
                Assert.Same(item.SubItems[0], info.SubItem);
                // Locations is a flag set, so only the Item bit is masked out and compared.
                Assert.Equal(BetterListViewHitTestLocations.Item, info.Locations & BetterListViewHitTestLocations.Item);
                Assert.Same(item, listView.GetItemAt(inText));
                Assert.Same(item.SubItems[1], listView.GetSubItemAt(cell.Left + 3, cell.Top + 3));
                Assert.Same(listView.Columns[1], listView.GetColumnHeaderAt(listView.GetColumnHeaderRect(1).Left + 3, 3));
                Assert.Same(group, listView.GetGroupAt(new Point(header.Left + 30, header.Top + header.Height / 2)));
                // A point 40 pixels below the last row hits no item with GetItemAt, while
                // GetItemAtNearest falls back to the closest item, the last one.
                Assert.Null(listView.GetItemAt(new Point(row.Left + 5, listView.GetItemRect(3).Bottom + 40)));
                Assert.Same(listView.Items[3], listView.GetItemAtNearest(new Point(row.Left + 5, listView.GetItemRect(3).Bottom + 40)));
                // Addresses round-trip: looking up an element's own address returns that same
                // element.
                Assert.Same(item, listView.GetItemFromAddress(item.Address));
                Assert.Same(group, listView.GetGroupFromAddress(group.Address));

                // With groups and no columns there is no bottom column.
                Assert.Same(listView.Columns[1], listView.BottomColumn);
                listView.Columns.Clear();
                ListViewForm.Pump();
                Assert.Null(listView.BottomColumn);
            }
        }

        [Fact]
        public void WheelAndEnsureVisibleMoveTheTopAndBottomItems()
        {
            using (var host = new ListViewForm().Fill(60).Show())
            {
                var listView = host.ListView;
                Assert.Equal(0, listView.TopItemIndex);
                Assert.True(listView.VScrollBarVisible);
                // The difference between the bottom and top indices of the visible rows, used to
                // predict the top index once the last item is brought into view.
                int shown = listView.BottomItemIndex - listView.TopItemIndex;

                // A wheel delta of -120 is one notch toward the end of the list.
                Raise(listView, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 50, -120));
                Assert.True(listView.TopItemIndex > 0, "wheel: " + listView.TopItemIndex);

                listView.EnsureVisible(59);
                Assert.Same(listView.Items[59], listView.BottomItem);
                // Example: with rows 0 to 14 visible (shown = 14), EnsureVisible(59) puts item 59
                // at the bottom and 45 at the top.
                Assert.Equal(59 - shown, listView.TopItemIndex);

                listView.EnsureVisible(listView.Items[0]);
                Assert.Same(listView.Items[0], listView.TopItem);
                // Scrolling back to the start leaves no gap between the column header's bottom and
                // the first row.
                Assert.Equal(0, listView.GetItemRect(0).Top - listView.GetColumnHeaderRect(0).Bottom);
            }
        }

        [Fact]
        public void ReorderRulesRejectDropsIntoItselfAndIntoAnotherGroup()
        {
            // An item dropped inside its own (last) child: PutInItself, nothing moves, nothing throws.
            using (var host = Reorderable(3))
            {
                var listView = host.ListView;
                // AllowCreateChild lets a drop fall inside an item, which is what makes the drop
                // into its own child possible at all.
                listView.ItemReorderOptions = BetterListViewItemReorderOptions.AllowCreateChild;
                BetterListViewItem parent = listView.Items[0];
                parent.ChildItems.Add(new BetterListViewItem(new[] { "child 0" }));
                parent.ChildItems.Add(new BetterListViewItem(new[] { "child 1" }));
                // The parent is expanded so its children have rows that the pointer can aim at.
                parent.IsExpanded = true;
                ListViewForm.Pump();
                var reasons = BetterListViewItemReorderInvalidationReasons.None;
                listView.CheckItemReorder += (s, e) => reasons = e.InvalidationReasons;
                // The dialog is switched off, and the reported exception is thrown again wrapped
                // in an xunit exception, so a failure inside the drop appears in the test output
                // instead of a dialog.
                listView.DragDropException += (s, e) => { e.ShowExceptionDialog = false; throw new Xunit.Sdk.XunitException(e.Exception.ToString()); };

                // The parent is dropped at the middle of its own second child, which would place
                // it inside its own subtree.
                DragAndDrop(listView, DragData(listView.DragSourceID, parent), InItem(listView, parent.ChildItems[1], 0));

                // CheckItemReorder reports exactly PutInItself, and the item tree below stays as
                // it was.
                Assert.Equal(BetterListViewItemReorderInvalidationReasons.PutInItself, reasons);
                Assert.Equal("child 0,child 1", Texts(parent.ChildItems));
                Assert.Equal("item 0,item 1,item 2", Texts(listView.Items));
            }

            // KeepGroups: an item of the first group cannot go to the second.
            using (var host = TwoGroups(BetterListViewItemReorderOptions.KeepGroups))
            {
                var listView = host.ListView;
                IDataObject data = DragData(listView.DragSourceID, listView.Items[0]);
                Point target = InItem(listView, listView.Items[1], 5);
                DragAndDrop(listView, data, target, false);
                // Over a drop that is not allowed, the insertion mark is still placed but
                // disabled, so the target shows without accepting the drop.
                Assert.False(listView.InsertionMark.IsEmpty);
                Assert.False(listView.InsertionMark.Enabled);

                DragAndDrop(listView, data, target);
                Assert.Equal("a,b", Texts(listView.Items));
                // After the refused drop, both the order and the group of "a" are unchanged.
                Assert.Same(listView.Groups[0], listView.Items[0].Group);
            }

            // Bound data: a top-level item cannot go inside another.
            using (var host = Reorderable(0))
            {
                var listView = host.ListView;
                listView.ItemReorderOptions = BetterListViewItemReorderOptions.AllowCreateChild;
                // With a DataSource set, the items come from the bound list, here two people named
                // "a" and "b".
                listView.DataSource = new System.ComponentModel.BindingList<DataContentToolTipActivationAccessibilityTests.Person>
                    { new DataContentToolTipActivationAccessibilityTests.Person { Name = "a" }, new DataContentToolTipActivationAccessibilityTests.Person { Name = "b" } };
                ListViewForm.Pump();
                var reasons = BetterListViewItemReorderInvalidationReasons.None;
                listView.CheckItemReorder += (s, e) => reasons = e.InvalidationReasons;

                // Dropping at the middle of the second row asks for Inside, that is, for making
                // the bound item a child, which CheckItemReorder answers with NotTopLevel.
                DragAndDrop(listView, DragData(listView.DragSourceID, listView.Items[0]), InItem(listView, listView.Items[1], 0), false);
                Assert.Equal(BetterListViewDropPart.Inside, listView.InsertionMark.InsertionLocation.DropPart);
                Assert.Equal(BetterListViewItemReorderInvalidationReasons.NotTopLevel, reasons);
            }
        }

        [Fact]
        public void ForeignDropsRaiseItemDropWithTheEffectTheHandlerSets()
        {
            using (var host = new ListViewForm().Fill(4).Show())
            {
                var listView = host.ListView;
                listView.AllowDrop = true;
                // The handler decides the effect of a drop that is not a reorder; the test then
                // expects Copy back from the over step.
                listView.DragDropEffectSetting += (s, e) => e.Effect = DragDropEffects.Copy;
                BetterListViewItemDropEventArgs dropped = null;
                listView.ItemDrop += (s, e) => dropped = e;
                // Fails the test if the foreign drop were treated as a reorder.
                listView.ItemReorder += (s, e) => Assert.True(false, "a foreign drop is no reorder");

                var foreign = new BetterListViewItem(new[] { "foreign" });
                // A source id different from the control's DragSourceID marks the data as coming
                // from elsewhere.
                DragEventArgs over = DragAndDrop(listView, DragData("another control", foreign), InItem(listView, listView.Items[2], 0));

                Assert.Equal(DragDropEffects.Copy, over.Effect);
                Assert.Same(listView.Items[2], dropped.Item);
                Assert.Equal(BetterListViewDropPart.On, dropped.DropPart);
                // The drop only raises ItemDrop; the foreign item is not added, so the count stays
                // 4.
                Assert.Equal(4, listView.Items.Count);
            }
        }

        [Fact]
        public void FailureInADropIsReportedThroughDragDropException()
        {
            using (var host = Reorderable(3))
            {
                var listView = host.ListView;
                var failure = new InvalidOperationException("handler failed");
                // The failure is raised inside the reorder step, after the drop has been accepted.
                listView.ItemReorder += (s, e) => { throw failure; };
                Exception reported = null;
                listView.DragDropException += (s, e) => { reported = e.Exception; e.ShowExceptionDialog = false; };

                DragAndDrop(listView, DragData(listView.DragSourceID, listView.Items[0]), InItem(listView, listView.Items[2], 5));

                // The control reports the failure wrapped in an ApplicationException whose
                // InnerException is the very exception that was thrown.
                Assert.IsType<ApplicationException>(reported);
                Assert.Same(failure, reported.InnerException);
                // After the failure the control is no longer in an update and its
                // selection-changed events are no longer suspended.
                Assert.False(listView.IsUpdating);
                Assert.False(listView.IsSelectionChangedSuspended);
            }
        }

        [Fact]
        public void DropLocationsFollowThePartOfTheElementUnderTheMouse()
        {
            using (var host = Reorderable(4))
            {
                var listView = host.ListView;
                listView.ItemReorderOptions = BetterListViewItemReorderOptions.AllowCreateChild;
                Func<Point, BetterListViewInsertionLocation> dropInfo = client =>
                {
                    Point screen = listView.PointToScreen(client);
                    // GetDropInfo takes screen coordinates, so each client point is converted
                    // first.
                    return listView.GetDropInfo(screen.X, screen.Y, true);
                };
                BetterListViewItem item = listView.Items[2];
                Rectangle bounds = listView.GetItemBounds(item).BoundsOuter;

                // Three points in one row: 1 pixel below its top, its exact middle, and 1 pixel
                // above its bottom.
                BetterListViewInsertionLocation top = dropInfo(new Point(bounds.Left + 5, bounds.Top + 1));
                BetterListViewInsertionLocation middle = dropInfo(new Point(bounds.Left + 5, bounds.Top + bounds.Height / 2));
                BetterListViewInsertionLocation bottom = dropInfo(new Point(bounds.Left + 5, bounds.Bottom - 1));

                Assert.Equal(BetterListViewDropPart.Before, top.DropPart);
                Assert.Equal(item.Address, listView.GetAddressFromLocation(top));
                Assert.Equal(BetterListViewDropPart.Inside, middle.DropPart);
                // Inside is resolved to address 0 under the item, the place of a first child.
                Assert.Equal(new BetterListViewAddress(0, item.Address), listView.GetAddressFromLocation(middle));
                Assert.Equal(BetterListViewDropPart.After, bottom.DropPart);
                // After item 2 resolves to the address of the item that follows it, item 3, so
                // inserting there places the dropped item between them.
                Assert.Same(listView.Items[3], listView.GetItemFromAddress(listView.GetAddressFromLocation(bottom)));
                // Below the last item the nearest item takes the drop.
                BetterListViewInsertionLocation below = dropInfo(new Point(bounds.Left + 5, listView.GetItemRect(3).Bottom + 50));
                // A point 50 pixels below the last row still yields a location: After the nearest
                // item, the last one.
                Assert.Same(listView.Items[3], listView.GetItemFromAddress(below.Address));
                Assert.Equal(BetterListViewDropPart.After, below.DropPart);
            }

            // Over a group header: before the group's first item; the drop moves the item into that group.
            using (var host = TwoGroups(BetterListViewItemReorderOptions.None))
            {
                var listView = host.ListView;
                Rectangle header = listView.GetGroupRect(1);
                Point onHeader = new Point(header.Left + 40, header.Top + header.Height / 2);
                Point screen = listView.PointToScreen(onHeader);

                BetterListViewInsertionLocation location = listView.GetDropInfo(screen.X, screen.Y, true);
                Assert.Equal(BetterListViewDropPart.Before, location.DropPart);
                // Over the header of the second group, the drop goes Before that group's first
                // item, "b".
                Assert.Same(listView.Items[1], listView.GetItemFromAddress(location.Address));

                BetterListViewItem moved = listView.Items[0];
                DragAndDrop(listView, DragData(listView.DragSourceID, moved), onHeader);
                // Dropping "a" there moves it into the second group.
                Assert.Same(listView.Groups[1], moved.Group);
            }
        }

        [Fact]
        public void BeforeDragNamesThePressedItemAndCanCancelTheDrag()
        {
            using (var host = new ListViewForm().Fill(4).Show())
            {
                var listView = host.ListView;
                listView.AllowDrag = true;
                BetterListViewItemCollection dragged = null;
                // The handler records the items that are about to be dragged and cancels the drag.
                listView.BeforeDrag += (s, e) => { dragged = e.Items; e.Cancel = true; };

                Point start = InItem(listView, listView.Items[1], 0);
                // Press on item 1, move 20 pixels right and down with the button held, then
                // release at the new point.
                Raise(listView, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, start.X, start.Y, 0));
                Raise(listView, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, start.X + 20, start.Y + 20, 0));
                Raise(listView, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, start.X + 20, start.Y + 20, 0));

                Assert.NotNull(dragged);
                Assert.Equal("item 1", Texts(dragged));
                // After the cancelled drag, the selection state is back to Normal.
                Assert.Equal(BetterListViewState.Normal, listView.SelectionState.State);
            }
        }

        [Fact]
        public void AutoScrollRunsWhileDraggingOnlyWhenAllowed()
        {
            using (var host = Reorderable(40))
            {
                var listView = host.ListView;
                IDataObject data = DragData(listView.DragSourceID, listView.Items[0]);
                Point screen = listView.PointToScreen(InItem(listView, listView.Items[1], 0));
                Action<DragDropEffects> over = allowed => Raise(listView, "OnDragOver", new DragEventArgs(data, 1, screen.X, screen.Y, allowed, DragDropEffects.None));

                // On entering, auto-scroll starts off.
                Raise(listView, "OnDragEnter", new DragEventArgs(data, 1, screen.X, screen.Y, DragDropEffects.Move, DragDropEffects.None));
                Assert.False(listView.AutoScrollEnabled);
                // Auto-scroll follows each over step: it is on only while the allowed effects
                // include Scroll.
                over(DragDropEffects.Move | DragDropEffects.Scroll);
                Assert.True(listView.AutoScrollEnabled);
                over(DragDropEffects.Move);
                Assert.False(listView.AutoScrollEnabled);

                // With AllowAutoScroll false, auto-scroll stays off even when Scroll is allowed.
                listView.AllowAutoScroll = false;
                over(DragDropEffects.Move | DragDropEffects.Scroll);
                Assert.False(listView.AutoScrollEnabled);
                // Leaving ends the drag that OnDragEnter began.
                Raise(listView, "OnDragLeave", EventArgs.Empty);
            }
        }

        [Fact]
        public void HitTestChangedIsRaisedOnlyWhenTheHitChanges()
        {
            using (var host = new ListViewForm().Fill(4))
            {
                var listView = host.ListView;
                // Check boxes are set before the list is shown, so the layout used below includes
                // them.
                listView.CheckBoxes = BetterListViewCheckBoxes.TwoState;
                host.Show();
                var changes = new List<BetterListViewHitTestChangedEventArgs>();
                listView.HitTestChanged += (s, e) => changes.Add(e);
                Rectangle label = listView.GetItemRect(1, BetterListViewItemBoundsPortion.Label);
                // The real cursor is moved below, so its position is saved and restored
                // afterwards.
                Point saved = Cursor.Position;
                // The real pointer goes along: layout updates hit-test it.
                Action<int, int> move = (x, y) =>
                {
                    Cursor.Position = listView.PointToScreen(new Point(x, y));
                    Raise(listView, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, x, y, 0));
                };

                move(label.Left + 2, label.Top + 3);
                move(label.Left + 4, label.Top + 3);
                move(label.Left + 6, label.Top + 4);
                // Three moves inside the same label raise only one change, from nothing to item 1;
                // moves within the same element raise nothing more.
                Assert.Equal(1, changes.Count);
                Assert.Same(listView.Items[1], changes[0].HitTestInfoNew.ItemDisplay);

                // Moving down by the label height plus 2 crosses into the next row, so the change
                // runs from item 1 to item 2.
                move(label.Left + 2, label.Top + 3 + label.Height + 2);
                Assert.Equal(2, changes.Count);
                Assert.Same(listView.Items[1], changes[1].HitTestInfoOld.ItemDisplay);
                Assert.Same(listView.Items[2], changes[1].HitTestInfoNew.ItemDisplay);

                Cursor.Position = saved;
                Raise(listView, "OnMouseLeave", EventArgs.Empty);
                // Leaving the control raises a last change whose new hit test is empty.
                Assert.True(changes[changes.Count - 1].HitTestInfoNew.IsEmpty);
            }
        }

        [Fact]
        public void WithoutSmoothScrollTheThumbTrackIsShownOnlyWhenReleased()
        {
            using (var host = new ListViewForm().Fill(60).Show())
            {
                var listView = host.ListView;
                VScrollBar scrollBar = listView.VScrollBar;
                // OnScroll is found on the base ScrollBar class, since that is where the Scroll
                // event is raised.
                MethodInfo onScroll = typeof(ScrollBar).GetMethod("OnScroll", BindingFlags.NonPublic | BindingFlags.Instance);
                // As a scroll bar reports a drag of its thumb: the Scroll event, then the new value.
                Action<ScrollEventType, int> scroll = (type, value) =>
                {
                    onScroll.Invoke(scrollBar, new object[] { new ScrollEventArgs(type, scrollBar.Value, value) });
                    scrollBar.Value = value;
                    ListViewForm.Pump();
                };

                listView.SmoothScroll = false;
                // Without smooth scroll, dragging the thumb leaves the top item as it was.
                scroll(ScrollEventType.ThumbTrack, 200);
                Assert.Equal(0, listView.TopItemIndex);
                // Releasing the thumb (EndScroll) at the same value applies it.
                scroll(ScrollEventType.EndScroll, 200);
                int top = listView.TopItemIndex;
                Assert.True(top > 0, "after release: " + top);

                listView.SmoothScroll = true;
                // With smooth scroll, the thumb track alone already moves the top item further
                // down.
                scroll(ScrollEventType.ThumbTrack, 400);
                Assert.True(listView.TopItemIndex > top, "smooth: " + listView.TopItemIndex);
            }
        }

        [Fact]
        public void ScrollBarDisplayModesOverrideTheNeed()
        {
            using (var host = new ListViewForm().Fill(3).Show())
            {
                var listView = host.ListView;
                // Three items fit, so the vertical bar is not needed and not shown until
                // ShowAlways forces it.
                Assert.False(listView.VScrollBarVisible);
                listView.VScrollBarDisplayMode = BetterListViewScrollBarDisplayMode.ShowAlways;
                ListViewForm.Pump();
                Assert.True(listView.VScrollBar.Visible);

                // Hidden although needed: the wheel then scrolls along the other (visible) bar.
                for (int index = 3; index < 60; index++)
                    listView.Items.Add(new BetterListViewItem(new[] { "item " + index }));
                // 57 more items make the vertical bar needed, and a 900-pixel column makes the
                // horizontal bar needed too.
                listView.Columns[1].Width = 900;
                listView.VScrollBarDisplayMode = BetterListViewScrollBarDisplayMode.Hide;
                ListViewForm.Pump();
                Assert.False(listView.VScrollBar.Visible);
                Assert.True(listView.HScrollBarVisible);
                Raise(listView, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 50, -120));
                // With the vertical bar hidden, the wheel leaves the top item alone and moves the
                // horizontal bar instead.
                Assert.Equal(0, listView.TopItemIndex);
                Assert.True(listView.HScrollBar.Value > 0);
            }
        }

        [Fact]
        public void EnsureVisibleOverloadsRevealTheirTargets()
        {
            using (var host = new ListViewForm().Fill(60).Show())
            {
                var listView = host.ListView;
                // True when the index lies between the top and bottom visible indices, both
                // included.
                Func<int, bool> shown = index => listView.TopItemIndex <= index && index <= listView.BottomItemIndex;

                listView.EnsureVisible(new[] { 40, 42 });
                Assert.True(shown(40) && shown(42), listView.TopItemIndex + ".." + listView.BottomItemIndex);

                // An index past the last item (60 items, index 500) still scrolls to the end, so
                // item 59 becomes the bottom item.
                listView.EnsureVisible(500);
                Assert.Same(listView.Items[59], listView.BottomItem);

                // A client area above the content: scrolls up by as much.
                int top = listView.TopItemIndex;
                Rectangle first = listView.GetItemRect(top);
                // The rectangle starts five row heights above the top row, so the list scrolls up
                // by five rows.
                listView.EnsureVisible(new Rectangle(first.Left, first.Top - 5 * first.Height, 10, first.Height));
                Assert.Equal(top - 5, listView.TopItemIndex);

                // While updating, the request waits for EndUpdate.
                listView.BeginUpdate();
                // A sub-item of item 0 is the target; during BeginUpdate the scroll waits until
                // EndUpdate.
                listView.EnsureVisible(listView.Items[0].SubItems[1]);
                listView.EndUpdate();
                ListViewForm.Pump();
                Assert.Same(listView.Items[0], listView.TopItem);
            }
        }
    }
}
