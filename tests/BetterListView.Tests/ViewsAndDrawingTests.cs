/*
 * Checks that a BetterListView lays out, measures and paints correctly in each view and under
 * custom drawing and formatting. Each test shows a ListViewForm host, sets properties, and calls
 * ListViewForm.Pump after each change before reading bounds or taking a snapshot. It then compares
 * the bounds reported by GetItemBounds, GetGroupBounds or GetColumnHeaderBounds with pixel colours
 * in the Snapshot bitmap. MakeImages supplies solid-colour images so painted images can be found
 * by colour, CountColor is the shared pixel check, and Mouse feeds simulated input through the
 * control's protected handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ComponentOwl.BetterListView;
using Xunit;

namespace BetterListView.Tests
{
    /// <summary>Jobs 3 (other views) and 18 (custom drawing and formatting).</summary>
    public class ViewsAndDrawingTests
    {
        /// <summary>
        /// Builds an ImageList holding one size×size bitmap filled with a single colour, stored at
        /// 32-bit depth, so index 0 is the only valid ImageIndex and every painted pixel of the
        /// image has that colour.
        /// </summary>
        private static ImageList MakeImages(int size, Color color)
        {
            var images = new ImageList { ImageSize = new Size(size, size), ColorDepth = ColorDepth.Depth32Bit };
            var bitmap = new Bitmap(size, size);
            using (Graphics graphics = Graphics.FromImage(bitmap))
                graphics.Clear(color);
            images.Images.Add(bitmap);
            return images;
        }

        /// <summary>
        /// Counts pixels in the area whose R, G and B each differ from the colour by at most the
        /// tolerance; alpha is ignored. For example, tolerance 60 against Blue (0,0,255) accepts
        /// (40,30,200), because 40, 30 and 55 are all within 60.
        /// </summary>
        private static int CountColor(Bitmap bitmap, Rectangle area, Color color, int tolerance = 0)
        {
            int count = 0;
            // The area is clipped to the bitmap so GetPixel never reads outside it; an area wholly
            // off the bitmap becomes empty and yields 0. Only the local copy of the Rectangle
            // struct changes, not the caller's.
            area.Intersect(new Rectangle(Point.Empty, bitmap.Size));
            for (int x = area.Left; x < area.Right; x++)
                for (int y = area.Top; y < area.Bottom; y++)
                {
                    Color pixel = bitmap.GetPixel(x, y);
                    if (Math.Abs(pixel.R - color.R) <= tolerance && Math.Abs(pixel.G - color.G) <= tolerance && Math.Abs(pixel.B - color.B) <= tolerance)
                        count++;
                }
            return count;
        }

        /// <summary>
        /// Switches through six views in turn. Each switch must raise ViewChanged as "old&gt;new",
        /// give every item non-empty outer bounds that overlap no other item's, and paint the
        /// item's image where its image bounds lie.
        /// </summary>
        [Fact]
        public void EveryViewLaysOutAndPaintsTheItems()
        {
            using (var host = new ListViewForm().Fill(3))
            {
                var listView = host.ListView;
                // The image list and indexes are set before Show, so the first layout already
                // includes the images.
                listView.ImageList = MakeImages(16, Color.Red);
                foreach (BetterListViewItem item in listView.Items)
                    item.ImageIndex = 0;
                var changes = new List<string>();
                // Handlers are attached before Show, so the final count of six allows no extra
                // ViewChanged from showing the form or from any switch.
                listView.ViewChanged += (sender, e) => changes.Add(e.ViewOld + ">" + e.ViewNew);
                host.Show();

                foreach (BetterListViewView view in new[] { BetterListViewView.List, BetterListViewView.SmallIcon, BetterListViewView.LargeIcon, BetterListViewView.Tile, BetterListViewView.Thumbnails, BetterListViewView.Details })
                {
                    BetterListViewView old = listView.View;
                    listView.View = view;
                    ListViewForm.Pump();
                    // Only the newest log entry is checked, so each switch must have appended its
                    // own event by the time Pump returns.
                    Assert.Equal(old + ">" + view, changes[changes.Count - 1]);

                    using (Bitmap bitmap = listView.Snapshot())
                    {
                        var placed = new List<Rectangle>();
                        foreach (BetterListViewItem item in listView.Items)
                        {
                            BetterListViewItemBounds bounds = listView.GetItemBounds(item);
                            Assert.False(bounds.BoundsOuter.IsEmpty, view + " " + item.Text);
                            // Each item is checked against the items placed before it in this
                            // view, so every pair is compared once.
                            foreach (Rectangle other in placed)
                                Assert.False(other.IntersectsWith(bounds.BoundsOuter), view + ": " + other + " and " + bounds.BoundsOuter);
                            placed.Add(bounds.BoundsOuter);

                            // The item's image is painted where the layout put it.
                            Rectangle image = bounds.SubItemBounds[0].BoundsImage;
                            // More than half the image area must be red. For a 16×16 image that is
                            // more than 128 of 256 pixels, allowing for edges blended by scaling
                            // or borders.
                            Assert.True(CountColor(bitmap, image, Color.Red) > image.Width * image.Height / 2, view + " image of " + item.Text);
                        }
                    }
                }

                Assert.Equal(6, changes.Count);
            }
        }
        /// <summary>
        /// Tile view starts with a 216×48 TileSize, and a tile's outer bounds equal it exactly.
        /// After a 200×150 bitmap is given to item 1 and the size is raised to 300×70, both tiles
        /// keep that size. The image bounds must fit inside the tile, so an image taller than 70
        /// pixels is scaled down rather than growing the tile.
        /// </summary>
        [Fact]
        public void TilesTakeTheTileSize()
        {
            using (var host = new ListViewForm().Fill(3).Show())
            {
                var listView = host.ListView;
                listView.View = BetterListViewView.Tile;
                ListViewForm.Pump();
                Assert.Equal(new Size(216, 48), listView.TileSize);
                Assert.Equal(listView.TileSize, listView.GetItemBounds(listView.Items[0]).BoundsOuter.Size);

                // A large image is scaled into the tile.
                listView.Items[1].Image = new Bitmap(200, 150);
                listView.TileSize = new Size(300, 70);
                ListViewForm.Pump();
                Rectangle first = listView.GetItemBounds(listView.Items[0]).BoundsOuter;
                BetterListViewItemBounds second = listView.GetItemBounds(listView.Items[1]);
                Assert.Equal(new Size(300, 70), first.Size);
                Assert.Equal(new Size(300, 70), second.BoundsOuter.Size);
                Assert.True(second.BoundsOuter.Contains(second.SubItemBounds[0].BoundsImage), second.SubItemBounds[0].BoundsImage + " in " + second.BoundsOuter);
            }
        }

        /// <summary>
        /// SetImageListItems gives one view its own image list, which overrides the main ImageList
        /// for that view only; passing null returns the view to the main list. Only item 0 has an
        /// ImageIndex, so only its image bounds are checked.
        /// </summary>
        [Fact]
        public void AnImageListSetForOneViewServesOnlyThatView()
        {
            using (var host = new ListViewForm().Fill(2))
            {
                var listView = host.ListView;
                listView.ImageList = MakeImages(16, Color.Red);
                listView.Items[0].ImageIndex = 0;
                host.Show();
                listView.View = BetterListViewView.LargeIcon;
                ListViewForm.Pump();
                Assert.Equal(new Size(16, 16), listView.GetItemBounds(listView.Items[0]).SubItemBounds[0].BoundsImage.Size);

                // Set for the view on screen: the items are measured again at once.
                listView.SetImageListItems(BetterListViewView.LargeIcon, MakeImages(32, Color.Blue));
                ListViewForm.Pump();
                Rectangle image = listView.GetItemBounds(listView.Items[0]).SubItemBounds[0].BoundsImage;
                Assert.Equal(new Size(32, 32), image.Size);
                using (Bitmap bitmap = listView.Snapshot())
                    Assert.True(CountColor(bitmap, image, Color.Blue) > 500);

                // Reset: the view uses the main image list again.
                listView.SetImageListItems(BetterListViewView.LargeIcon, null);
                ListViewForm.Pump();
                Assert.Equal(new Size(16, 16), listView.GetItemBounds(listView.Items[0]).SubItemBounds[0].BoundsImage.Size);

                // Details never had a list of its own, so it shows the 16-pixel main images.
                listView.View = BetterListViewView.Details;
                ListViewForm.Pump();
                Assert.Equal(new Size(16, 16), listView.GetItemBounds(listView.Items[0]).SubItemBounds[0].BoundsImage.Size);
            }
        }

        /// <summary>
        /// Registers a handler on every drawing event and records which ones fire. DrawItem paints
        /// lime over item 1's second sub-item text, and FormatItem turns every item's first
        /// sub-item text blue; the snapshot must show both. A red insertion mark after item 0 is
        /// expected along that item's lower edge.
        /// </summary>
        [Fact]
        public void DrawingEventsAreRaisedAndWhatTheyDrawIsShown()
        {
            using (var host = new ListViewForm().Fill(3))
            {
                var listView = host.ListView;
                var raised = new HashSet<string>();
                listView.DrawBackground += (s, e) => raised.Add("Background");
                listView.DrawItemBackground += (s, e) => raised.Add("ItemBackground");
                listView.DrawItem += (s, e) =>
                {
                    raised.Add("Item");
                    if (e.Item.Index == 1)
                        e.Graphics.FillRectangle(Brushes.Lime, e.ItemBounds.SubItemBounds[1].BoundsText);
                };
                listView.DrawGroup += (s, e) => raised.Add("Group");
                listView.DrawGroupBackground += (s, e) => raised.Add("GroupBackground");
                listView.DrawColumnHeader += (s, e) => raised.Add("ColumnHeader");
                listView.DrawColumnHeaderBackground += (s, e) => raised.Add("ColumnHeaderBackground");
                listView.DrawInsertionMark += (s, e) => raised.Add("InsertionMark");
                listView.DrawDragSelection += (s, e) => raised.Add("DragSelection");
                listView.FormatItem += (s, e) =>
                {
                    raised.Add("FormatItem");
                    e.Item.SubItems[0].ForeColor = Color.Blue;
                };
                listView.ShowGroups = true;
                host.Show();
                // InsertionMark is set after Show, and the Pump that follows lets it be painted
                // before the snapshot.
                listView.InsertionMark = new BetterListViewInsertionMark(new BetterListViewInsertionLocation(listView.Items[0].Address, BetterListViewDropPart.After), Color.Red, true);
                ListViewForm.Pump();

                using (Bitmap bitmap = listView.Snapshot())
                {
                    Assert.True(CountColor(bitmap, listView.GetItemBounds(listView.Items[1]).SubItemBounds[1].BoundsText, Color.Lime) > 20);
                    // Text pixels are anti-aliased into the background, hence tolerance 60 and a
                    // low count of 5.
                    Assert.True(CountColor(bitmap, listView.GetItemBounds(listView.Items[0]).SubItemBounds[0].BoundsText, Color.Blue, 60) > 5);
                    Rectangle first = listView.GetItemBounds(listView.Items[0]).BoundsOuterExtended;
                    // The 6-pixel strip straddles item 0's bottom edge (Bottom-3 to Bottom+3), so
                    // the mark is found whether it is drawn just above or just below the boundary.
                    // More than half the row width must be red.
                    Assert.True(CountColor(bitmap, new Rectangle(first.Left, first.Bottom - 3, first.Width, 6), Color.Red, 40) > first.Width / 2);
                }

                // A mouse drag from the empty area selects the rows it covers and draws the rectangle.
                Rectangle row = listView.GetItemBounds(listView.Items[1]).BoundsOuterExtended;
                // The drag starts at (300,300), moves through (250,250), and ends 2 pixels below
                // the top of item 1. The rectangle therefore covers item 1 and what lies between
                // it and the start point.
                Mouse(listView, "OnMouseDown", new Point(300, 300), MouseButtons.Left);
                Mouse(listView, "OnMouseMove", new Point(250, 250), MouseButtons.Left);
                Mouse(listView, "OnMouseMove", new Point(10, row.Top + 2), MouseButtons.Left);
                // A snapshot taken while the drag is in progress makes the control paint the
                // selection rectangle, which is when DrawDragSelection is raised.
                listView.Snapshot().Dispose();
                Mouse(listView, "OnMouseUp", new Point(10, row.Top + 2), MouseButtons.Left);
                Assert.Equal(2, listView.SelectedItems.Count);

                // The set keeps each name once, so this checks that every event fired at least
                // once, not how often. Ordinal sorting gives a fixed order whatever order the
                // handlers fired in.
                Assert.Equal("Background ColumnHeader ColumnHeaderBackground DragSelection FormatItem Group GroupBackground InsertionMark Item ItemBackground",
                    string.Join(" ", new SortedSet<string>(raised, StringComparer.Ordinal)));
            }
        }

        /// <summary>
        /// FormatItem gives item 0 a 20-point font. The bounds read after Show must already reflect
        /// it: item 0 must be at least as tall as the font and taller than item 1, which is
        /// unformatted.
        /// </summary>
        [Fact]
        public void ItemsAreMeasuredAfterFormatItemChangedThem()
        {
            using (var host = new ListViewForm().Fill(2))
            {
                var listView = host.ListView;
                var big = new Font(FontFamily.GenericSansSerif, 20f);
                listView.FormatItem += (s, e) =>
                {
                    if (e.Item.Index == 0)
                        e.Item.SubItems[0].Font = big;
                };
                host.Show();
                int formatted = listView.GetItemBounds(listView.Items[0]).BoundsOuter.Height;
                int plain = listView.GetItemBounds(listView.Items[1]).BoundsOuter.Height;
                Assert.True(formatted >= big.Height && formatted > plain, formatted + " vs " + plain);
            }
        }

        /// <summary>
        /// x is the last pixel column of the first column header, where its vertical grid line
        /// falls. With tolerance 0 the group header strip must contain no red at all, while every
        /// pixel of that column in item 1's row must be red, so the count equals the row height.
        /// </summary>
        [Fact]
        public void VerticalGridLinesStopAtGroupHeaders()
        {
            using (var host = new ListViewForm().Fill(2))
            {
                var listView = host.ListView;
                listView.ShowGroups = true;
                listView.GridLines = BetterListViewGridLines.Vertical;
                listView.ColorGridLines = Color.Red;
                host.Show();
                int x = listView.GetColumnHeaderBounds(listView.Columns[0]).BoundsOuter.Right - 1;
                Rectangle header = listView.GetGroupBounds(listView.Groups[0]).BoundsSelection;
                Rectangle row = listView.GetItemBounds(listView.Items[1]).BoundsOuterExtended;
                using (Bitmap bitmap = listView.Snapshot())
                {
                    Assert.Equal(0, CountColor(bitmap, new Rectangle(x, header.Top, 1, header.Height), Color.Red));
                    Assert.Equal(row.Height, CountColor(bitmap, new Rectangle(x, row.Top, 1, row.Height), Color.Red));
                }
            }
        }

        /// <summary>
        /// A larger group font must widen the header text bounds and heighten the selection bounds
        /// once the change has been pumped, which shows the header was measured again.
        /// </summary>
        [Fact]
        public void GroupHeadersAreMeasuredAgainWhenTheGroupFontChanges()
        {
            using (var host = new ListViewForm().Fill(1))
            {
                var listView = host.ListView;
                listView.ShowGroups = true;
                host.Show();
                BetterListViewGroupBounds before = listView.GetGroupBounds(listView.Groups[0]);

                listView.FontGroups = new Font(FontFamily.GenericSansSerif, 20f);
                ListViewForm.Pump();
                BetterListViewGroupBounds after = listView.GetGroupBounds(listView.Groups[0]);
                Assert.True(after.BoundsText.Width > before.BoundsText.Width, after.BoundsText + " vs " + before.BoundsText);
                Assert.True(after.BoundsSelection.Height > before.BoundsSelection.Height);
            }
        }

        /// <summary>
        /// While an item exists, no pixel anywhere may be near red (tolerance 80), so the red empty
        /// text is not drawn. After Items.Clear, more than 50 red pixels must appear.
        /// </summary>
        [Fact]
        public void EmptyTextIsShownOnlyWithoutItems()
        {
            using (var host = new ListViewForm().Fill(1).Show())
            {
                var listView = host.ListView;
                listView.EmptyText = new BetterListViewEmptyText("Nothing here", null, Color.Red);
                ListViewForm.Pump();
                using (Bitmap bitmap = listView.Snapshot())
                    Assert.Equal(0, CountColor(bitmap, new Rectangle(Point.Empty, bitmap.Size), Color.Red, 80));

                listView.Items.Clear();
                ListViewForm.Pump();
                using (Bitmap bitmap = listView.Snapshot())
                    Assert.True(CountColor(bitmap, new Rectangle(Point.Empty, bitmap.Size), Color.Red, 80) > 50);
            }
        }

        /// <summary>
        /// A 40×30 black image at opacity 128 is placed unscaled in the bottom-right corner. The
        /// pixel 10 in from that corner falls inside the image, and blending over white gives 255 −
        /// 255·128/255 ≈ 127, so 125–129 allows for rounding. The top-left pixel lies outside the
        /// image and must stay pure white.
        /// </summary>
        [Fact]
        public void BackgroundImageIsAlignedAndFaded()
        {
            using (var host = new ListViewForm().Show())
            {
                var listView = host.ListView;
                var image = new Bitmap(40, 30);
                using (Graphics graphics = Graphics.FromImage(image))
                    graphics.Clear(Color.Black);
                listView.BackgroundImage = image;
                listView.BackgroundImageLayout = ImageLayout.None;
                listView.BackgroundImageAlignment = ContentAlignment.BottomRight;
                listView.BackgroundImageOpacity = 128;
                ListViewForm.Pump();
                using (Bitmap bitmap = listView.Snapshot())
                {
                    Assert.InRange(bitmap.GetPixel(bitmap.Width - 10, bitmap.Height - 10).G, 125, 129);
                    Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(10, 10).ToArgb());
                }

                // Tiled, the image is faded too.
                listView.BackgroundImageLayout = ImageLayout.Tile;
                ListViewForm.Pump();
                using (Bitmap bitmap = listView.Snapshot())
                    Assert.InRange(bitmap.GetPixel(10, 10).G, 125, 129);
            }
        }

        /// <summary>
        /// With ColumnHeaderHot, hovering a row must leave its pixel unchanged while hovering the
        /// header must change the header pixel. With ItemHot the reverse holds. Moving from the
        /// header to the row ends the header's hot state, so the header pixel matches its plain
        /// colour again.
        /// </summary>
        [Fact]
        public void HotTrackingHighlightsOnlyTheElementsItNames()
        {
            using (var host = new ListViewForm().Fill(2).Show())
            {
                var listView = host.ListView;
                listView.HotTracking = BetterListViewHotTracking.ColumnHeaderHot;
                Rectangle row = listView.GetItemBounds(listView.Items[1]).BoundsOuterExtended;
                Rectangle header = listView.GetColumnHeaderBounds(listView.Columns[0]).BoundsOuter;
                // The sample points sit inside the row, 30 pixels from its right edge, and inside
                // the header, 3 pixels above its bottom.
                Point inRow = new Point(row.Right - 30, row.Top + 3);
                Point inHeader = new Point(header.Left + 60, header.Bottom - 3);
                Color rowPlain, headerPlain;
                using (Bitmap bitmap = listView.Snapshot())
                {
                    rowPlain = bitmap.GetPixel(inRow.X, inRow.Y);
                    headerPlain = bitmap.GetPixel(inHeader.X, inHeader.Y);
                }

                Mouse(listView, "OnMouseMove", inRow, MouseButtons.None);
                using (Bitmap bitmap = listView.Snapshot())
                    Assert.Equal(rowPlain, bitmap.GetPixel(inRow.X, inRow.Y));

                Mouse(listView, "OnMouseMove", inHeader, MouseButtons.None);
                using (Bitmap bitmap = listView.Snapshot())
                    Assert.NotEqual(headerPlain, bitmap.GetPixel(inHeader.X, inHeader.Y));

                listView.HotTracking = BetterListViewHotTracking.ItemHot;
                Mouse(listView, "OnMouseMove", inRow, MouseButtons.None);
                using (Bitmap bitmap = listView.Snapshot())
                {
                    Assert.NotEqual(rowPlain, bitmap.GetPixel(inRow.X, inRow.Y));
                    Assert.Equal(headerPlain, bitmap.GetPixel(inHeader.X, inHeader.Y));
                }
            }
        }

        /// <summary>
        /// Per-element colours take precedence over control-wide ones: column 1's own red beats
        /// ForeColorColumns blue, which still applies to column 0. ForeColorGroups colours the
        /// group text, and a sub-item's BackColor must fill more than half its cell.
        /// </summary>
        [Fact]
        public void ElementColoursOverrideTheControlColours()
        {
            using (var host = new ListViewForm().Fill(2))
            {
                var listView = host.ListView;
                listView.ShowGroups = true;
                listView.ForeColorColumns = Color.Blue;
                listView.Columns[1].ForeColor = Color.Red;
                listView.ForeColorGroups = Color.Red;
                listView.Items[1].SubItems[1].BackColor = Color.Lime;
                host.Show();
                using (Bitmap bitmap = listView.Snapshot())
                {
                    // Tolerance 90 and a count above 10 allow for anti-aliased header and group
                    // text.
                    Assert.True(CountColor(bitmap, listView.GetColumnHeaderBounds(listView.Columns[0]).BoundsOuter, Color.Blue, 90) > 10);
                    Assert.True(CountColor(bitmap, listView.GetColumnHeaderBounds(listView.Columns[1]).BoundsOuter, Color.Red, 90) > 10);
                    Assert.True(CountColor(bitmap, listView.GetGroupBounds(listView.Groups[0]).BoundsText, Color.Red, 90) > 10);
                    Rectangle cell = listView.GetItemBounds(listView.Items[1]).SubItemBounds[1].BoundsCell;
                    Assert.True(CountColor(bitmap, cell, Color.Lime) > cell.Width * cell.Height / 2);
                }
            }
        }

        // Pending window events (a real mouse leave) are handled first, so they cannot undo the simulated one.
        private static void Mouse(Control control, string handler, Point point, MouseButtons button)
        {
            ListViewForm.Pump();
            // GetMethod finds Control's non-public instance method of that name, and because the
            // method is virtual Invoke runs the list view's override. Clicks is 0 for moves and 1
            // for down or up, and the wheel delta is 0.
            typeof(Control).GetMethod(handler, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(control, new object[] { new MouseEventArgs(button, handler == "OnMouseMove" ? 0 : 1, point.X, point.Y, 0) });
        }
    }
}
