/*
 * Tests of BetterListView's data binding, content saving and loading, tooltips, item activation,
 * context menus and accessibility, mostly run against a list view hosted on a ListViewForm. The
 * binding tests use a BindingList of Person rows. They check that the control follows list and
 * property changes, writes edited sub-item text back to the rows, and keeps its selection in step
 * with the CurrencyManager's position. The tooltip tests move the real pointer with Hover and read
 * the control's private toolTip field by reflection, restoring the pointer in finally blocks. The
 * context menu tests close each strip from its Opened handler after recording its name or
 * location.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ComponentOwl.BetterListView;
using Xunit;

namespace BetterListView.Tests
{
    /// <summary>
    /// Every test disposes its forms with using, so the windows close even when an assert fails.
    /// </summary>
    public class DataContentToolTipActivationAccessibilityTests
    {
        /// <summary>
        /// Row type for the binding tests. Only Name raises PropertyChanged, so a change to Age
        /// reaches the control only through a reset of the list, as
        /// BindingOptionsSwitchedWhileBound does with ResetBindings.
        /// </summary>
        public sealed class Person : INotifyPropertyChanged
        {
            private string name;
            public event PropertyChangedEventHandler PropertyChanged;
            public string Name
            {
                get { return name; }
                // The field is stored before the event is raised, so a handler that reads Name
                // sees the new value; the event is raised even when the value does not change.
                set { name = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Name")); }
            }
            /// <summary>
            /// Age is an int, so text written to its sub-item has to convert to a number; the first
            /// test expects a text that does not convert to be refused.
            /// </summary>
            public int Age { get; set; }
        }

        [Fact]
        public void BoundListIsShownFollowedAndWrittenBack()
        {
            // With DataBindColumns on, the columns are built from the Person properties, and
            // ValueMember set to Name makes SelectedValue and SelectedValues work with the names.
            using (var host = new ListViewForm().Show())
            {
                var listView = host.ListView;
                var people = new BindingList<Person> { new Person { Name = "Ann", Age = 30 }, new Person { Name = "Bob", Age = 40 } };
                // Counts DataSourceChanged; setting DataBindColumns and ValueMember and then
                // DataSource once must give exactly one event.
                int sourceChanged = 0;
                listView.DataSourceChanged += (s, e) => sourceChanged++;
                listView.DataBindColumns = true;
                listView.ValueMember = "Name";
                listView.DataSource = people;
                ListViewForm.Pump();

                Assert.Equal(1, sourceChanged);
                // Column texts follow the property order of Person, and the Age sub-item shows its
                // number as text, 30 as "30".
                Assert.Equal(new[] { "Name", "Age" }, listView.Columns.Cast<BetterListViewColumnHeader>().Select(c => c.Text));
                Assert.Equal(new[] { "Ann", "30" }, listView.Items[0].SubItems.Cast<BetterListViewSubItem>().Select(s => s.Text));

                // Both the added row and the rename reach the control at once, without a Pump:
                // BindingList raises ListChanged for the add and, because Person implements
                // INotifyPropertyChanged, for the rename too.
                people.Add(new Person { Name = "Cid", Age = 50 });
                people[1].Name = "Bea";
                Assert.Equal(3, listView.Items.Count);
                Assert.Equal("Bea", listView.Items[1].Text);

                // Editing the Age sub-item writes back, converting "55" to the int 55 on the row;
                // a text that does not convert throws InvalidOperationException and the row keeps
                // 55.
                listView.Items[2].SubItems[1].Text = "55";
                Assert.Equal(55, people[2].Age);
                Assert.Throws<InvalidOperationException>(() => listView.Items[2].SubItems[1].Text = "old");
                Assert.Equal(55, people[2].Age);

                // The CurrencyManager from the control's BindingContext is the one the control
                // follows: moving its position to 1 selects only item 1, and SelectedValue is that
                // row's Name.
                var manager = (CurrencyManager)listView.BindingContext[people];
                manager.Position = 1;
                Assert.Equal(new[] { 1 }, listView.SelectedIndices.Cast<int>());
                Assert.Equal("Bea", listView.SelectedValue);
                // Setting SelectedValue moves the position the other way, to the row whose Name
                // matches.
                listView.SelectedValue = people[2].Name;
                Assert.Equal(2, manager.Position);
                // An equal value that is another instance selects the item too.
                listView.SelectedValue = new string("Ann".ToCharArray());
                Assert.Equal(0, manager.Position);
                // Two names select both matching items; the test does not rely on the order of
                // SelectedIndices or SelectedValues, so it sorts both before comparing.
                listView.SelectedValues = new List<object> { "Ann", "Cid" }.AsReadOnly();
                Assert.Equal(new[] { 0, 2 }, listView.SelectedIndices.Cast<int>().OrderBy(i => i));
                Assert.Equal(new[] { "Ann", "Cid" }, listView.SelectedValues.Cast<string>().OrderBy(v => v));
            }
        }

        [Fact]
        public void ListBoundAndScrolledBeforeItsFormIsShownShowsThatOnceShown()
        {
            // The form is created but not shown, so binding and EnsureVisible happen before the
            // window handle exists; the scroll has to wait and take effect once the form is shown.
            using (var host = new ListViewForm())
            {
                var listView = host.ListView;
                // Forty rows put item 35 far down the list, so showing it takes a scroll.
                var people = new BindingList<Person>(Enumerable.Range(0, 40).Select(i => new Person { Name = "P" + i }).ToList());
                int sourceChanged = 0;
                listView.DataSourceChanged += (s, e) => sourceChanged++;
                listView.DisplayMember = "Name";
                listView.DataSource = people;
                listView.EnsureVisible(listView.Items[35]);
                // DataSourceChanged is raised already before the form is shown.
                Assert.Equal(1, sourceChanged);

                host.Show();
                Assert.Equal("Name", listView.DisplayMember);
                Assert.Equal("P0", listView.Items[0].Text);
                // Item 35's outer bounds must lie within the client rectangle, which shows the
                // earlier EnsureVisible took effect; the bounds go into the failure message.
                Rectangle bounds = listView.GetItemBounds(listView.Items[35]).BoundsOuter;
                Assert.True(listView.ClientRectangle.Contains(bounds), bounds.ToString());
            }
        }

        [Fact]
        public void ContentSavedToFileAndStreamLoadsBack()
        {
            // The temp file serves both file round-trips and is deleted in the finally block even
            // if an assert fails.
            string file = Path.GetTempFileName();
            try
            {
                // The asserts below expect the Fill content to come back: columns Name and Value,
                // one group with header Group and the texts "item 0" to "item 2".
                using (var source = new ListViewForm().Fill(3).Show())
                using (var target = new ListViewForm().Show())
                {
                    // Each change here differs from the filled content, so the loop can tell it
                    // was saved: an item taken out of its group, a child item, a check state, a
                    // width of 33, colours including one with alpha 128, and a font size of 13.
                    source.ListView.Items[1].Group = null;
                    source.ListView.Items[0].ChildItems.Add(new BetterListViewItem(new[] { "child", "c" }));
                    source.ListView.Items[0].CheckState = CheckState.Checked;
                    source.ListView.Columns[1].Width = 33;
                    // Colours and fonts go through XML as its invariant text, as binary keeps them.
                    source.ListView.Columns[0].ForeColor = Color.Red;
                    source.ListView.Groups[0].Font = new Font(FontFamily.GenericSansSerif, 13);
                    source.ListView.Items[2].SubItems[1].BackColor = Color.FromArgb(128, 1, 2, 3);
                    var memory = new MemoryStream();
                    // Four round-trips: XML through the file, binary through the file, binary
                    // through a stream rewound before loading, and XML through an XmlWriter and
                    // XmlReader over a fresh stream.
                    var ways = new Action<TestListView, TestListView>[]
                    {
                        (from, to) => { from.SaveContentXml(file); to.LoadContentXml(file); },
                        (from, to) => { from.SaveContentBinary(file); to.LoadContentBinary(file); },
                        (from, to) => { from.SaveContentBinary(memory); memory.Position = 0; to.LoadContentBinary(memory); },
                        (from, to) =>
                        {
                            // A new stream, so the XML is not written after the binary content the
                            // previous way left in memory.
                            memory = new MemoryStream();
                            // The writer is disposed before the stream is rewound, which flushes
                            // the XML into memory; otherwise the reader could find an incomplete
                            // document.
                            using (var writer = System.Xml.XmlWriter.Create(memory)) from.SaveContentXml(writer);
                            memory.Position = 0;
                            using (var reader = System.Xml.XmlReader.Create(memory)) to.LoadContentXml(reader);
                        },
                    };
                    foreach (var way in ways)
                    {
                        // The target's items are cleared before each way, so items loaded in the
                        // previous round cannot pass the asserts.
                        target.ListView.Items.Clear();
                        way(source.ListView, target.ListView);
                        ListViewForm.Pump();
                        var loaded = target.ListView;
                        Assert.Equal(new[] { "Name", "Value" }, loaded.Columns.Cast<BetterListViewColumnHeader>().Select(c => c.Text));
                        Assert.Equal("Group", Assert.Single(loaded.Groups).Header);
                        Assert.Equal(new[] { "item 0", "item 1", "item 2" }, loaded.Items.Cast<BetterListViewItem>().Select(i => i.Text));
                        Assert.Equal("sub 2", loaded.Items[2].SubItems[1].Text);
                        // Item 0 must refer to the loaded group instance itself, while item 1
                        // stays without a group.
                        Assert.Same(loaded.Groups[0], loaded.Items[0].Group);
                        Assert.Null(loaded.Items[1].Group);
                        Assert.Equal("child", Assert.Single(loaded.Items[0].ChildItems).Text);
                        Assert.Equal(CheckState.Checked, loaded.Items[0].CheckState);
                        Assert.Equal(33, loaded.Columns[1].Width);
                        Assert.Equal(Color.Red, loaded.Columns[0].ForeColor);
                        Assert.Equal(13, loaded.Groups[0].Font.Size);
                        Assert.Equal(Color.FromArgb(128, 1, 2, 3), loaded.Items[2].SubItems[1].BackColor);
                    }
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        // Moves the real pointer (Xvfb) and pumps until the condition holds or the time passes.
        private static bool Hover(Control control, Point point, Func<bool> until, int milliseconds = 3000)
        {
            // Returns whether the condition holds at the end; it is checked once more after the
            // loop, so a success during the last wait still counts.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // The point is in the control's client coordinates and is turned into screen
            // coordinates for the real cursor.
            Cursor.Position = control.PointToScreen(point);
            while (!until() && watch.ElapsedMilliseconds < milliseconds)
            {
                // Processing messages between short sleeps lets the mouse and timer messages that
                // drive tooltips run on this thread.
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            return until();
        }

        [Fact]
        public void CustomToolTipPopsUpAndIsOwnerDrawn()
        {
            // The real pointer is put back, out of the forms of later tests.
            Point saved = Cursor.Position;
            try
            {
                using (var host = new ListViewForm().Fill(3).Show())
                {
                    var listView = host.ListView;
                    listView.Columns[0].Width = 30;
                    listView.ShowToolTips = true;
                    listView.ToolTipOptions = new BetterListViewToolTipOptions(10, 5000, 10, 10, true, false, false);
                    // The tip is attached to item 0's client area and is owner drawn, so
                    // DrawToolTip must fire; the handler records the text and draws the default
                    // background and text.
                    listView.Items[0].ToolTips.Add(new BetterListViewToolTipInfo(BetterListViewToolTipLocation.Client, "tip one") { ToolTipOwnerDraw = true });
                    var drawn = new List<string>();
                    int popups = 0;
                    listView.DrawToolTip += (s, e) => { drawn.Add(e.ToolTipText); e.DrawBackground(); e.DrawText(); };
                    listView.PopupToolTip += (s, e) => popups++;
                    ListViewForm.Pump();

                    // The pointer goes 3 pixels inside the text bounds of item 0's first sub-item,
                    // inside the area the tip is attached to.
                    Rectangle first = listView.GetItemBounds(listView.Items[0]).SubItemBounds[0].BoundsText;
                    Assert.True(Hover(listView, new Point(first.Left + 3, first.Top + 3), () => drawn.Count > 0), "no tooltip drawn");
                    Assert.Equal("tip one", drawn[0]);
                    // PopupToolTip fires exactly once for the one tip shown.
                    Assert.Equal(1, popups);

                }
            }
            finally
            {
                Cursor.Position = saved;
            }
        }

        /// <summary>
        /// Subclass that reaches the protected mouse handlers, so a double click can be simulated
        /// without the real pointer.
        /// </summary>
        private sealed class DoubleClickListView : ComponentOwl.BetterListView.BetterListView
        {
            public void DoubleClickAt(Point point)
            {
                // The two argument sets carry click counts 1 and 2; the calls then follow the
                // message order of a double click: down, up, down, double click, up.
                var first = new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0);
                var second = new MouseEventArgs(MouseButtons.Left, 2, point.X, point.Y, 0);
                OnMouseDown(first);
                OnMouseUp(first);
                OnMouseDown(second);
                OnDoubleClick(second);
                OnMouseUp(second);
                ListViewForm.Pump();
            }
        }

        [Fact]
        public void ItemsActivateAndContextMenusOpenWhereClicked()
        {
            using (var host = new ListViewForm().Fill(3).Show())
            using (var other = new Form { ClientSize = new Size(300, 200), StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) })
            {
                var listView = host.ListView;
                listView.ShowGroups = true;
                ListViewForm.Pump();
                var activated = new List<string>();
                listView.ItemActivate += (s, e) => activated.Add(e.Item.Text + " " + e.ActivationSource);
                Point point = listView.GetItemBounds(listView.Items[1]).SubItemBounds[0].BoundsText.Location + new Size(3, 3);

                // A second list on its own form receives the simulated double click, which
                // activates its only item with source Mouse.
                var doubleClicked = new DoubleClickListView { Dock = DockStyle.Fill };
                other.Controls.Add(doubleClicked);
                doubleClicked.Items.Add(new BetterListViewItem(new[] { "double" }));
                other.Show();
                ListViewForm.Pump();
                doubleClicked.ItemActivate += (s, e) => activated.Add(e.Item.Text + " " + e.ActivationSource);
                doubleClicked.DoubleClickAt(doubleClicked.GetItemBounds(doubleClicked.Items[0]).SubItemBounds[0].BoundsText.Location + new Size(3, 3));
                Assert.Equal(new[] { "double Mouse" }, activated);

                // With the default activation a single click activates nothing, Enter then
                // activates item 1 with source Keyboard, and after switching to OneClick the same
                // click activates it with source Mouse.
                listView.Click(point);
                Assert.Single(activated);
                listView.Press(Keys.Enter);
                listView.Activation = ItemActivation.OneClick;
                listView.Click(point);
                Assert.Equal(new[] { "double Mouse", "item 1 Keyboard", "item 1 Mouse" }, activated);

                // Each menu records its name when opened and closes itself at once, so the test
                // can go on to the next right click.
                var opened = new List<string>();
                Func<string, ContextMenuStrip> menu = name =>
                {
                    var strip = new ContextMenuStrip();
                    strip.Items.Add(name);
                    strip.Opened += (s, e) => { opened.Add(name); strip.Close(); };
                    return strip;
                };
                listView.ContextMenuStripItems = menu("Items");
                listView.ContextMenuStripGroups = menu("Groups");
                listView.ContextMenuStripColumns = menu("Columns");
                listView.ContextMenuStripPlacement = BetterListViewContextMenuPlacement.BelowWithFlip;
                // Right clicks on an item, 30 pixels into a group header and on the first column
                // header must open the items', groups' and columns' menus in that order.
                listView.Click(point, MouseButtons.Right);
                Rectangle group = listView.GetGroupBounds(listView.Groups[0]).BoundsOuter;
                listView.Click(new Point(group.Left + 30, group.Top + group.Height / 2), MouseButtons.Right);
                listView.Click(new Point(30, listView.GetColumnHeaderBounds(listView.Columns[0]).BoundsOuter.Top + 5), MouseButtons.Right);
                Assert.Equal(new[] { "Items", "Groups", "Columns" }, opened);
            }
        }

        [Fact]
        public void AccessibleObjectListsItemsAndFollowsFocusAndSelection()
        {
            using (var host = new ListViewForm().Fill(40).Show())
            {
                var listView = host.ListView;
                // The list's accessible object has one child per item, 40 here, in item order,
                // named by the item texts; Navigate Next from child 1 reaches child 2.
                AccessibleObject list = listView.AccessibilityObject;
                Assert.Equal(AccessibleRole.List, list.Role);
                Assert.Equal(40, list.GetChildCount());
                AccessibleObject second = list.GetChild(1);
                Assert.Equal("item 1", second.Name);
                Assert.Equal(AccessibleRole.ListItem, second.Role);
                Assert.Same(list, second.Parent);
                Assert.Equal("item 2", second.Navigate(AccessibleNavigation.Next).Name);

                // A click selects and focuses: the item's state, the list's selected and focused
                // child and the child id that the notifications carry all name it.
                listView.Focus();
                listView.Click(listView.GetItemBounds(listView.Items[1]).SubItemBounds[0].BoundsText.Location + new Size(3, 3));
                Assert.True((second.State & AccessibleStates.Selected) != 0, second.State.ToString());
                Assert.Equal("item 1", list.GetSelected().Name);
                Assert.Equal(1, AccessibilityHelper.GetChildId(listView.FocusedItem));
                // GetFocused is checked only when the control really has focus, since Focus
                // returns without focusing when the window cannot take it.
                if (listView.Focused)
                    Assert.Equal("item 1", list.GetFocused().Name);

                // Selecting through the accessible child with TakeFocus and TakeSelection focuses
                // item 2 and leaves it as the only selected item.
                list.GetChild(2).Select(AccessibleSelection.TakeFocus | AccessibleSelection.TakeSelection);
                Assert.Same(listView.Items[2], listView.FocusedItem);
                Assert.Equal(new[] { 2 }, listView.SelectedIndices.Cast<int>());

                var activated = new List<string>();
                listView.ItemActivate += (s, e) => activated.Add(e.Item.Text + " " + e.ActivationSource);
                // DoDefaultAction activates the item with the Accessibility source.
                list.GetChild(0).DoDefaultAction();
                Assert.Equal(new[] { "item 0 Accessibility" }, activated);

                // Accessible bounds and HitTest both use screen coordinates, so a point 2 pixels
                // inside child 0's bounds finds child 0.
                Rectangle first = list.GetChild(0).Bounds;
                Assert.Equal("item 0", list.HitTest(first.Left + 2, first.Top + 2).Name);

                // An item laid out below the visible area is off screen; one in view is not.
                Assert.Equal(AccessibleStates.Offscreen, list.GetChild(39).State & (AccessibleStates.Offscreen | AccessibleStates.Invisible));
                Assert.Equal(AccessibleStates.None, list.GetChild(0).State & AccessibleStates.Offscreen);
            }
        }

        [Fact]
        public void BoundItemsFollowDisplayMemberAndPushRemovalAndSortBack()
        {
            using (var host = new ListViewForm().Show())
            {
                var listView = host.ListView;
                var people = new BindingList<Person> { new Person { Name = "Cid", Age = 3 }, new Person { Name = "Ann", Age = 1 }, new Person { Name = "Bob", Age = 2 } };
                listView.DataSource = people;
                ListViewForm.Pump();
                // No DisplayMember and no bound columns: the row object's own text.
                Assert.Equal(typeof(Person).FullName, listView.Items[0].Text);
                Assert.Empty(listView.Columns);
                // Each item's Value is the row object itself.
                Assert.Same(people[1], listView.Items[1].Value);

                // Setting DisplayMember while bound refreshes the texts at once, in list order.
                listView.DisplayMember = "Name";
                Assert.Equal(new[] { "Cid", "Ann", "Bob" }, listView.Items.Cast<BetterListViewItem>().Select(i => i.Text));

                // Removing an item removes its row from the bound list as well.
                listView.Items.RemoveAt(0);
                Assert.Equal(new[] { "Ann", "Bob" }, people.Select(p => p.Name));
                Assert.Equal(new[] { "Ann", "Bob" }, listView.Items.Cast<BetterListViewItem>().Select(i => i.Text));

                // A column with DisplayMember Name shows that property; the row inserted at 0
                // appears, and sorting ascending by this column reorders the bound list the same
                // way.
                listView.Columns.Add(new BetterListViewColumnHeader("Name") { DisplayMember = "Name" });
                people.Insert(0, new Person { Name = "Zed" });
                listView.Sort(0, true);
                Assert.Equal(new[] { "Ann", "Bob", "Zed" }, people.Select(p => p.Name));
                Assert.Equal(new[] { "Ann", "Bob", "Zed" }, listView.Items.Cast<BetterListViewItem>().Select(i => i.Text));

                // A plain object is not a list and is refused with ArgumentException; after
                // DataSource is set to null, a row added to the old list no longer reaches the
                // items, which stay at 3.
                Assert.Throws<ArgumentException>(() => listView.DataSource = new object());
                listView.DataSource = null;
                Assert.Null(listView.DataSource);
                people.Add(new Person { Name = "Eve" });
                Assert.Equal(3, listView.Items.Count);
            }
        }

        /// <summary>
        /// Reads the text the control's private toolTip field holds for the control; GetToolTip
        /// gives an empty string when no tip is set, which the tests use for no tip.
        /// </summary>
        private static string ToolTipText(ComponentOwl.BetterListView.BetterListView listView)
        {
            var field = typeof(ComponentOwl.BetterListView.BetterListView).GetField("toolTip", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            return ((ToolTip)field.GetValue(listView)).GetToolTip(listView);
        }

        [Fact]
        public void EachToolTipFormPicksTheElementUnderThePointer()
        {
            // The real pointer is put back, out of the forms of later tests.
            Point saved = Cursor.Position;
            try
            {
                using (var host = new ListViewForm().Fill(3).Show())
                {
                    var listView = host.ListView;
                    // Both columns are 25 pixels wide, so the item and sub-item texts are cut and
                    // get automatic tips, which MaximumToolTipTextLength of 5 shortens.
                    listView.Columns[0].Width = 25;
                    listView.Columns[1].Width = 25;
                    listView.ShowGroups = true;
                    listView.ShowToolTips = listView.ShowToolTipsColumns = listView.ShowToolTipsSubItems = listView.ShowToolTipsGroups = true;
                    listView.MaximumToolTipTextLength = 5;
                    listView.Groups[0].ToolTips.Add(new BetterListViewToolTipInfo(BetterListViewToolTipLocation.Client, "group tip"));
                    listView.ToolTipInfo = new BetterListViewToolTipInfo(BetterListViewToolTipLocation.Client, "empty area");
                    // Item 2's text becomes a single letter, which fits the narrow column and
                    // gives the case without a tip.
                    listView.Items[2].SubItems[0].Text = "i";
                    ListViewForm.Pump();

                    Rectangle column = listView.GetColumnHeaderBounds(listView.Columns[0]).BoundsOuter;
                    Rectangle group = listView.GetGroupBounds(listView.Groups[0]).BoundsOuter;
                    BetterListViewItemBounds item = listView.GetItemBounds(listView.Items[1]);
                    Rectangle fitting = listView.GetItemBounds(listView.Items[2]).SubItemBounds[0].BoundsText;
                    // Each case pairs a client point with the tip text expected there: the header
                    // shows its text, the cut item and sub-item texts a shortened form ending in
                    // resource text 14980, and the group and the empty area their own tips.
                    var cases = new[]
                    {
                        Tuple.Create(new Point(column.Left + 5, column.Top + 5), "Name"),
                        Tuple.Create(item.SubItemBounds[0].BoundsText.Location + new Size(3, 3), "item" + ResourceStrings.Get(14980)),
                        Tuple.Create(item.SubItemBounds[1].BoundsText.Location + new Size(3, 3), "sub " + ResourceStrings.Get(14980)),
                        Tuple.Create(new Point(group.Left + 40, group.Top + 5), "group tip"),
                        Tuple.Create(new Point(300, 300), "empty area"),
                        // Text that is not cut gets no automatic tip.
                        Tuple.Create(fitting.Location + new Size(1, 3), ""),
                    };
                    foreach (var entry in cases)
                    {
                        // The first move leaves the previous target, the second shows the new tip.
                        Cursor.Position = listView.PointToScreen(entry.Item1);
                        ListViewForm.Pump();
                        Hover(listView, entry.Item1 + new Size(1, 0), () => ToolTipText(listView) == entry.Item2);
                        Assert.Equal(entry.Item2, ToolTipText(listView));
                    }

                    // With AllowAutoToolTips off the cut item text shows no tip; the 300
                    // millisecond hover with a condition that never holds just waits the whole
                    // time.
                    listView.AllowAutoToolTips = false;
                    Cursor.Position = listView.PointToScreen(item.SubItemBounds[0].BoundsText.Location + new Size(3, 3));
                    ListViewForm.Pump();
                    Hover(listView, item.SubItemBounds[0].BoundsText.Location + new Size(4, 3), () => false, 300);
                    Assert.Equal("", ToolTipText(listView));
                }
            }
            finally
            {
                Cursor.Position = saved;
            }
        }

        [Fact]
        public void MenuKeyPlacesTheMenuByPlacementAndSelection()
        {
            using (var host = new ListViewForm().Fill(3).Show())
            {
                var listView = host.ListView;
                var shown = new List<string>();
                Func<string, ContextMenuStrip> menu = name =>
                {
                    var strip = new ContextMenuStrip();
                    strip.Items.Add(name);
                    strip.Opened += (s, e) => { shown.Add(name + " " + strip.Location); strip.Close(); };
                    return strip;
                };
                // Two menus that record their screen location when opened and close at once.
                listView.ContextMenuStrip = menu("control");
                listView.ContextMenuStripItems = menu("items");

                // Nothing focused: Enter activates nothing; nothing selected: the control's menu at
                // the top left of the content.
                int activated = 0;
                listView.ItemActivate += (s, e) => activated++;
                listView.Press(Keys.Enter);
                listView.Press(Keys.Apps);
                // The control's menu is expected at the top left of BoundsContent, in screen
                // coordinates.
                Point content = listView.PointToScreen(listView.BoundsContent.Location);

                // A selected item: the items' menu under it (Default), at its middle (Explorer), at the
                // content's top left (TopLeft).
                listView.Items[1].Selected = true;
                listView.Press(Keys.Apps);
                listView.ContextMenuStripPlacement = BetterListViewContextMenuPlacement.Explorer;
                listView.Press(Keys.Apps);
                listView.ContextMenuStripPlacement = BetterListViewContextMenuPlacement.TopLeft;
                listView.Press(Keys.Apps);

                // Expected spots: below is the bottom left of item 1's selection bounds, middle
                // the centre of its first text, both on screen.
                BetterListViewItemBounds bounds = listView.GetItemBounds(listView.Items[1]);
                Point below = listView.PointToScreen(new Point(bounds.BoundsSelection.Left, bounds.BoundsSelection.Bottom));
                Rectangle text = bounds.SubItemBounds[0].BoundsText;
                Point middle = listView.PointToScreen(new Point(text.Left + text.Width / 2, text.Top + text.Height / 2));
                // Enter with nothing focused activated nothing, and the four menu key presses
                // opened four menus in order.
                Assert.Equal(0, activated);
                Assert.Equal(new[] { "control " + content, "items " + below, "items " + middle, "items " + content }, shown);
            }
        }

        [Fact]
        public void AccessibleChildrenAreTheDisplayedItems()
        {
            using (var host = new ListViewForm().Fill(3).Show())
            {
                var listView = host.ListView;
                listView.Items[0].ChildItems.Add(new BetterListViewItem(new[] { "child", "c" }));
                // A collapsed parent hides its child, so there are 3 accessible children and item
                // 1's child id is 1.
                listView.Items[0].IsExpanded = false;
                ListViewForm.Pump();
                AccessibleObject list = listView.AccessibilityObject;
                Assert.Equal(3, list.GetChildCount());
                Assert.Equal(1, AccessibilityHelper.GetChildId(listView.Items[1]));

                // Once expanded, the child is listed right after its parent and item 1 moves to id
                // 2.
                listView.Items[0].IsExpanded = true;
                ListViewForm.Pump();
                Assert.Equal(new[] { "item 0", "child", "item 1", "item 2" }, Enumerable.Range(0, list.GetChildCount()).Select(i => list.GetChild(i).Name));
                Assert.Equal(2, AccessibilityHelper.GetChildId(listView.Items[1]));

                // Collapsing the group leaves no displayed item, so there are no children and a
                // hidden item's child id is -1.
                listView.ShowGroups = true;
                listView.Groups[0].IsExpanded = false;
                ListViewForm.Pump();
                Assert.Equal(0, list.GetChildCount());
                Assert.Equal(-1, AccessibilityHelper.GetChildId(listView.Items[1]));
            }
        }

        [Fact]
        public void BoundListRefusesNewItemsUnchangedAndFollowsColumnChanges()
        {
            using (var host = new ListViewForm().Show())
            {
                var listView = host.ListView;
                var people = new BindingList<Person> { new Person { Name = "Cid", Age = 3 }, new Person { Name = "Ann", Age = 1 } };
                Func<string> shown = () => string.Join(" ", listView.Items.Cast<BetterListViewItem>().Select(i => string.Join(",", i.SubItems.Cast<BetterListViewSubItem>().Select(s => s.Text))));
                listView.DisplayMember = "Name";
                listView.DataSource = people;
                ListViewForm.Pump();

                // Columns added or removed while bound re-bind the items to the columns' members.
                listView.Columns.Add(new BetterListViewColumnHeader("Name") { DisplayMember = "Name" });
                listView.Columns.Add(new BetterListViewColumnHeader("Age") { DisplayMember = "Age" });
                // shown joins each item's sub-item texts with commas and the items with spaces;
                // removing column 1 drops the Age texts.
                Assert.Equal("Cid,3 Ann,1", shown());
                listView.Columns.RemoveAt(1);
                Assert.Equal("Cid Ann", shown());

                // Added or set items are refused before the list changes, also with a sort active.
                listView.Sort(0, true);
                Assert.Throws<InvalidOperationException>(() => listView.Items.Add(new BetterListViewItem(new[] { "Bob" })));
                Assert.Throws<InvalidOperationException>(() => listView.Items[0] = new BetterListViewItem(new[] { "Bob" }));
                // The sort remains in effect and the refused changes left both the items and the
                // list as they were; the list itself follows the sort.
                Assert.Equal("Ann Cid", shown());
                Assert.Equal(new[] { "Ann", "Cid" }, people.Select(p => p.Name));
                // A refused change must not leave the currency manager's binding suspended.
                Assert.False(((CurrencyManager)listView.BindingContext[people]).IsBindingSuspended);
            }
        }

        [Fact]
        public void BindingOptionsSwitchedWhileBound()
        {
            using (var host = new ListViewForm().Show())
            {
                var listView = host.ListView;
                var people = new BindingList<Person> { new Person { Name = "Cid", Age = 3 }, new Person { Name = "Ann", Age = 1 } };
                // Switched off before binding, so the selection and the position are not linked
                // from the start.
                listView.DataBindPosition = false;
                listView.DataSource = people;
                ListViewForm.Pump();

                // Without DataBindPosition the selection and the current record go their own ways.
                var manager = (CurrencyManager)listView.BindingContext[people];
                manager.Position = 1;
                Assert.Empty(listView.SelectedIndices.Cast<int>());
                listView.Items[0].Selected = true;
                Assert.Equal(1, manager.Position);

                // Switching DataBindColumns on while bound builds the columns at once.
                listView.DataBindColumns = true;
                Assert.Equal(new[] { "Name", "Age" }, listView.Columns.Cast<BetterListViewColumnHeader>().Select(c => c.Text));
                Assert.Equal("1", listView.Items[1].SubItems[1].Text);
                // Reordering columns built by DataBindColumns throws InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => listView.ReorderColumns(0, 2));

                // Age raises no PropertyChanged, so the new age is shown only after ResetBindings
                // resets the list.
                people[0].Age = 9;
                people.ResetBindings();
                Assert.Equal("9", listView.Items[0].SubItems[1].Text);
            }
        }
}
}
