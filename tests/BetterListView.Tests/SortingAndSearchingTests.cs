/*
 * Checks sorting and searching in the list view through code calls, header clicks, typed
 * characters and pixel inspection. Make builds a shown two-column control with one item per row
 * string. Order, Sorted and Highlights flatten the item order, the sort list and the search
 * highlights into short strings that each assertion compares. Header turns a column into a click
 * point, and Type feeds characters to the protected OnKeyPress by reflection. Settings and Found
 * build search settings and join the texts of matches. The typing tests depend on timing, because
 * a type-ahead search restarts only after SearchTimeoutDelay, which they wait out with
 * Thread.Sleep.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ComponentOwl.BetterListView;
using ComponentOwl.BetterListView.Collections;
using Xunit;

namespace BetterListView.Tests
{
    public class SortingAndSearchingTests
    {
        // A shown control with columns "Name" and "Value" and one item per "name|value" row, in no group.
        private static ListViewForm Make(params string[] rows)
        {
            var host = new ListViewForm();
            var listView = host.ListView;
            listView.Columns.Add(new BetterListViewColumnHeader("Name") { Width = 120 });
            listView.Columns.Add(new BetterListViewColumnHeader("Value") { Width = 80 });
            foreach (string row in rows)
                listView.Items.Add(new BetterListViewItem(row.Split('|')));
            // Show pumps messages, so layout is done before any bounds are read.
            return host.Show();
        }

        private static string Order(TestListView listView)
        {
            // For example three items give "c|1,b|1,a|2".
            return string.Join(",", listView.Items.Select(item => string.Join("|", item.SubItems.Select(subItem => subItem.Text))));
        }

        private static string Sorted(TestListView listView)
        {
            // Each sort entry becomes its column index and A or D; "1D,0A" means column 1
            // descending, then column 0 ascending; an empty list gives "".
            return string.Join(",", listView.SortList.Select(info => info.ColumnIndex + (info.OrderAscending ? "A" : "D")));
        }

        private static Point Header(TestListView listView, int column)
        {
            Rectangle bounds = listView.GetColumnHeaderBounds(listView.Columns[column]).BoundsOuter;
            // The point is 10 pixels right of the header's left edge and vertically centred.
            return new Point(bounds.Left + 10, bounds.Top + bounds.Height / 2);
        }

        // Characters typed on the keyboard, as the message loop hands them to the control.
        private static void Type(TestListView listView, string text)
        {
            // The method is found on Control and called once per character; the single pump after
            // the loop keeps the whole text within one search.
            MethodInfo onKeyPress = typeof(Control).GetMethod("OnKeyPress", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (char c in text)
                onKeyPress.Invoke(listView, new object[] { new KeyPressEventArgs(c) });
            ListViewForm.Pump();
        }

        private static string Highlights(TestListView listView)
        {
            // Each highlighted item becomes "text:column/start/length", for example "bright
            // star:0/0/3"; items without a highlight are left out.
            return string.Join(" ", listView.Items.Where(item => !item.SearchHighlight.IsEmpty)
                .Select(item => item.Text + ":" + item.SearchHighlight.ColumnIndex + "/" + item.SearchHighlight.Index + "/" + item.SearchHighlight.Length));
        }

        private static BetterListViewSearchSettings Settings(BetterListViewSearchMode mode, BetterListViewSearchOptions options, params int[] subItems)
        {
            // With no sub-item indices given the set is empty.
            return new BetterListViewSearchSettings(mode, options, new ReadOnlySet<int>(subItems));
        }

        private static string Found(BetterListViewItemCollection items)
        {
            return string.Join(",", items.Select(item => item.Text));
        }

        [Fact]
        public void ItemsAreSortedByCodeAndColumnClicksWithGlyphs()
        {
            using (var host = Make("c|1", "a|2", "b|1"))
            {
                var listView = host.ListView;
                var events = new List<string>();
                listView.BeforeItemSort += (s, e) => events.Add("before " + e.ColumnClicked);
                listView.AfterItemSort += (s, e) => events.Add("after " + e.ColumnClicked + " " + e.SortList.Count);

                // Descending by column 0 gives c, b, a; code sorting reports ColumnClicked as
                // false and a sort list of one entry.
                listView.Sort(0, false);
                Assert.Equal("c|1,b|1,a|2", Order(listView));
                Assert.Equal(BetterListViewSortOrder.Descending, listView.Columns[0].SortOrder);
                Assert.Equal(new[] { "before False", "after False 1" }, events);

                // A click sorts by the column, a second click reverses it; the glyph stands in the clicked header.
                listView.Click(Header(listView, 1));
                Assert.Equal("c|1,b|1,a|2", Order(listView));
                Assert.Equal("1A", Sorted(listView));
                listView.Click(Header(listView, 1));
                // The second click reverses to descending: a|2 first, then the tied c|1 and b|1 in
                // their previous order.
                Assert.Equal("a|2,c|1,b|1", Order(listView));
                Assert.Equal("1D", Sorted(listView));
                Rectangle glyph = listView.GetColumnHeaderBounds(listView.Columns[1]).BoundsSortGlyph;
                Assert.False(glyph.IsEmpty);
                Assert.True(listView.GetColumnHeaderBounds(listView.Columns[0]).BoundsSortGlyph.IsEmpty);
                using (Bitmap bitmap = listView.Snapshot())
                {
                    // The glyph's pixels differ from the same place in the unsorted first header.
                    int shift = listView.GetColumnHeaderBounds(listView.Columns[1]).BoundsOuter.Left;
                    int drawn = 0;
                    for (int x = glyph.Left; x < glyph.Right; x++)
                        for (int y = glyph.Top; y < glyph.Bottom; y++)
                            if (bitmap.GetPixel(x, y) != bitmap.GetPixel(x - shift, y))
                                drawn++;
                    Assert.True(drawn > 5, "glyph pixels: " + drawn);
                }
                // A sort started by a header click reports ColumnClicked as true.
                Assert.Equal("after True 1", events.Last());

                // The middle button adds a column to the sort.
                listView.Click(Header(listView, 0), MouseButtons.Middle);
                Assert.Equal("1D,0A", Sorted(listView));
                Assert.Equal("a|2,b|1,c|1", Order(listView));

                // A sort list and a comparer from code; Unsort forgets the sort but keeps the order.
                var sortList = new BetterListViewSortList();
                sortList.Add(0, false);
                listView.SortList = sortList;
                Assert.Equal("c|1,b|1,a|2", Order(listView));
                // The comparer takes over the ordering at once: by value, then by name, giving
                // b|1, c|1, a|2.
                listView.ItemComparer = new ByValueThenName();
                Assert.Equal("b|1,c|1,a|2", Order(listView));
                // Unsort empties the sort list and resets the column's SortOrder to None without
                // reordering the items.
                listView.Unsort();
                Assert.Equal("", Sorted(listView));
                Assert.Equal(BetterListViewSortOrder.None, listView.Columns[0].SortOrder);
                Assert.Equal("b|1,c|1,a|2", Order(listView));
            }
        }

        private sealed class ByValueThenName : BetterListViewItemComparer
        {
            public override int Compare(BetterListViewItem itemA, BetterListViewItem itemB)
            {
                // Ordinal order on sub-item 1 first, then on the item text to break ties; "1"
                // against "1" is equal, so "b" sorts before "c".
                int result = string.CompareOrdinal(itemA.SubItems[1].Text, itemB.SubItems[1].Text);
                return result != 0 ? result : string.CompareOrdinal(itemA.Text, itemB.Text);
            }
        }

        [Fact]
        public void ItemsAreFoundByTextAndByTyping()
        {
            using (var host = Make("Red fox|fast", "brown bear|big", "Blue whale|sea blue", "bright star|sky"))
            {
                var listView = host.ListView;
                var searches = new List<string>();
                listView.ItemSearch += (s, e) => searches.Add(e.SearchSource + " " + e.QueryString + " " + Found(e.Matches) + " " + e.SelectionChanged);

                // Default settings: first column, case-insensitive, prefix or substring; found text highlighted.
                Assert.Same(listView.Items[1], listView.FindItemWithText("b"));
                // "e" is found at 1 in "Red fox", at 7 in "brown bear" and at 3 in "Blue whale";
                // "bright star" has none, which gives the highlights below.
                Assert.Equal("Red fox,brown bear,Blue whale", Found(listView.FindItemsWithText("e")));
                Assert.Equal("Red fox:0/1/1 brown bear:0/7/1 Blue whale:0/3/1", Highlights(listView));
                // A search from code reports source User and no selection change.
                Assert.Equal("User e Red fox,brown bear,Blue whale False", searches.Last());

                // Other settings: every sub-item, words, prefix only.
                var words = Settings(BetterListViewSearchMode.Prefix, BetterListViewSearchOptions.WordSearch | BetterListViewSearchOptions.UpdateSearchHighlight);
                // "SK" matches the word start of "sky" in column 1, case-insensitively; "star" in
                // column 0 does not start with it, so the highlight is column 1, start 0, length
                // 2.
                Assert.Equal("bright star", Found(listView.FindItemsWithText("SK", words)));
                Assert.Equal("bright star:1/0/2", Highlights(listView));
                listView.RemoveSearchHighlight();
                Assert.Equal("", Highlights(listView));

                // Typing selects and focuses the first item that starts with the typed text and highlights it.
                Type(listView, "bri");
                Assert.Same(listView.Items[3], listView.FocusedItem);
                Assert.Equal(new[] { listView.Items[3] }, listView.SelectedItems.ToArray());
                Assert.Equal("bright star:0/0/3", Highlights(listView));
                // A typed search reports source Keyboard and a selection change.
                Assert.Equal("Keyboard bri bright star True", searches.Last());
                // Pixels inside the first sub-item's text bounds that exactly match
                // ColorSearchHighlight are counted; more than 10 shows the highlight was painted.
                Rectangle text = listView.GetItemBounds(listView.Items[3]).SubItemBounds[0].BoundsText;
                using (Bitmap bitmap = listView.Snapshot())
                {
                    int marked = 0;
                    for (int x = text.Left; x < text.Right; x++)
                        for (int y = text.Top; y < text.Bottom; y++)
                            if (bitmap.GetPixel(x, y).ToArgb() == listView.ColorSearchHighlight.ToArgb())
                                marked++;
                    Assert.True(marked > 10, "highlight pixels: " + marked);
                }
            }
        }

        [Fact]
        public void ColumnStyleDecidesWhatAClickDoesNotWhatCodeSorts()
        {
            using (var host = Make("b|2", "c|1", "a|3"))
            {
                var listView = host.ListView;

                // Sort(int) keeps a descending column descending.
                listView.Sort(0, false);
                listView.Sort(0);
                Assert.Equal("0D", Sorted(listView));

                // Unsortable: ascending, descending, then unsorted (the order stays).
                listView.Columns[1].Style = BetterListViewColumnHeaderStyle.Unsortable;
                listView.Click(Header(listView, 1));
                listView.Click(Header(listView, 1));
                Assert.Equal("1D", Sorted(listView));
                // The third click on an Unsortable column clears the sort and leaves the items in
                // their last order.
                listView.Click(Header(listView, 1));
                Assert.Equal("", Sorted(listView));
                Assert.Equal("a|3,b|2,c|1", Order(listView));

                // A clickable column raises the click but does not sort.
                int clicked = 0;
                // A Clickable column still raises ColumnClicked once per click, but the sort list
                // stays empty.
                listView.ColumnClicked += (s, e) => clicked++;
                listView.Columns[1].Style = BetterListViewColumnHeaderStyle.Clickable;
                listView.Click(Header(listView, 1));
                Assert.Equal(1, clicked);
                Assert.Equal("", Sorted(listView));

                // Code sorts by any column, a clickable one or one without a header band.
                listView.Sort(1, true);
                Assert.Equal("c|1,b|2,a|3", Order(listView));
                listView.HeaderStyle = BetterListViewHeaderStyle.None;
                listView.Sort(1, false);
                Assert.Equal("a|3,b|2,c|1", Order(listView));
            }
        }

        [Fact]
        public void CancelledClickOrSortChangesNothing()
        {
            using (var host = Make("b|2", "a|1"))
            {
                var listView = host.ListView;
                bool cancelClick = true;
                // The lambda reads cancelClick at each click, so clearing it later lets clicks
                // through.
                listView.ColumnClick += (s, e) => e.Cancel = cancelClick;
                listView.Click(Header(listView, 0));
                Assert.Equal("", Sorted(listView));

                cancelClick = false;
                int after = 0;
                // Cancelling BeforeItemSort stops the click sort and the code sort alike, so
                // AfterItemSort never fires and the order stays b|2, a|1.
                listView.BeforeItemSort += (s, e) => e.Cancel = true;
                listView.AfterItemSort += (s, e) => after++;
                listView.Click(Header(listView, 0));
                listView.Sort(1, true);
                Assert.Equal("", Sorted(listView));
                Assert.Equal("b|2,a|1", Order(listView));
                Assert.Equal(0, after);
            }
        }

        [Fact]
        public void ChangesAreSortedInUnlessSortingIsSuspendedOrOff()
        {
            using (var host = Make("b|2", "d|4"))
            {
                var listView = host.ListView;
                // The items are sorted by name ascending before the changes are made.
                listView.Sort(0, true);

                // The added "a|1" goes in before "b", and renaming "d" to "c" re-sorts the last
                // item, which still ends the list.
                listView.Items.Add(new BetterListViewItem(new[] { "a", "1" }));
                listView.Items[2].Text = "c";
                Assert.Equal("a|1,b|2,c|4", Order(listView));

                // Suspensions nest; only the last resume sorts, and ResumeSort(true) does not.
                listView.SuspendSort();
                listView.SuspendSort();
                listView.Items.Add(new BetterListViewItem(new[] { "0", "0" }));
                listView.ResumeSort();
                Assert.True(listView.IsSortSuspended);
                // ResumeSort(true) lifts the last suspension without sorting, so "0|0" is still
                // last.
                listView.ResumeSort(true);
                Assert.False(listView.IsSortSuspended);
                Assert.Equal("a|1,b|2,c|4,0|0", Order(listView));
                // A suspend and a plain resume with nothing pending still sorts, moving "0|0" to
                // the front.
                listView.SuspendSort();
                listView.ResumeSort();
                Assert.Equal("0|0,a|1,b|2,c|4", Order(listView));

                // Off: additions stay where they are until Sort().
                listView.SortOnCollectionChange = false;
                // With SortOnCollectionChange off, "00|0" stays at the end; Sort() re-applies the
                // current name sort and puts it after "0".
                listView.Items.Add(new BetterListViewItem(new[] { "00", "0" }));
                Assert.Equal("0|0,a|1,b|2,c|4,00|0", Order(listView));
                listView.Sort();
                Assert.Equal("0|0,00|0,a|1,b|2,c|4", Order(listView));
            }
        }

        [Fact]
        public void GlyphAppearsEvenWhenTheSortMovesNoItemAndGoesOnUnsort()
        {
            using (var host = Make("a|1", "b|2"))
            {
                var listView = host.ListView;
                // The values 1 and 2 are already ascending, so no item moves, yet the column shows
                // a glyph until Unsort.
                listView.Sort(1, true);
                ListViewForm.Pump();
                Assert.False(listView.GetColumnHeaderBounds(listView.Columns[1]).BoundsSortGlyph.IsEmpty);
                listView.Unsort();
                Assert.True(listView.GetColumnHeaderBounds(listView.Columns[1]).BoundsSortGlyph.IsEmpty);
            }
        }

        [Fact]
        public void TiesKeepTheirOrderAndMultiColumnSortIsTrimmedWhenDisallowed()
        {
            using (var host = Make("b|1", "a|2", "b|0", "a|1"))
            {
                var listView = host.ListView;
                // Sort(0, true) replaces the value sort, and items with equal names keep their
                // value order: a|1 before a|2 and b|0 before b|1.
                listView.Sort(1, true);
                listView.Sort(0, true);
                Assert.Equal("a|1,a|2,b|0,b|1", Order(listView));

                // The first middle click adds column 1 ascending and the second reverses it,
                // giving "0A,1D"; within each name the values now descend.
                listView.Click(Header(listView, 1), MouseButtons.Middle);
                listView.Click(Header(listView, 1), MouseButtons.Middle);
                Assert.Equal("0A,1D", Sorted(listView));
                Assert.Equal("a|2,a|1,b|1,b|0", Order(listView));

                // Turning multi-column sorting off keeps only the first entry; a later middle
                // click then replaces it instead of adding.
                listView.AllowMultiColumnSorting = false;
                Assert.Equal("0A", Sorted(listView));
                listView.Click(Header(listView, 1), MouseButtons.Middle);
                Assert.Equal("1A", Sorted(listView));

                // Removing a column forgets the sort; a sort list naming missing columns is cut to the columns.
                var sortList = new BetterListViewSortList();
                // Only two columns exist, so the entry for column 5 is dropped and 0D remains.
                sortList.Add(5, true);
                sortList.Add(0, false);
                listView.SortList = sortList;
                Assert.Equal("0D", Sorted(listView));
                // Removing column 1 clears the sort even though the sort was on column 0.
                listView.Columns.RemoveAt(1);
                Assert.Equal("", Sorted(listView));
            }
        }

        [Fact]
        public void ChildItemsAreSortedUnlessTheirParentForbidsIt()
        {
            using (var host = Make("p|0", "q|0"))
            {
                var listView = host.ListView;
                // Each parent gets children y, x, z in that order.
                foreach (BetterListViewItem parent in listView.Items)
                    foreach (string name in new[] { "y", "x", "z" })
                        parent.ChildItems.Add(new BetterListViewItem(new[] { name, "0" }));
                listView.Items[1].AllowSortChildItems = false;

                // The descending sort puts q first, so Items[0] is now q, whose children stay y,
                // x, z, while p's children are sorted to z, y, x.
                listView.Sort(0, false);
                Assert.Equal("q|0,p|0", Order(listView));
                Assert.Equal("y,x,z", string.Join(",", listView.Items[0].ChildItems.Select(item => item.Text)));
                Assert.Equal("z,y,x", string.Join(",", listView.Items[1].ChildItems.Select(item => item.Text)));
            }
        }

        [Fact]
        public void SortedColumnIsHighlightedAsTheModeSays()
        {
            using (var host = Make("a|1", "b|2"))
            {
                var listView = host.ListView;
                listView.ColorSortedColumn = Color.Red;
                // Samples the middle of the column near the client bottom, below both rows, where
                // only the sorted-column background is drawn.
                Func<int, bool> highlighted = column =>
                {
                    Rectangle header = listView.GetColumnHeaderBounds(listView.Columns[column]).BoundsOuter;
                    using (Bitmap bitmap = listView.Snapshot())
                        return bitmap.GetPixel(header.Left + header.Width / 2, listView.ClientSize.Height - 30).ToArgb() == Color.Red.ToArgb();
                };

                // With the default mode a single sorted column is not highlighted.
                listView.Sort(1, true);
                Assert.False(highlighted(1));
                listView.SortedColumnsRowsHighlight = BetterListViewSortedColumnsRowsHighlight.ShowAlways;
                Assert.True(highlighted(1));
                Assert.False(highlighted(0));

                listView.SortedColumnsRowsHighlight = BetterListViewSortedColumnsRowsHighlight.ShowMultiColumnOnly;
                // After the middle click two columns are sorted, so ShowMultiColumnOnly highlights
                // column 1.
                listView.Click(Header(listView, 0), MouseButtons.Middle);
                Assert.True(highlighted(1));

                listView.SortedColumnsRowsHighlight = BetterListViewSortedColumnsRowsHighlight.Hide;
                Assert.False(highlighted(1));
            }
        }

        [Fact]
        public void SortRejectsColumnsThatDoNotExist()
        {
            using (var host = Make("a|1"))
            {
                var listView = host.ListView;
                // With two columns the indices 2 and -1 are out of range; with no columns at all
                // Sort throws InvalidOperationException.
                Assert.Throws<ArgumentOutOfRangeException>(() => listView.Sort(2));
                Assert.Throws<ArgumentOutOfRangeException>(() => listView.Sort(-1, true));
                listView.Columns.Clear();
                Assert.Throws<InvalidOperationException>(() => listView.Sort(0));
            }
        }

        [Fact]
        public void FindHonoursModeCaseWordsSubItemsAndPreference()
        {
            using (var host = Make("Red fox|x", "wet Ox|y", "Oxen|Ox z"))
            {
                var listView = host.ListView;
                var none = BetterListViewSearchOptions.None;

                // Substring search finds "ox" in all three; prefix only matches "Oxen";
                // case-sensitive "Ox" drops "Red fox".
                Assert.Equal("Red fox,wet Ox,Oxen", Found(listView.FindItemsWithText("ox", Settings(BetterListViewSearchMode.PrefixOrSubstring, none, 0))));
                Assert.Equal("Oxen", Found(listView.FindItemsWithText("ox", Settings(BetterListViewSearchMode.Prefix, none, 0))));
                Assert.Equal("wet Ox,Oxen", Found(listView.FindItemsWithText("Ox", Settings(BetterListViewSearchMode.PrefixOrSubstring, BetterListViewSearchOptions.CaseSensitive, 0))));

                // Words: any word's start, or only the first word's.
                var wordSearch = BetterListViewSearchOptions.WordSearch;
                // Word prefixes match "Ox" in "wet Ox" and "Oxen"; with FirstWordOnly only "Oxen"
                // remains.
                Assert.Equal("wet Ox,Oxen", Found(listView.FindItemsWithText("ox", Settings(BetterListViewSearchMode.Prefix, wordSearch, 0))));
                Assert.Equal("Oxen", Found(listView.FindItemsWithText("ox", Settings(BetterListViewSearchMode.Prefix, wordSearch | BetterListViewSearchOptions.FirstWordOnly, 0))));

                // Only the named sub-items are searched.
                Assert.Equal("Oxen", Found(listView.FindItemsWithText("z", Settings(BetterListViewSearchMode.PrefixOrSubstring, none, 1))));
                Assert.Equal("", Found(listView.FindItemsWithText("z", Settings(BetterListViewSearchMode.PrefixOrSubstring, none, 0))));

                // Matches at the start of a whole text come first when preferred.
                var preferred = BetterListViewSearchOptions.UseSubstrings | BetterListViewSearchOptions.PrefixPreference;
                // "Oxen" starts its whole text with "ox" and comes first; the other matches follow
                // in list order.
                Assert.Equal("Oxen,Red fox,wet Ox", Found(listView.FindItemsWithText("ox", Settings(BetterListViewSearchMode.PrefixOrSubstring, preferred, 0))));
            }
        }

        [Fact]
        public void FindStartsAtTheIndexWrapsAndRejectsOtherIndices()
        {
            using (var host = Make("ab|1", "b|2", "ac|3"))
            {
                var listView = host.ListView;
                var settings = Settings(BetterListViewSearchMode.PrefixOrSubstring, BetterListViewSearchOptions.None, 0);
                // Starting at index 2 finds "ac", wraps to find "ab", and skips "b".
                Assert.Equal("ac,ab", Found(listView.FindItemsWithText("a", 2, settings)));
                Assert.Same(listView.Items[0], listView.FindItemWithText("a", settings));
                // Index 3 equals the item count and is rejected, as is a null text.
                Assert.Throws<ArgumentOutOfRangeException>(() => listView.FindItemsWithText("a", 3, settings));
                Assert.Throws<ArgumentNullException>(() => listView.FindItemsWithText(null, 0, settings));
            }
        }

        [Fact]
        public void TypingCyclesOnOneLetterRestartsAfterThePauseAndCanBeSwitchedOff()
        {
            using (var host = Make("cat|1", "bat|2", "bee|3", "bed|4"))
            {
                var listView = host.ListView;
                // The sleeps below wait 400 milliseconds between typed texts so that each one
                // starts a new search.
                listView.SearchTimeoutDelay = 300;

                // The same letter again moves on to the next item starting with it; one letter is not highlighted.
                Type(listView, "b");
                Assert.Same(listView.Items[1], listView.FocusedItem);
                Assert.Equal("", Highlights(listView));
                Type(listView, "b");
                Assert.Same(listView.Items[2], listView.FocusedItem);
                Assert.Equal("bee:0/0/1", Highlights(listView));

                // After the pause the text starts over; a longer text stays on an item that still matches.
                Thread.Sleep(400);
                // After the pause, "b", "be" and "bed" narrow the search to "bed", highlighted
                // over three characters.
                Type(listView, "bed");
                Assert.Same(listView.Items[3], listView.FocusedItem);
                Assert.Equal("bed:0/0/3", Highlights(listView));

                // A leading space is not part of the text.
                Thread.Sleep(400);
                // The space is dropped, so "c" alone focuses "cat" and, being one letter, is not
                // highlighted.
                Type(listView, " c");
                Assert.Same(listView.Items[0], listView.FocusedItem);
                Assert.Equal("", Highlights(listView));

                // With search disabled, typing "b" leaves the focus on "cat".
                listView.SearchSettings = Settings(BetterListViewSearchMode.Disabled, BetterListViewSearchOptions.None);
                Thread.Sleep(400);
                Type(listView, "b");
                Assert.Same(listView.Items[0], listView.FocusedItem);
            }
        }

        [Fact]
        public void TypingStartsAtTheFirstItemAndCountsOnlySelectableItems()
        {
            using (var host = Make("x|0", "bat|1", "bee|2", "bed|3"))
            {
                var listView = host.ListView;
                // The unselectable "x" is skipped, so the first "b" reaches "bat" and the second
                // "bee".
                listView.Items[0].Selectable = false;
                Type(listView, "b");
                Assert.Same(listView.Items[1], listView.FocusedItem);
                Type(listView, "b");
                Assert.Same(listView.Items[2], listView.FocusedItem);
            }
        }
    }
}
