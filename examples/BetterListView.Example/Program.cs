/*
 * Builds a demo window and runs it on the UI thread. A list control docked to fill the form gets
 * three columns, two groups and five checkable items, whose icons come from an image list of two
 * drawn squares. A property grid docked on the right has that same list as its selected object, so
 * values edited in the grid act on the live control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ComponentOwl.BetterListView;

namespace BetterListViewExample
{
    /// <summary>
    /// A form with a BetterListView beside a PropertyGrid that edits it: columns, two groups, items
    /// with sub-items, images from an ImageList and check boxes.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for clipboard, drag and
        /// drop and common dialogs.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Called before CreateForm makes any control, so the controls are drawn with visual
            // styles.
            Application.EnableVisualStyles();
            Application.Run(CreateForm());
        }

        internal static Form CreateForm()
        {
            var form = new Form { Text = "BetterListView example", ClientSize = new Size(900, 480) };

            var images = new ImageList { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth32Bit };
            // The keys given here are the ImageKey values that AddItem puts on each item.
            images.Images.Add("document", MakeImage(Color.SteelBlue));
            images.Images.Add("picture", MakeImage(Color.SeaGreen));

            var listView = new ComponentOwl.BetterListView.BetterListView
            {
                Dock = DockStyle.Fill,
                CheckBoxes = BetterListViewCheckBoxes.TwoState,
                ImageList = images,
                ShowGroups = true,
                GridLines = BetterListViewGridLines.Vertical
            };

            listView.BeginUpdate();
            listView.Columns.Add(new BetterListViewColumnHeader("Name") { Width = 160 });
            listView.Columns.Add(new BetterListViewColumnHeader("Size") { Width = 80 });
            listView.Columns.Add(new BetterListViewColumnHeader("Kind") { Width = 120 });

            var documents = new BetterListViewGroup("Documents");
            var pictures = new BetterListViewGroup("Pictures");
            listView.Groups.Add(documents);
            listView.Groups.Add(pictures);

            // The three strings fill the Name, Size and Kind columns in order.
            AddItem(listView, documents, "document", "Report.txt", "12 KB", "Text document");
            AddItem(listView, documents, "document", "Budget.csv", "4 KB", "Spreadsheet");
            AddItem(listView, documents, "document", "Notes.md", "1 KB", "Markdown");
            AddItem(listView, pictures, "picture", "Beach.png", "2 MB", "PNG image");
            AddItem(listView, pictures, "picture", "Mountains.jpg", "3 MB", "JPEG image");
            listView.EndUpdate();

            var grid = new PropertyGrid { Dock = DockStyle.Right, Width = 320, SelectedObject = listView };

            // The grid is added after the list, so docking places it on the right first and the
            // list fills what is left.
            form.Controls.Add(listView);
            form.Controls.Add(grid);
            return form;
        }

        private static void AddItem(ComponentOwl.BetterListView.BetterListView listView, BetterListViewGroup group, string imageKey, params string[] values)
        {
            var item = new BetterListViewItem(values) { Group = group, ImageKey = imageKey };
            listView.Items.Add(item);
        }

        private static Image MakeImage(Color color)
        {
            var bitmap = new Bitmap(16, 16);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (var brush = new SolidBrush(color))
            {
                graphics.Clear(Color.Transparent);
                // DrawRectangle draws one pixel wider and taller than its size, so 11 by 13 frames
                // exactly the 12 by 14 fill at (2, 1).
                graphics.FillRectangle(brush, 2, 1, 12, 14);
                graphics.DrawRectangle(Pens.Black, 2, 1, 11, 13);
            }
            return bitmap;
        }
    }
}
