/*
 * Drives selection, focus and check boxes through simulated clicks, keys and property changes,
 * then checks the resulting indices, focused item, event order and painted pixels. Each test
 * builds a shown ListViewForm and uses private helpers. Row and CheckBox turn item bounds into
 * client points, Mouse and Invoke call protected handlers by reflection, and Drag runs a press,
 * two moves and a release. Key routes a key through ProcessCmdKey before the key handlers, and
 * HoldKey holds a real modifier through xdotool. Every helper pumps messages after acting, so the
 * control settles before an assertion.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ComponentOwl.BetterListView;
using Xunit;

namespace BetterListView.Tests
{
    public class SelectionAndCheckBoxesTests
    {
        [Fact]
        public void ClicksKeysAndCodeSelectAndFocusItems()
        {
            using (var host = new ListViewForm().Fill(5).Show())
            {
                var listView = host.ListView;
                var events = new List<string>();
                // The null-conditional records "focus " with no index when the focus is lost.
                listView.FocusedItemChanged += (sender, e) => events.Add("focus " + e.ItemNew?.Index);
                listView.ItemSelectionChanged += (sender, e) => events.Add((e.IsSelected ? "+" : "-") + e.ItemIndex);
                // Records the change mode and the new and old selections; "MouseButton 1/" means
                // item 1 is now selected and nothing was selected before.
                listView.SelectedItemsChanged += (sender, e) => events.Add(e.SelectionChangeMode + " " + Indices(e.SelectedItemsNew) + "/" + Indices(e.SelectedItemsOld));
                listView.SelectedIndexChanged += (sender, e) => events.Add("index");

                listView.Click(Row(listView, 1));
                Assert.Equal(new[] { 1 }, listView.SelectedIndices);
                Assert.Same(listView.Items[1], listView.SelectedItems[0]);
                Assert.Same(listView.Items[1], listView.FocusedItem);
                // The expected order is focus first, then the per-item change, then the collection
                // change, then SelectedIndexChanged.
                Assert.Equal(new[] { "focus 1", "+1", "MouseButton 1/", "index" }, events);

                // Shift+Down from item 1 extends the selection to item 2, then Control+Down moves
                // only the focus to item 3, so the selection stays {1, 2}.
                Key(listView, Keys.Shift | Keys.Down);
                Key(listView, Keys.Control | Keys.Down);
                Assert.Equal(new[] { 1, 2 }, listView.SelectedIndices);
                Assert.Same(listView.Items[3], listView.FocusedItem);

                // Control+Space toggles the focused item 3 into the selection.
                Key(listView, Keys.Control | Keys.Space);
                Assert.Equal(new[] { 1, 2, 3 }, listView.SelectedIndices);

                // A plain Down moves the focus to item 4 and selects only it; setting Selected
                // from code then adds item 0 rather than replacing, giving {0, 4}.
                Key(listView, Keys.Down);
                listView.Items[0].Selected = true;
                Assert.Equal(new[] { 0, 4 }, listView.SelectedIndices);

                // A click at a point with no item under it clears the selection, as the assertion
                // checks.
                listView.Click(new Point(300, 300));
                Assert.False(listView.IsAnythingSelected);

                // Control and click adds the item and moves the focus to it.
                listView.Click(Row(listView, 1));
                // MouseEventArgs carries no modifier keys, so Control must be down on the real
                // keyboard for the click handler to see it.
                HoldKey(listView, "ctrl", () => listView.Click(Row(listView, 3)));
                Assert.Equal(new[] { 1, 3 }, listView.SelectedIndices);
                Assert.Same(listView.Items[3], listView.FocusedItem);
            }
        }

        // Holds a real key (xdotool) while the action runs, so that the control reads it from the keyboard.
        private static void HoldKey(Control control, string key, Action action)
        {
            // Key events go to the window under the pointer (no window manager sets the focus); the pointer goes back after.
            Point saved = Cursor.Position;
            // The point lies 10 pixels inside the control's bottom-right corner, so the pointer is
            // over the control.
            Point inside = control.PointToScreen(new Point(control.Width - 10, control.Height - 10));
            // One xdotool call moves the pointer and then presses the key; WaitForExit ensures the
            // key is down before the action runs.
            System.Diagnostics.Process.Start("xdotool", "mousemove " + inside.X + " " + inside.Y + " keydown " + key).WaitForExit();
            ListViewForm.Pump();
            try
            {
                action();
            }
            finally
            {
                // The release sits in finally so the key is not left held for later tests when the
                // action throws.
                System.Diagnostics.Process.Start("xdotool", "keyup " + key).WaitForExit();
                Cursor.Position = saved;
                ListViewForm.Pump();
            }
        }

        [Fact]
        public void CheckBoxesChangeByMouseSpaceAndCode()
        {
            using (var host = new ListViewForm().Fill(4).Show())
            {
                var listView = host.ListView;
                // The pump lets the control lay out its check boxes before CheckBox reads their
                // bounds.
                listView.CheckBoxes = BetterListViewCheckBoxes.TwoState;
                ListViewForm.Pump();
                var events = new List<string>();
                listView.ItemCheck += (sender, e) => events.Add("check " + e.Item.Index + " " + e.NewValue + " " + e.CheckStateChangeMode);
                listView.ItemChecked += (sender, e) => events.Add("checked " + e.Item.Index);
                listView.CheckedItemsChanged += (sender, e) => events.Add("changed " + Indices(e.Items));

                listView.Click(CheckBox(listView, 1));
                Assert.Equal(new[] { 1 }, listView.CheckedIndices);
                Assert.Same(listView.Items[1], listView.CheckedItems[0]);
                // The expected order is ItemCheck (mode Mouse), then ItemChecked, then
                // CheckedItemsChanged.
                Assert.Equal(new[] { "check 1 Checked Mouse", "checked 1", "changed 1" }, events);

                // The click selects and focuses item 2, Space checks it, and code checks item 0,
                // so {0, 1, 2} are checked.
                listView.Click(Row(listView, 2));
                Key(listView, Keys.Space);
                listView.Items[0].CheckState = CheckState.Checked;
                Assert.Equal(new[] { 0, 1, 2 }, listView.CheckedIndices);

                // In ThreeState mode Space moves the checked item 2 on to Indeterminate, which
                // CheckedIndices does not count.
                listView.CheckBoxes = BetterListViewCheckBoxes.ThreeState;
                Key(listView, Keys.Space);
                Assert.Equal(CheckState.Indeterminate, listView.Items[2].CheckState);
                Assert.Equal(new[] { 0, 1 }, listView.CheckedIndices);
            }
        }

        [Fact]
        public void DragSelectionTakesTheRowsItCrossesAndReportsItsEnd()
        {
            using (var host = new ListViewForm().Fill(6).Show())
            {
                var listView = host.ListView;
                // Only the latest event args are kept, so the assertions see the one raised when
                // the drag ends.
                BetterListViewSelectedItemsChangedEventArgs last = null;
                listView.SelectedItemsChanged += (sender, e) => last = e;

                // Fill makes the columns 120 and 80 wide, so x 300 lies right of both columns in
                // row 1, and the drag ends at x 60 inside the first column of row 3.
                Drag(listView, Row(listView, 1, 300), Row(listView, 3, 60));
                Assert.Equal(new[] { 1, 2, 3 }, listView.SelectedIndices);
                Assert.Equal(BetterListViewSelectionChangeMode.MouseDragSelectionEnd, last.SelectionChangeMode);
                // The old list is empty because nothing was selected before the drag.
                Assert.Equal("1,2,3/", Indices(last.SelectedItemsNew) + "/" + Indices(last.SelectedItemsOld));

                // Without FullRowSelect only the first column selects, so a rectangle in the second one takes nothing.
                listView.FullRowSelect = false;
                ListViewForm.Pump();
                // The rectangle spans x 150 to 300, entirely right of the first column's 0 to 120,
                // so it touches no selectable area.
                Drag(listView, Row(listView, 1, 300), Row(listView, 4, 150));
                Assert.Empty(listView.SelectedIndices);

                listView.FullRowSelect = true;
                ListViewForm.Pump();
                // With FullRowSelect the same rectangle crosses rows 1 to 4 and selects all four.
                Drag(listView, Row(listView, 1, 300), Row(listView, 4, 150));
                Assert.Equal(new[] { 1, 2, 3, 4 }, listView.SelectedIndices);

                // With Control the rectangle inverts the rows it crosses; the other rows keep their selection.
                listView.DragSelectionInversion = true;
                // Rows 4 and 5 are crossed: selected row 4 is dropped and row 5 added, while rows
                // 1 to 3 stay selected.
                Drag(listView, Row(listView, 4, 300), Row(listView, 5, 150), invert: true);
                Assert.Equal(new[] { 1, 2, 3, 5 }, listView.SelectedIndices);
            }
        }

        [Fact]
        public void APressSelectsAnUnselectedItemAndWithoutMultiSelectOneItemStays()
        {
            using (var host = new ListViewForm().Fill(5).Show())
            {
                var listView = host.ListView;
                listView.Items[1].Selected = true;
                listView.Items[2].Selected = true;

                // A press on one of several selected items keeps them (they may be dragged); the release narrows.
                Mouse(listView, "OnMouseDown", Row(listView, 2));
                Assert.Equal(new[] { 1, 2 }, listView.SelectedIndices);
                Mouse(listView, "OnMouseUp", Row(listView, 2));
                Assert.Equal(new[] { 2 }, listView.SelectedIndices);

                // A press on an unselected item selects it at once, without waiting for the
                // release.
                Mouse(listView, "OnMouseDown", Row(listView, 4));
                Assert.Equal(new[] { 4 }, listView.SelectedIndices);
                Mouse(listView, "OnMouseUp", Row(listView, 4));

                // Without MultiSelect, Shift+Down moves the single selection rather than extending
                // it, and a selection set from code replaces the old one.
                listView.MultiSelect = false;
                listView.Click(Row(listView, 3));
                Assert.Equal(new[] { 3 }, listView.SelectedIndices);
                Key(listView, Keys.Shift | Keys.Down);
                Assert.Equal(new[] { 4 }, listView.SelectedIndices);
                listView.Items[0].Selected = true;
                Assert.Equal(new[] { 0 }, listView.SelectedIndices);
            }
        }

        [Fact]
        public void HideSelectionHidesTheSelectionWhileAnotherControlHasFocus()
        {
            using (var host = new ListViewForm().Fill(3).Show())
            {
                var listView = host.ListView;
                var button = new Button { Dock = DockStyle.Bottom };
                host.Form.Controls.Add(button);
                // The pointer position is saved so it can be restored at the end of the test.
                Point pointer = Cursor.Position;
                Cursor.Position = new Point(1200, 1000); // no row is hot
                ListViewForm.Pump();
                listView.Click(Row(listView, 1));
                // BoundsSelection of the selected row and of an unselected row are compared at the
                // same offset.
                Rectangle selected = listView.GetItemBounds(listView.Items[1]).BoundsSelection;
                Rectangle other = listView.GetItemBounds(listView.Items[2]).BoundsSelection;
                // Samples a pixel 4 from the right and 3 from the top of each row; the two differ
                // only while the selection is painted.
                Func<bool> painted = () =>
                {
                    using (Bitmap bitmap = listView.Snapshot())
                        return bitmap.GetPixel(selected.Right - 4, selected.Top + 3) != bitmap.GetPixel(other.Right - 4, other.Top + 3);
                };

                Assert.True(listView.Focused);
                Assert.True(painted());

                button.Focus();
                // The focus change arrives through messages, so the loop pumps up to 50 times
                // until the list view reports it has lost focus.
                for (int wait = 0; wait < 50 && listView.Focused; wait++)
                    ListViewForm.Pump();
                // With the default HideSelection the selected row is drawn like the others once
                // the list view is unfocused.
                Assert.False(painted());

                listView.HideSelection = false;
                ListViewForm.Pump();
                Assert.True(painted());
                Cursor.Position = pointer;
            }
        }

        [Fact]
        public void ChecksFollowTheirRules()
        {
            using (var host = new ListViewForm().Fill(4).Show())
            {
                var listView = host.ListView;
                listView.CheckBoxes = BetterListViewCheckBoxes.TwoState;
                ListViewForm.Pump();

                // A refused ItemCheck changes nothing.
                BetterListViewItemCheckEventHandler refuse = (sender, e) => e.Cancel = true;
                listView.ItemCheck += refuse;
                // The cancelling handler is attached only for this click and removed right after.
                listView.Click(CheckBox(listView, 0));
                listView.ItemCheck -= refuse;
                Assert.Empty(listView.CheckedIndices);

                // A press on a check box released over another row changes nothing.
                Mouse(listView, "OnMouseDown", CheckBox(listView, 0));
                Mouse(listView, "OnMouseUp", CheckBox(listView, 3));
                Assert.Empty(listView.CheckedIndices);

                // A pending Space check is dropped when another key goes down before Space is released.
                listView.Click(Row(listView, 3));
                Invoke(listView, "OnKeyDown", new KeyEventArgs(Keys.Space));
                Key(listView, Keys.Down);
                Invoke(listView, "OnKeyUp", new KeyEventArgs(Keys.Space));
                Assert.Empty(listView.CheckedIndices);

                // The check box of a selected item checks the selected items that can be checked.
                listView.Items[2].CheckBoxAppearance = BetterListViewCheckBoxAppearance.None;
                foreach (BetterListViewItem item in listView.Items)
                    item.Selected = item.Index <= 2;
                ListViewForm.Pump();
                listView.Click(CheckBox(listView, 0));
                Assert.Equal(new[] { 0, 1 }, listView.CheckedIndices);
            }
        }

        private static string Indices(IEnumerable<BetterListViewItem> items)
        {
            // For example items 1, 2 and 3 give "1,2,3"; an empty sequence gives an empty string.
            return string.Join(",", items.Select(item => item.Index));
        }

        private static Point Row(TestListView listView, int index, int x = 30)
        {
            // The point is the vertical middle of the row's outer bounds; the default x of 30
            // falls inside the 120-wide first column.
            Rectangle bounds = listView.GetItemBounds(listView.Items[index]).BoundsOuter;
            return new Point(x, bounds.Top + bounds.Height / 2);
        }

        private static Point CheckBox(TestListView listView, int index)
        {
            // Centre of the first sub-item's check box, for example a box at (4, 20) of size 13 by
            // 13 gives (10, 26).
            Rectangle box = listView.GetItemBounds(listView.Items[index]).SubItemBounds[0].BoundsCheckBox;
            return new Point(box.Left + box.Width / 2, box.Top + box.Height / 2);
        }

        private static void Invoke(Control control, string method, EventArgs args)
        {
            // The lookup matches the exact runtime type of args, so a MouseEventArgs finds the
            // MouseEventArgs overload; NonPublic is needed because the handlers are protected.
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { args.GetType() }, null).Invoke(control, new object[] { args });
            ListViewForm.Pump();
        }

        private static void Mouse(TestListView listView, string method, Point point)
        {
            // Moves carry a click count of 0, presses and releases a count of 1.
            Invoke(listView, method, new MouseEventArgs(MouseButtons.Left, method == "OnMouseMove" ? 0 : 1, point.X, point.Y, 0));
        }

        private static void Drag(TestListView listView, Point from, Point to, bool invert = false)
        {
            Mouse(listView, "OnMouseDown", from);

            // The press takes Control from the keyboard; the test sets what it would have set.
            InteractionState state = listView.SelectionState;
            global::SelectionState drag = state.DragSelection;
            drag.Invert = invert;
            state.DragSelection = drag;
            listView.SetSelectionState(state);

            // A move through the midpoint precedes the final one, for example from (300, y1) to
            // (60, y3) it passes (180, the middle of y1 and y3).
            Mouse(listView, "OnMouseMove", new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2));
            Mouse(listView, "OnMouseMove", to);
            Mouse(listView, "OnMouseUp", to);
        }

        /// <summary>A key as a running program routes it: ProcessCmdKey first, then KeyDown and KeyUp.</summary>
        private static void Key(TestListView listView, Keys keys)
        {
            // The message carries only the key code with the modifiers masked off, while keyData
            // in the arguments keeps them.
            var message = Message.Create(listView.Handle, 0x100, (IntPtr)(int)(keys & Keys.KeyCode), IntPtr.Zero);
            var arguments = new object[] { message, keys };
            // The MethodInfo comes from Control, but invoking it dispatches to the list view's
            // override; the array also lets the ref Message argument be passed.
            bool handled = (bool)typeof(Control).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(listView, arguments);

            // A key handled as a command key raises no KeyDown or KeyUp.
            if (!handled)
                listView.Press(keys);

            ListViewForm.Pump();
        }
    }
}
