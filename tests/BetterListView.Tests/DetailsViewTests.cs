/*
 * Checks the details layout of a shown list with three items: each item's outer bounds are
 * non-empty and each row starts at or below the previous row's bottom. The first two column
 * headers are 120 and 80 pixels wide and touch edge to edge. A snapshot of the control shows
 * pixels drawn inside the first item's text bounds.
 */
using System.Drawing;
using ComponentOwl.BetterListView;
using Xunit;

namespace BetterListView.Tests
{
    public class DetailsViewTests
    {
        [Fact]
        public void ItemsStandInRowsUnderColumnsAndArePainted()
        {
            using (var host = new ListViewForm().Fill(3).Show())
            {
                var listView = host.ListView;

                // Rows one under another, in the items' order.
                Rectangle previous = Rectangle.Empty;
                foreach (BetterListViewItem item in listView.Items)
                {
                    Rectangle bounds = listView.GetItemBounds(item).BoundsOuter;
                    Assert.False(bounds.IsEmpty);
                    if (!previous.IsEmpty)
                        Assert.True(bounds.Top >= previous.Bottom, bounds + " under " + previous);
                    previous = bounds;
                }

                // Column headers from left to right, as wide as their columns.
                Rectangle first = listView.GetColumnHeaderBounds(listView.Columns[0]).BoundsOuter;
                Rectangle second = listView.GetColumnHeaderBounds(listView.Columns[1]).BoundsOuter;
                Assert.Equal(120, first.Width);
                Assert.Equal(80, second.Width);
                // The second header starts exactly where the first ends, so there is neither a gap
                // nor an overlap between headers.
                Assert.Equal(first.Right, second.Left);

                // The first item's text is painted inside its text bounds.
                Rectangle text = listView.GetItemBounds(listView.Items[0]).SubItemBounds[0].BoundsText;
                using (Bitmap bitmap = listView.Snapshot())
                {
                    // The reference colour comes from 2 pixels right of the text bounds at their
                    // vertical middle, outside the text. Comparing by ToArgb counts pixels whose
                    // colour differs from it.
                    Color back = bitmap.GetPixel(text.Right + 2, text.Top + text.Height / 2);
                    int differing = 0;
                    for (int x = text.Left; x < text.Right; x++)
                        for (int y = text.Top; y < text.Bottom; y++)
                            if (bitmap.GetPixel(x, y).ToArgb() != back.ToArgb())
                                differing++;
                    // More than 10 differing pixels is taken as glyphs drawn; a few stray pixels
                    // along an edge are not enough.
                    Assert.True(differing > 10, "text pixels: " + differing);
                }
            }
        }
    }
}
