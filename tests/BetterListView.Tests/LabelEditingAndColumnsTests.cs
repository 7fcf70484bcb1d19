/*
 * UI tests for a list view's label editing and column headers, run on a shown form so that layout,
 * focus and the message loop take part. Each test drives the list the way a user would, either
 * through helper methods on the test list or by calling its protected mouse and key handlers
 * through reflection, and then checks item text, column order, widths and the events that were
 * raised. The private helpers locate the text-box editor, compute points inside item and header
 * rectangles, and pump messages where a test depends on timers or focus. RecordingEditor is a text
 * box that plugs in as a custom editor, so tests can see how it is placed and can make it refuse
 * to end an edit.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ComponentOwl.BetterListView;
using Xunit;

namespace BetterListView.Tests
{
    public class LabelEditingAndColumnsTests
    {
        /// <summary>
        /// Returns the text-box editor while an edit is open and null otherwise. SingleOrDefault
        /// throws if more than one such editor is among the list's controls, so a test also fails
        /// when an earlier edit left its editor behind.
        /// </summary>
        private static BetterListViewTextBoxEmbeddedControl Editor(TestListView listView) =>
            listView.Controls.OfType<BetterListViewTextBoxEmbeddedControl>().SingleOrDefault();

        // Enter or Escape typed into the editor (its command-key handler, as the message loop calls it).
        private static void Type(Control editor, Keys key) =>
            editor.GetType().GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(editor, new object[] { new Message(), key });

        /// <summary>
        /// Integer division rounds the centre toward the top-left. For example, bounds at (10, 20)
        /// with size 31×8 give (25, 24).
        /// </summary>
        private static Point Center(Rectangle bounds) => new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);

        /// <summary>
        /// Column 0 is the item's own label; higher numbers pick that sub-item's text area within
        /// the same row.
        /// </summary>
        private static Rectangle TextBounds(TestListView listView, int item, int column = 0) =>
            listView.GetItemBounds(listView.Items[item]).SubItemBounds[column].BoundsText;

        private static Rectangle HeaderBounds(TestListView listView, int column) =>
            listView.GetColumnHeaderBounds(listView.Columns[column]).BoundsOuter;

        /// <summary>
        /// Reads Text from each element, whether it is an item or a column header, so the same
        /// helper checks both item order and column order. Any other element type fails the cast.
        /// </summary>
        private static string[] Texts(System.Collections.IEnumerable elements) =>
            elements.Cast<BetterListViewElementBase>().Select(e => e is BetterListViewItem ? ((BetterListViewItem)e).Text : ((BetterListViewColumnHeader)e).Text).ToArray();

        [Fact]
        public void LabelIsEditedInTextBoxStartedByMouseKeyAndCode()
        {
            // The assertions expect the filled items to read "item N" with sub-items "sub N",
            // under the columns "Name" and "Value".
            using (var host = new ListViewForm().Fill(3).Show())
            {
                var listView = host.ListView;
                var events = new List<string>();
                listView.LabelEdit = true;
                // Immediate removes the wait for the double-click time on the second click, and
                // Keyboard allows F2 to start an edit. Without Keyboard, the later F2 press opens
                // nothing.
                listView.LabelEditActivation = BetterListViewLabelEditActivation.Immediate | BetterListViewLabelEditActivation.Keyboard;
                listView.BeforeLabelEdit += (s, e) => events.Add("before " + e.Label);
                // Every handler records the label it sees, so the final sequence shows both the
                // order in which events fire and the text each one receives.
                listView.AfterLabelEditCancel += (s, e) => events.Add("cancel? " + e.Label);
                listView.AfterLabelEdit += (s, e) => events.Add("after " + e.Label + (e.CancelEdit ? " cancelled" : ""));

                // A click selects the item, a second click on the selected item opens the text box over its label.
                Point label = Center(TextBounds(listView, 1));
                listView.Click(label);
                // The first click only selects, so no editor may exist yet.
                Assert.Null(Editor(listView));
                listView.Click(label);
                var editor = Editor(listView);
                Assert.True(editor.Visible);
                Assert.Equal("item 1", editor.Text);
                // The editor has to overlap the label it edits. The bounds are included in the
                // failure message so a misplaced editor is visible.
                Assert.True(TextBounds(listView, 1).IntersectsWith(editor.Bounds), editor.Bounds.ToString());

                // Enter accepts the typed text.
                editor.Text = "renamed";
                Type(editor, Keys.Enter);
                // Accepting closes the editor and removes it from the list's controls, which is
                // why Editor returns null again.
                Assert.Null(Editor(listView));
                Assert.Equal("renamed", listView.Items[1].Text);

                // F2 edits the focused item; Escape cancels.
                listView.Press(Keys.F2);
                editor = Editor(listView);
                editor.Text = "dropped";
                Type(editor, Keys.Escape);
                Assert.Equal("renamed", listView.Items[1].Text);

                // BeginEdit and EndEdit from code, on a sub-item.
                listView.LabelEditModeSubItems = BetterListViewLabelEditMode.Text;
                listView.BeginEdit(listView.Items[2].SubItems[1]);
                Editor(listView).Text = "new sub";
                listView.EndEdit(true);
                Assert.Equal("new sub", listView.Items[2].SubItems[1].Text);

                // Each edit raises three events: Before with the old label, AfterLabelEditCancel
                // with the typed label, and AfterLabelEdit with that same label. When the edit is
                // cancelled with Escape, all three still fire, and only AfterLabelEdit reports
                // CancelEdit as true.
                Assert.Equal(new[]
                {
                    "before item 1", "cancel? renamed", "after renamed",
                    "before renamed", "cancel? dropped", "after dropped cancelled",
                    "before sub 2", "cancel? new sub", "after new sub",
                }, events);
            }

            // A label that is partly hidden is scrolled into view, and the editor stands over it there.
            using (var host = new ListViewForm().Fill(40).Show())
            {
                var listView = host.ListView;
                listView.LabelEdit = true;
                // Takes the first item whose outer bottom lies below the client area, so it is
                // only partly visible. The null-conditional makes the comparison false for an item
                // that has no bounds, and such an item is skipped.
                var item = listView.Items.First(i => listView.GetItemBounds(i)?.BoundsOuter.Bottom > listView.ClientSize.Height);
                listView.BeginEdit(item.SubItems[0]);
                // The text bounds are read after BeginEdit, so they reflect the scrolled position.
                Rectangle text = TextBounds(listView, item.Index);
                var editor = Editor(listView);
                // The editor is expected to be centred vertically on the label. For example, text
                // at top 300 with height 20 and an editor 16 high give a top of 300 + (20 − 16) /
                // 2 = 302.
                Assert.Equal(text.Top + (text.Height - editor.Height) / 2, editor.Top);
            }
        }

        [Fact]
        public void ColumnsAreReorderedResizedAndClickedByMouse()
        {
            using (var host = new ListViewForm().Fill(3).Show())
            {
                var listView = host.ListView;
                var events = new List<string>();
                // Reordering by mouse stays off unless this mode is Enabled; the dragging test
                // further down relies on that.
                listView.ColumnReorderMode = BetterListViewColumnReorderMode.Enabled;
                listView.ColumnClick += (s, e) => events.Add("click " + e.ColumnHeader.Text);
                listView.ColumnClicked += (s, e) => events.Add("clicked " + e.ColumnHeader.Text);
                listView.ColumnReorder += (s, e) => events.Add("reorder " + e.IndexOld + ">" + e.IndexNew);
                listView.ColumnReordered += (s, e) => events.Add("reordered " + e.ColumnHeader.Text);
                listView.ColumnWidthChanging += (s, e) => events.Add("changing " + e.NewWidth);
                // The resize source is recorded so the test can tell a mouse resize from a change
                // made in code.
                listView.ColumnWidthChanged += (s, e) => events.Add("changed " + e.ColumnHeader.Width + " " + e.ColumnWidthChangeSource);

                // Click on a header.
                Rectangle name = HeaderBounds(listView, 0);
                listView.Click(Center(name));
                // A plain click raises the cancellable ColumnClick first and then ColumnClicked.
                Assert.Equal(new[] { "click Name", "clicked Name" }, events);
                events.Clear();

                // Drag the right border of "Name" 30 pixels to the right.
                var border = new Point(name.Right - 1, name.Top + name.Height / 2);
                Drag(listView, border, new Point(border.X + 30, border.Y));
                // A 30-pixel drag ending at 150 means "Name" started 120 wide, which matches the
                // cell offset asserted in a later test.
                Assert.Equal(150, listView.Columns[0].Width);
                // Each intermediate move of the drag can raise its own changing event, so only the
                // last two events are compared.
                Assert.Equal(new[] { "changing 150", "changed 150 ResizeMouse" }, events.Skip(events.Count - 2));
                events.Clear();

                // Drag "Value" onto the left part of "Name": it becomes the first column.
                Rectangle value = HeaderBounds(listView, 1);
                // The header bounds are read again because the resize moved every header to the
                // right of "Name".
                name = HeaderBounds(listView, 0);
                // Dropping near the left edge of "Name" places "Value" in front of it rather than
                // after it.
                Drag(listView, Center(value), new Point(name.Left + 5, name.Top + 5));
                Assert.Equal("Value", listView.Columns[0].Text);
                Assert.Equal("Name", listView.Columns[1].Text);
                // Cells follow their columns: item 0's first cell now holds the "Value" text "sub
                // 0".
                Assert.Equal("sub 0", listView.Items[0].SubItems[0].Text);
                Assert.Equal(new[] { "reorder 1>0", "reordered Value" }, events);

                // Auto resize to the header text and to the content.
                listView.AutoResizeColumn(0, BetterListViewColumnHeaderAutoResizeStyle.HeaderSize);
                int header = listView.Columns[0].Width;
                // The header-size fit must stay narrow. "Value" fits in well under 80 pixels,
                // while 10 rules out a collapsed column.
                Assert.InRange(header, 10, 79);
                listView.Items[0].SubItems[1].Text = "a much longer sub-item text than the header";
                // Sub-item 1 now holds the "Name" cell, and that cell now lies under column 0, so
                // its long text widens column 0.
                listView.AutoResizeColumns(BetterListViewColumnHeaderAutoResizeStyle.ColumnContent);
                Assert.True(listView.Columns[0].Width > header, listView.Columns[0].Width + " > " + header);
            }
        }

        [Fact]
        public void CustomEditorGetsTheHandlersPlacementAndIsReportedAfterTheEdit()
        {
            using (var host = new ListViewForm().Fill(3).Show())
            {
                var listView = host.ListView;
                listView.LabelEditModeSubItems = BetterListViewLabelEditMode.CustomControl;
                RecordingEditor editor = null;
                BetterListViewEmbeddedControlPlacement placement = null;
                BetterListViewAfterLabelEditEmbeddedControlEventArgs after = null;
                bool provide = false;
                // The handler returns the editor to use. Returning null shows no editor. It also
                // replaces the placement with one that has the same text and cell bounds, so the
                // test can check that the editor receives exactly this object.
                listView.RequestEmbeddedControl += (s, e) =>
                {
                    if (!provide)
                        return null;
                    // The assignment keeps the new placement in the local variable and also hands
                    // it back to the list through the event args.
                    e.ControlPlacement = placement = new BetterListViewEmbeddedControlPlacement(e.ControlPlacement.BoundsText, e.ControlPlacement.BoundsCell, false, ContentAlignment.MiddleLeft);
                    return editor = new RecordingEditor();
                };
                listView.AfterLabelEditEmbeddedControl += (s, e) => after = e;

                // No editor from the handler: nothing is shown and the next edit can start.
                var subItem = listView.Items[1].SubItems[1];
                listView.BeginEdit(subItem);
                // With no control returned, the edit must not leave a half-started state; the
                // second BeginEdit on the same sub-item below depends on this.
                Assert.Empty(listView.Controls.OfType<RecordingEditor>());

                provide = true;
                listView.BeginEdit(subItem);
                Assert.NotNull(editor);
                Assert.Same(placement, editor.Placement);
                // SetSize sets the width from placement.Bounds, so this comparison with BoundsText
                // holds only when Bounds has the same width as the text area in this placement.
                Assert.Equal(placement.BoundsText.Width, editor.Width);

                editor.Text = "custom";
                listView.EndEdit(true);
                // SetData on the editor writes the accepted text into the sub-item.
                Assert.Equal("custom", subItem.Text);
                // The after event hands back the same editor instance together with the label it
                // reported through LabelText.
                Assert.Same(editor, after.EmbeddedControl);
                Assert.Equal("custom", after.Label);
            }
        }

        [Fact]
        public void ListTakesTheFocusBackWhenTheEditorEndsTheEdit()
        {
            using (var host = new ListViewForm().Fill(3).Show())
            {
                var listView = host.ListView;
                listView.LabelEdit = true;
                // Activating the form first lets Focus actually move the keyboard focus; Pump then
                // processes the resulting focus messages before Focused is checked.
                host.Form.Activate();
                listView.BeginEdit(listView.Items[0].SubItems[0]);
                var editor = Editor(listView);
                editor.Focus();
                ListViewForm.Pump();
                Assert.True(editor.Focused);

                // Return accepts, and the list holds the focus that the next key goes to.
                editor.Text = "renamed";
                Type(editor, Keys.Enter);
                Assert.Equal("renamed", listView.Items[0].Text);
                // Without focus returning to the list, the next key press would go to the form or
                // to a disposed editor.
                Assert.True(listView.Focused);
            }
        }

        [Fact]
        public void EditEndsByFocusAsDefaultAcceptSaysUnlessTheEditorRefuses()
        {
            using (var host = new ListViewForm().Fill(3).Show())
            {
                var listView = host.ListView;
                listView.LabelEdit = true;
                // This point lies on item 2's label, away from the items being edited.
                Point elsewhere = Center(TextBounds(listView, 2));

                // A press elsewhere in the list ends the edit: accepted by default, dropped without LabelEditDefaultAccept.
                listView.BeginEdit(listView.Items[0].SubItems[0]);
                Editor(listView).Text = "kept";
                // The click is a press outside the editor: it ends the edit, and
                // LabelEditDefaultAccept, true by default, decides whether the typed text is kept.
                listView.Click(elsewhere);
                Assert.Null(Editor(listView));
                Assert.Equal("kept", listView.Items[0].Text);

                listView.LabelEditDefaultAccept = false;
                listView.BeginEdit(listView.Items[1].SubItems[0]);
                Editor(listView).Text = "lost";
                listView.Click(elsewhere);
                Assert.Null(Editor(listView));
                // With default accept off, the same press cancels the edit and item 1 keeps its
                // original text.
                Assert.Equal("item 1", listView.Items[1].Text);

                // An editor that refuses to end keeps the edit (and the press does nothing) until EndEdit forces the end.
                var editor = new RecordingEditor { AllowEnd = false };
                listView.LabelEditModeItems = BetterListViewLabelEditMode.CustomControl;
                // The handler always returns the same refusing editor, so its RequestEndEdit
                // returning false governs every attempt to end the edit.
                listView.RequestEmbeddedControl += (s, e) => editor;
                listView.BeginEdit(listView.Items[0].SubItems[0]);
                editor.Text = "forced";
                listView.Click(Center(TextBounds(listView, 1)));
                Assert.False(editor.IsDisposed);
                // The refused press is swallowed completely: it neither ends the edit nor selects
                // item 1.
                Assert.False(listView.Items[1].Selected);
                listView.EndEdit(true);
                // EndEdit ignores the refusal, writes the text and disposes the editor.
                Assert.True(editor.IsDisposed);
                Assert.Equal("forced", listView.Items[0].Text);
            }
        }

        [Fact]
        public void HandlersCancelOrChangeTheLabelBeforeAndAfterTheEdit()
        {
            using (var host = new ListViewForm().Fill(3).Show())
            {
                var listView = host.ListView;
                listView.LabelEdit = true;
                string before = null;
                listView.BeforeLabelEdit += (s, e) =>
                {
                    // The first BeforeLabelEdit cancels because before is still null. Later ones
                    // replace the label the editor starts with.
                    if (before == null)
                        e.CancelEdit = true;
                    else
                        e.Label = before;
                };
                listView.AfterLabelEditCancel += (s, e) =>
                {
                    // "reject" cancels the store, and any other label is saved in upper case.
                    if (e.Label == "reject")
                        e.CancelEdit = true;
                    else
                        e.Label = e.Label.ToUpperInvariant();
                };
                var subItem = listView.Items[0].SubItems[0];

                // A cancelled start shows no editor, and leaves the list ready for the next edit.
                listView.BeginEdit(subItem);
                // A cancelled start opens no editor, and the second BeginEdit below has to
                // succeed.
                Assert.Null(Editor(listView));
                before = "start";
                listView.BeginEdit(subItem);
                Assert.Equal("start", Editor(listView).Text);

                // After the edit a handler changes the label that is stored, or refuses it.
                Editor(listView).Text = "typed";
                listView.EndEdit(true);
                // The label that is stored is the one the handler set: "typed" becomes "TYPED".
                Assert.Equal("TYPED", subItem.Text);
                listView.BeginEdit(subItem);
                Editor(listView).Text = "reject";
                listView.EndEdit(true);
                // The rejected edit leaves the earlier text in place.
                Assert.Equal("TYPED", subItem.Text);
            }
        }

        [Fact]
        public void EditOfTheSortedColumnSortsAgain()
        {
            using (var host = new ListViewForm().Fill(3).Show())
            {
                var listView = host.ListView;
                listView.LabelEdit = true;
                // The items start out as "item 0", "item 1", "item 2" in ascending order on column
                // 0.
                listView.Sort(0, true);

                // The new label moves the item to its sorted place.
                listView.BeginEdit(listView.Items[0].SubItems[0]);
                Editor(listView).Text = "last";
                listView.EndEdit(true);
                // "last" sorts after "item 2" because 'l' comes after 'i', so the edited item
                // moves from the top to the end.
                Assert.Equal(new[] { "item 1", "item 2", "last" }, Texts(listView.Items));
            }
        }

        [Fact]
        public void ActivationFollowsModesAndLabelEditActivation()
        {
            using (var host = new ListViewForm().Fill(3).Show())
            {
                var listView = host.ListView;
                listView.LabelEditModeSubItems = BetterListViewLabelEditMode.Text;
                // Setting a sub-item edit mode also switches LabelEdit on.
                Assert.True(listView.LabelEdit);
                Point item = Center(TextBounds(listView, 0));
                Point sub = Center(TextBounds(listView, 0, 1));

                // Only sub-items are editable: a second click on the item's own label does nothing, on its sub-item it edits,
                // after the double-click time (default activation).
                listView.Click(item);
                // The second click lands on the already selected item's own label. Only sub-items
                // are editable, so even after the wait no editor may appear.
                listView.Click(item);
                Wait();
                Assert.Null(Editor(listView));
                listView.Click(sub);
                // The default activation waits for the double-click time, so right after the click
                // there is no editor yet.
                Assert.Null(Editor(listView));
                Wait();
                Assert.NotNull(Editor(listView));

                // LabelEdit = false ends the edit and clears both modes.
                listView.LabelEdit = false;
                Assert.Null(Editor(listView));
                // Turning LabelEdit off resets the sub-item mode as well, not only the item mode.
                Assert.Equal(BetterListViewLabelEditMode.None, listView.LabelEditModeSubItems);

                // A press while the edit waits for the double-click time drops it; F2 needs Keyboard activation.
                listView.LabelEdit = true;
                listView.Click(item);
                // Clicking another item before the timer fires drops the pending edit of item 0,
                // so the wait ends with no editor.
                listView.Click(Center(TextBounds(listView, 1)));
                Wait();
                Assert.Null(Editor(listView));
                // LabelEditActivation still has its default here, which does not include Keyboard,
                // so F2 is ignored.
                listView.Press(Keys.F2);
                Assert.Null(Editor(listView));

                // A click that gives the list the focus does not edit, unless ClickThrough.
                var other = new TextBox();
                host.Form.Controls.Add(other);
                listView.LabelEditActivation = BetterListViewLabelEditActivation.Immediate;
                // Moving the focus to another control makes the next click on the list the one
                // that gives it focus.
                other.Focus();
                listView.Click(Center(TextBounds(listView, 1)));
                Assert.Null(Editor(listView));
                listView.LabelEditActivation |= BetterListViewLabelEditActivation.ClickThrough;
                other.Focus();
                listView.Click(Center(TextBounds(listView, 1)));
                Assert.NotNull(Editor(listView));

                // SingleClick: the click that selects an item also edits it.
                listView.EndEdit(false);
                listView.LabelEditActivation |= BetterListViewLabelEditActivation.SingleClick;
                listView.Click(Center(TextBounds(listView, 2)));
                // With SingleClick, clicking the unselected item 2 both selects it and opens the
                // editor on its label.
                Assert.Equal("item 2", Editor(listView).Text);
            }
        }

        // Pumps messages past the double-click time, when a delayed edit starts.
        private static void Wait()
        {
            // The 300 ms margin gives the list's timer time to fire after the double-click
            // interval.
            var until = System.DateTime.Now.AddMilliseconds(SystemInformation.DoubleClickTime + 300);
            while (System.DateTime.Now < until)
                Application.DoEvents();
        }

        [Fact]
        public void ReorderByMouseIsCancelledOrLeftToTheHandler()
        {
            using (var host = new ListViewForm().Fill(2).Show())
            {
                var listView = host.ListView;
                var events = new List<string>();
                bool cancel = true;
                // cancel decides, on each drag, whether the handler vetoes the move.
                listView.ColumnReorder += (s, e) => { events.Add("reorder"); e.Cancel = cancel; };
                listView.ColumnReordered += (s, e) => events.Add("reordered");
                listView.ColumnClick += (s, e) => events.Add("click");
                Rectangle name = HeaderBounds(listView, 0);
                Rectangle value = HeaderBounds(listView, 1);
                // Both points share the same y-coordinate, so the drag stays on the header row and
                // ends just inside "Name".
                Point from = Center(value), to = new Point(name.Left + 5, from.Y);

                // Disabled: the drag neither reorders nor clicks.
                listView.ColumnReorderMode = BetterListViewColumnReorderMode.Disabled;
                // With reordering disabled, this drag adds no events at all: no reorder, and no
                // click either.
                Drag(listView, from, to);

                // Enabled but cancelled by the handler; Custom: the handler is told and nothing moves.
                listView.ColumnReorderMode = BetterListViewColumnReorderMode.Enabled;
                Drag(listView, from, to);
                cancel = false;
                listView.ColumnReorderMode = BetterListViewColumnReorderMode.Custom;
                // In Custom mode the handler is asked and does not cancel, yet the columns stay
                // put and ColumnReordered does not fire.
                Drag(listView, from, to);

                // Exactly one "reorder" comes from the Enabled drag and one from the Custom drag.
                // No "click" or "reordered" appears, so none of the drags counted as a header
                // click.
                Assert.Equal(new[] { "reorder", "reorder" }, events);
                Assert.Equal("Name", listView.Columns[0].Text);
                // Item 0's first cell is still "item 0", so no cells moved either.
                Assert.Equal("item 0", listView.Items[0].SubItems[0].Text);
            }
        }

        [Fact]
        public void WidthChangingHandlerAdjustsOrRefusesTheWidth()
        {
            using (var host = new ListViewForm().Fill(2).Show())
            {
                var listView = host.ListView;
                var sources = new List<BetterListViewColumnWidthChangeSource>();
                listView.ColumnWidthChanging += (s, e) =>
                {
                    // Widths above 200 are vetoed, and every other width is rounded down to a
                    // multiple of 10. For example, 137 becomes 130.
                    if (e.NewWidth > 200)
                        e.Cancel = true;
                    else
                        e.NewWidth = e.NewWidth / 10 * 10;
                };
                listView.ColumnWidthChanged += (s, e) => sources.Add(e.ColumnWidthChangeSource);
                Rectangle name = HeaderBounds(listView, 0);
                var border = new Point(name.Right - 1, name.Top + name.Height / 2);

                // By mouse the handler rounds the width down; past 200 it refuses and the last width it allowed stays.
                Drag(listView, border, new Point(border.X + 17, border.Y));
                Assert.Equal(130, listView.Columns[0].Width);
                // The border now sits 10 to the right of where it was. The moves add 47, 95, 142
                // and 190 to 130, giving 177 (kept as 170), then 225, 272 and 320, which are all
                // vetoed, so 170 stays.
                Drag(listView, new Point(border.X + 10, border.Y), new Point(border.X + 200, border.Y));
                Assert.Equal(170, listView.Columns[0].Width);

                // From code the same handler applies.
                listView.Columns[0].Width = 95;
                // 95 set in code goes through the same handler and is rounded down to 90.
                Assert.Equal(90, listView.Columns[0].Width);
                listView.Columns[0].Width = 500;
                // 500 is vetoed, so the width stays at 90.
                Assert.Equal(90, listView.Columns[0].Width);
                Assert.Equal(BetterListViewColumnWidthChangeSource.ResizeMouse, sources[0]);
                Assert.Equal(BetterListViewColumnWidthChangeSource.Code, sources.Last());

                // A column that does not allow resizing keeps its width.
                listView.Columns[0].AllowResize = false;
                // The bounds are read again because the width is now 90.
                name = HeaderBounds(listView, 0);
                Drag(listView, new Point(name.Right - 1, border.Y), new Point(name.Right + 40, border.Y));
                Assert.Equal(90, listView.Columns[0].Width);
            }
        }

        [Fact]
        public void HeaderClickIsCancelledOrIgnoredAndHeadersHide()
        {
            using (var host = new ListViewForm().Fill(3).Show())
            {
                var listView = host.ListView;
                var events = new List<string>();
                listView.ColumnClick += (s, e) => { events.Add("click"); e.Cancel = true; };
                listView.ColumnClicked += (s, e) => events.Add("clicked");
                listView.Items[0].Text = "z";
                Point header = Center(HeaderBounds(listView, 0));

                // A cancelled click neither sorts nor reports ColumnClicked.
                listView.Click(header);
                Assert.Equal(new[] { "click" }, events);
                Assert.Equal("z", listView.Items[0].Text);

                // HeaderStyle None: no header band, the press does not click, the cells keep their columns.
                int top = listView.GetItemBounds(listView.Items[0]).BoundsOuter.Top;
                listView.HeaderStyle = BetterListViewHeaderStyle.None;
                ListViewForm.Pump();
                // Without the header band the rows move up, so the first item's top becomes
                // smaller.
                Assert.True(listView.GetItemBounds(listView.Items[0]).BoundsOuter.Top < top);
                // y = 2 lies in what was the header band. The press no longer raises ColumnClick,
                // so the event list keeps its single entry.
                listView.Click(new Point(header.X, 2));
                Assert.Single(events);
                // With the header gone, sub-item 1's cell still starts at 120, the width of the
                // "Name" column.
                Assert.Equal(120, listView.GetItemBounds(listView.Items[0]).SubItemBounds[1].BoundsCell.Left);

                // NeverShow: no headers at all, the items are laid out without columns.
                listView.HeaderStyle = BetterListViewHeaderStyle.Clickable;
                listView.ColumnsDisplayMode = BetterListViewColumnHeaderDisplayMode.NeverShow;
                ListViewForm.Pump();
                Assert.False(listView.ColumnsVisible);
                // With no headers shown, a header has no bounds, and the query returns null.
                Assert.Null(listView.GetColumnHeaderBounds(listView.Columns[0]));
            }
        }

        [Fact]
        public void ReorderColumnsFromCodeMovesCellsAndSort()
        {
            using (var host = new ListViewForm().Fill(2).Show())
            {
                var listView = host.ListView;
                listView.Columns.Add(new BetterListViewColumnHeader("Third") { Width = 50 });
                // Only item 0 gets a third cell; item 1 keeps its two.
                listView.Items[0].SubItems.Add(new BetterListViewSubItem("third 0"));
                // The list is sorted on column 1, "Value", so the test can check that the sort
                // follows the column when it moves.
                listView.Sort(1, true);

                // Moving to the column's own slot, or the slot after it, changes nothing.
                listView.ReorderColumns(1, 2);
                Assert.Equal("Value", listView.Columns[1].Text);

                // To the end: cells follow (items without the cell get an empty one) and the sort stays on "Value".
                listView.ReorderColumns(1, 3);
                Assert.Equal(new[] { "Name", "Third", "Value" }, Texts(listView.Columns));
                // Item 1 had no third cell, so an empty cell is inserted at index 1 and "sub 1"
                // moves to index 2 along with its column.
                Assert.Equal("sub 1", listView.Items.Cast<BetterListViewItem>().Single(i => i.Text == "item 1").SubItems[2].Text);
                Assert.Equal("third 0", listView.Items.Cast<BetterListViewItem>().Single(i => i.Text == "item 0").SubItems[1].Text);
                // The sort entry moved with its column from index 1 to index 2.
                Assert.True(listView.SortList.Contains(2));

                // Back to the front; a target past the end is refused.
                listView.ReorderColumns(2, 0);
                Assert.Equal(new[] { "Value", "Name", "Third" }, Texts(listView.Columns));
                Assert.True(listView.SortList.Contains(0));
                // With three columns, valid targets run from 0 to 3, so 4 throws.
                Assert.Throws<System.ArgumentOutOfRangeException>(() => listView.ReorderColumns(0, 4));
            }
        }

        [Fact]
        public void VisibleIndicesSkipHiddenColumnsAndCellsStayUnderTheirHeaders()
        {
            using (var host = new ListViewForm().Fill(1).Show())
            {
                var listView = host.ListView;
                listView.Columns.Add(new BetterListViewColumnHeader("Third") { Width = 50 });
                listView.Items[0].SubItems.Add(new BetterListViewSubItem("third 0"));
                // Pump lets the list lay out again after the hide, before the next reorder and the
                // bounds checks.
                listView.Columns[0].Visible = false;
                ListViewForm.Pump();

                // Shown are "Value" and "Third": visible 0 after visible 1 puts "Value" last.
                listView.ReorderColumns(0, 2, BetterListViewColumnReorderOptions.VisibleIndices);
                Assert.Equal(new[] { "Name", "Third", "Value" }, Texts(listView.Columns));
                System.Func<int, Rectangle> cell = column => listView.GetSubItemBounds(listView.Items[0].SubItems[column]).BoundsCell;
                ListViewForm.Pump();
                // The hidden "Name" column takes no width, so its cell is 0 wide.
                Assert.Equal(0, cell(0).Width);
                Assert.Equal(HeaderBounds(listView, 2).Left, cell(2).Left);

                // Shown again, the column takes its cells back.
                listView.Columns[0].Visible = true;
                ListViewForm.Pump();
                // Each cell's left edge is compared with the left edge of its own header, for all
                // three columns in their new order.
                Assert.Equal(new[] { 0, 1, 2 }.Select(c => HeaderBounds(listView, c).Left), new[] { 0, 1, 2 }.Select(c => cell(c).Left));
            }
        }

        [Fact]
        public void AutoResizeWaitsForEndUpdateAndTakesTheLargerMeasure()
        {
            using (var host = new ListViewForm().Fill(2).Show())
            {
                var listView = host.ListView;
                // The long header text makes a header fit wider than a content fit for this
                // column.
                listView.Columns[1].Text = "A header much wider than its cells";

                listView.AutoResizeColumn(1, BetterListViewColumnHeaderAutoResizeStyle.ColumnContent);
                int content = listView.Columns[1].Width;
                // The third argument adds padding, so subtracting 10 gives the bare header-fit
                // width.
                listView.AutoResizeColumn(1, BetterListViewColumnHeaderAutoResizeStyle.HeaderSize, 10);
                int header = listView.Columns[1].Width - 10;
                Assert.True(header > content, header + " > " + content);

                // Both flags: the larger; inside BeginUpdate the resize waits for EndUpdate.
                listView.BeginUpdate();
                listView.AutoResizeColumns(BetterListViewColumnHeaderAutoResizeStyle.HeaderSize | BetterListViewColumnHeaderAutoResizeStyle.ColumnContent);
                // Inside BeginUpdate the width is unchanged and still includes the earlier padding
                // of 10.
                Assert.Equal(header + 10, listView.Columns[1].Width);
                listView.EndUpdate();
                // At EndUpdate the pending resize runs: the larger of the header and content
                // measures, with no padding, which here is the header width.
                Assert.Equal(header, listView.Columns[1].Width);

                // Negative padding is rejected with an ArgumentException or a type derived from
                // it.
                Assert.ThrowsAny<System.ArgumentException>(() => listView.AutoResizeColumn(1, BetterListViewColumnHeaderAutoResizeStyle.HeaderSize, -1));

                // A double-click on the border fits the column to its header and cells.
                listView.Columns[1].Width = 300;
                Rectangle value = HeaderBounds(listView, 1);
                var border = new Point(value.Right - 1, value.Top + value.Height / 2);
                // The presses and releases follow the order the control sees in a real
                // double-click: down, up, down, double-click, up.
                Mouse(listView, "OnMouseDown", border);
                Mouse(listView, "OnMouseUp", border);
                Mouse(listView, "OnMouseDown", border);
                Mouse(listView, "OnDoubleClick", border);
                Mouse(listView, "OnMouseUp", border);
                // The double-click on the border shrinks the 300-pixel column back to the larger
                // of its two measures, the header width.
                Assert.Equal(header, listView.Columns[1].Width);
            }
        }

        // Press at one point, move in steps to another and release, with the left button held.
        private static void Drag(TestListView listView, Point from, Point to)
        {
            Mouse(listView, "OnMouseDown", from);
            // The four intermediate moves use integer division. For example, going from x = 100 to
            // x = 130 gives 107, 115, 122 and 130, so the list sees a gradual drag instead of a
            // jump.
            for (int step = 1; step <= 4; step++)
                Mouse(listView, "OnMouseMove", new Point(from.X + (to.X - from.X) * step / 4, from.Y + (to.Y - from.Y) * step / 4));
            Mouse(listView, "OnMouseUp", to);
            // Pump lets the list process any layout or repaint work the drag queued.
            ListViewForm.Pump();
        }

        private static void Mouse(Control control, string handler, Point point)
        {
            // The protected handler is looked up by name and by parameter type. OnDoubleClick
            // takes plain EventArgs, and the MouseEventArgs passed in is accepted because it
            // derives from EventArgs. Every call reports the left button, one click and no wheel
            // delta.
            control.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { handler == "OnDoubleClick" ? typeof(System.EventArgs) : typeof(MouseEventArgs) }, null)
                .Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0) });
        }
    }

    // A custom editor that records the placement it is sized for and may refuse to end the edit.
    internal sealed class RecordingEditor : TextBox, IBetterListViewEmbeddedControlExtended
    {
        /// <summary>
        /// The accessors do nothing, so this editor never asks the list to accept or cancel by
        /// itself; edits end only through the list.
        /// </summary>
        public event System.EventHandler RequestAccept { add { } remove { } }
        public event System.EventHandler RequestCancel { add { } remove { } }

        /// <summary>
        /// Set only by SetSize, so it holds the placement from the most recent sizing.
        /// </summary>
        public BetterListViewEmbeddedControlPlacement Placement { get; private set; }
        /// <summary>
        /// Defaults to true, so the editor ends normally unless a test turns this off.
        /// </summary>
        public bool AllowEnd { get; set; } = true;
        /// <summary>
        /// The list reads the current text through this property as the label to report and store.
        /// </summary>
        public string LabelText => Text;

        /// <summary>
        /// Fills the editor with the label it starts from, which is how a label changed in
        /// BeforeLabelEdit shows up in the editor.
        /// </summary>
        public void GetData(BetterListViewSubItem subItem, string label) => Text = label;
        /// <summary>
        /// Writes the accepted label back into the sub-item.
        /// </summary>
        public void SetData(BetterListViewSubItem subItem, string label) => subItem.Text = label;
        /// <summary>
        /// Returning false keeps the edit open against presses elsewhere. EndEdit still closes it,
        /// as the focus test shows.
        /// </summary>
        public bool RequestEndEdit() => AllowEnd;

        public void SetSize(BetterListViewSubItem subItem, BetterListViewEmbeddedControlPlacement placement)
        {
            Placement = placement;
            // Only the width follows the placement; the position is left to the list.
            Width = placement.Bounds.Width;
        }
    }
}
