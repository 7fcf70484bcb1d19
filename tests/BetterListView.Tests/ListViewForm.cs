/*
 * Builds a shown 500 by 400 form at the screen origin whose only child is a list view subclass
 * filling it, so tests drive the control as a user would. Fill adds two columns, one group and the
 * rows inside one BeginUpdate/EndUpdate pair, and Show displays the form and pumps messages. Click
 * and Press call the protected mouse and key handlers in the order real input reaches them. They
 * then pump so that follow-up work is done before a test asserts. Snapshot renders the control
 * into a bitmap for pixel checks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ComponentOwl.BetterListView;

namespace BetterListView.Tests
{
    /// <summary>
    /// A shown form that holds the control, as a program holds it, with the control's protected
    /// input handlers reachable so that a test can click and type as a user does.
    /// </summary>
    internal sealed class ListViewForm : IDisposable
    {
        public ListViewForm()
        {
            Form = new Form { ClientSize = new Size(500, 400), StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) };
            ListView = new TestListView { Dock = DockStyle.Fill };
            Form.Controls.Add(ListView);
        }

        public Form Form { get; }
        public TestListView ListView { get; }

        /// <summary>Adds columns, one group and items with sub-items ("item N", "sub N").</summary>
        public ListViewForm Fill(int itemCount)
        {
            ListView.BeginUpdate();
            ListView.Columns.Add(new BetterListViewColumnHeader("Name") { Width = 120 });
            ListView.Columns.Add(new BetterListViewColumnHeader("Value") { Width = 80 });
            var group = new BetterListViewGroup("Group");
            ListView.Groups.Add(group);
            // With itemCount 0 the loop adds no item, but the two columns and the empty group are
            // still added.
            for (int index = 0; index < itemCount; index++)
                ListView.Items.Add(new BetterListViewItem(new[] { "item " + index, "sub " + index }) { Group = group });
            ListView.EndUpdate();
            return this;
        }

        public ListViewForm Show()
        {
            Form.Show();
            Pump();
            return this;
        }

        public static void Pump()
        {
            // One DoEvents pass can leave messages that its own handling posted, such as repaints
            // and focus changes, so several passes are run to drain them.
            for (int index = 0; index < 5; index++)
                Application.DoEvents();
        }

        public void Dispose()
        {
            Form.Dispose();
        }
    }

    internal sealed class TestListView : ComponentOwl.BetterListView.BetterListView
    {
        public void Click(Point point, MouseButtons button = MouseButtons.Left)
        {
            // One click and zero wheel delta; the same args object goes to the down, up and click
            // handlers, so all three see the same point and button.
            var args = new MouseEventArgs(button, 1, point.X, point.Y, 0);
            OnMouseDown(args);
            OnMouseUp(args);
            OnMouseClick(args);
            ListViewForm.Pump();
        }

        public void Press(Keys key)
        {
            OnKeyDown(new KeyEventArgs(key));
            OnKeyUp(new KeyEventArgs(key));
            ListViewForm.Pump();
        }

        public Bitmap Snapshot()
        {
            var bitmap = new Bitmap(Width, Height);
            // The whole control size is drawn into a bitmap of the same size, so client
            // coordinates from the bounds methods index its pixels directly.
            DrawToBitmap(bitmap, new Rectangle(Point.Empty, Size));
            return bitmap;
        }
    }
}
