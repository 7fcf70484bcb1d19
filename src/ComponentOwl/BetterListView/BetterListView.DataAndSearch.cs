/*
 * Maps the public view setting to an internal layout mode, exposes the data-binding and
 * performance properties, and implements item text search and scrolling elements into view. The
 * data-binding setters all funnel into UpdateDataSource, passing the current data source and
 * display member info. The public search overloads all end in FindItemsWithText with a start
 * index, which checks the index against the selectable or visible item list and then calls
 * FindItemsMatching. FindItemsMatching scans items in wrap-around order from an origin and tests
 * each subitem with MatchSearchText. AddSearchCandidate sorts each hit into a prefix list or a
 * substring list, and highlights are applied between BeginUpdate and EndUpdate. HandleSearchKey
 * builds keyboard search text that resets after a timeout, and the EnsureVisible overloads either
 * scroll at once or queue a postponed scroll while updating or before a window handle exists.
 */
namespace ComponentOwl.BetterListView
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Drawing;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Media;
    using System.Windows.Forms;
    
    public partial class BetterListView : BetterListViewBase, IEnumerable<BetterListViewItem>, IEnumerable
    {
    #region Properties

        /// <summary>
        /// Gives the internal layout mode for the current view, computed on each read from the view
        /// field and ColumnsVisible. It is hidden from designer serialization because it has no
        /// setter and nothing of its own to store.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        protected internal BetterListViewViewInternal ViewInternal
        {
            get
            {
                switch (view)
                {
                    case BetterListViewView.Details:
                        // Details view without visible columns is laid out as rows without cells.
                        return ((ColumnsVisible) ? (BetterListViewViewInternal.DetailsColumns) : (BetterListViewViewInternal.Details));
                    case BetterListViewView.SmallIcon:
                        return BetterListViewViewInternal.SmallIcon;
                    case BetterListViewView.LargeIcon:
                        return BetterListViewViewInternal.LargeIcon;
                    case BetterListViewView.List:
                        return BetterListViewViewInternal.List;
                    case BetterListViewView.Tile:
                        return BetterListViewViewInternal.Tile;
                    case BetterListViewView.Thumbnails:
                        return BetterListViewViewInternal.Thumbnails;
                    default:
                        // Reached only when view holds a value outside the six handled members,
                        // for example an integer cast to the enum.
                        throw new ApplicationException(String.Format("Unsupported control view! ({0})", view));
                }
            }
        }

        /// <summary>
        /// Gets the default size of the control.
        /// </summary>
        /// <returns>
        /// The default <see cref="T:System.Drawing.Size"/> of the control.
        /// </returns>
        protected override Size DefaultSize
        {
            get
            {
                // Sets the size a newly created control gets when no explicit size is assigned:
                // 256 by 256 pixels.
                return (new Size(256, 256));
            }
        }

        /// <summary>
        /// Turning this on while a source is bound re-runs UpdateDataSource with the current
        /// display member and true as the third argument. Turning it off, or assigning the value it
        /// already has, changes only the field.
        /// </summary>
        [DefaultValue(false)]
        [Category("Data")]
        [Description("Synchronize columns with the bound data structure")]
        public bool DataBindColumns
        {
            get
            {
                return (dataBindColumns);
            }
            set
            {
                if (dataBindColumns != value)
                {
                    dataBindColumns = value;
                    if ((dataSource != null) && (value == true))
                    {
                        UpdateDataSource(dataSource, displayMemberInfo, true);
                    }
                }
            }
        }
        
        /// <summary>
        /// Turning this on while a currency manager exists calls SelectCurrentDataItem at once, so
        /// the selection follows the current position without waiting for the position to change.
        /// </summary>
        [Description("Synchronize selected item with the current position in bound data structure")]
        [DefaultValue(true)]
        [Category("Data")]
        public bool DataBindPosition
        {
            get
            {
                return (dataBindPosition);
            }
            set
            {
                if (dataBindPosition != value)
                {
                    dataBindPosition = value;
                    if ((value == true) && (currencyManager != null))
                    {
                        SelectCurrentDataItem();
                    }
                }
            }
        }
        
        /// <summary>
        /// Accepts null or an object implementing IList or IListSource. Any other type is rejected
        /// by ArgumentGuard before any state is touched.
        /// </summary>
        [Description("Data source for this control")]
        [Category("Data")]
        [DefaultValue(null)]
        [TypeConverter("System.Windows.Forms.Design.DataSourceConverter, System.Design")]
        public object DataSource
        {
            get
            {
                return (dataSource);
            }
            set
            {
                if (value != null)
                {
                    ArgumentGuard.IsOfType(value, new Type[] { typeof(IList), typeof(IListSource) }, "value");
                }
                
                // Reassigning the same instance is a no-op, so assigning an already bound list
                // again does not rebind it.
                if (ReferenceEquals(dataSource, value))
                {
                    return;
                }

                // If UpdateDataSource throws, the exception is swallowed and DisplayMember is
                // reset to empty. The DisplayMember setter itself calls UpdateDataSource again
                // with whatever dataSource holds at that moment.
                try
                {
                    UpdateDataSource(value, displayMemberInfo, false);
                    if (value == null)
                    {
                        // Clearing the source also clears the display member. Because the
                        // DisplayMember setter calls UpdateDataSource, this runs a second update,
                        // now with the null source and an empty member.
                        DisplayMember = String.Empty;
                    }
                }
                catch
                {
                    DisplayMember = String.Empty;
                }
            }
        }

        [Editor("System.Windows.Forms.Design.DataMemberListEditor, System.Design", "System.Drawing.Design.UITypeEditor, System.Drawing")]
        [DefaultValue("")]
        [Description("Property to display on list items")]
        [Category("Data")]
        public string DisplayMember
        {
            get
            {
                // Returns an empty string rather than null when the binding member info holds no
                // member.
                return (displayMemberInfo.BindingMember ?? String.Empty);
            }
            set
            {
                // Unlike ValueMember, nothing is stored here. A new BindingMemberInfo is handed to
                // UpdateDataSource together with the current data source.
                UpdateDataSource(dataSource, new BindingMemberInfo(value), false);
            }
        }

        [Editor("System.Windows.Forms.Design.DataMemberListEditor, System.Design", "System.Drawing.Design.UITypeEditor, System.Drawing")]
        [DefaultValue("")]
        [Category("Data")]
        [Description("Property to use as a list item value")]
        public string ValueMember
        {
            get
            {
                return (valueMemberInfo.BindingMember ?? String.Empty);
            }
            set
            {
                // Null is turned into an empty string before building the member info. The field
                // is assigned before the rebind, so the new value is already in place while
                // UpdateDataSource runs.
                valueMemberInfo = new BindingMemberInfo(value ?? String.Empty);
                UpdateDataSource(dataSource, displayMemberInfo, false);
            }
        }

        [Description("Automatically resize items to client width in Details view without columns")]
        [Category("Performance")]
        [DefaultValue(false)]
        public bool AutoSizeItemsInDetailsView
        {
            get
            {
                return (autoSizeItemsInDetailsView);
            }
            set
            {
                // Every item gets the ClearDirty state first. Measurement is then invalidated with
                // the position and draw flags, and RefreshView runs last, so the new sizing rule
                // is applied to all items in one pass.
                if (autoSizeItemsInDetailsView != value)
                {
                    autoSizeItemsInDetailsView = value;
                    foreach (BetterListViewItem item in this)
                    {
                        ((IBetterListViewStateElement)item).SetState(BetterListViewElementState.ClearDirty);
                    }
                    Invalidate(BetterListViewInvalidationLevel.MeasureElements, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
                    
                    RefreshView();
                }
            }
        }

        [DefaultValue(true)]
        [Category("Performance")]
        [Description("Cache resized images for faster redrawing of the control")]
        public override bool CacheImages
        {
            get
            {
                return (base.CacheImages);
            }
            set
            {
                base.CacheImages = value;
                // Turning caching off drops the cached images of every item at once. Turning it on
                // only sets the base property, and nothing is cached here.
                if (value == false)
                {
                    foreach (BetterListViewItem item in this)
                    {
                        item.ClearImageCache();
                    }
                }
            }
        }
        
        [Description("Specifies display behavior of elements with mouse cursor hovering over them")]
        [Editor(typeof(EnumFlagsEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [Category("Performance")]
        public BetterListViewHotTracking HotTracking
        {
            get
            {
                return (hotTracking);
            }
            set
            {
                // A hot-tracking change requests only a redraw: invalidation level None with the
                // Draw flag, so elements are not measured again.
                if (value != hotTracking)
                {
                    hotTracking = value;
                    Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw, Rectangle.Empty);
                    RefreshView();
                }
            }
        }

        [DefaultValue(1000)]
        [Category("Performance")]
        [Description("Maximum allowed text length to be shown in automatic tooltip")]
        public int MaximumToolTipTextLength
        {
            get
            {
                return (maximumToolTipTextLength);
            }
            set
            {
                // Values of 1 or less throw, so the smallest accepted length is 2.
                ArgumentGuard.IsTrue((value > 1), "value");
                maximumToolTipTextLength = value;
            }
        }

        [DefaultValue(true)]
        [Category("Performance")]
        [Description("Invalidate only regions of client area where changes were made")]
        public bool OptimizedInvalidation
        {
            get
            {
                return (optimizedInvalidation);
            }
            set
            {
                // Only stored here; changing it does not invalidate or redraw anything by itself.
                optimizedInvalidation = value;
            }
        }

        [DefaultValue(true)]
        [Category("Performance")]
        [Description("Refresh the control during scrolling")]
        public bool SmoothScroll
        {
            get
            {
                return (smoothScroll);
            }
            set
            {
                // Only stored here; nothing is refreshed when it changes.
                smoothScroll = value;
            }
        }

        [DefaultValue(true)]
        [Category("Performance")]
        [Description("Automatically sort items when collection is changed")]
        public bool SortOnCollectionChange
        {
            get
            {
                return (sortOnCollectionChange);
            }
            set
            {
                // Only stored here; changing it does not sort the current items.
                sortOnCollectionChange = value;
            }
        }

        /// <summary>
        /// ResetForeColor and ShouldSerializeForeColor follow the WinForms designer naming pattern.
        /// The designer calls ShouldSerializeForeColor to decide whether to write the property and
        /// ResetForeColor for its Reset command, treating SystemColors.ControlText as the default.
        /// </summary>
        private void ResetForeColor()
        {
            ForeColor = SystemColors.ControlText;
        }

        private bool ShouldSerializeForeColor()
        {
            return (ForeColor != SystemColors.ControlText);
        }

        /// <summary>
        /// Same designer pair for HotTracking, with AllHot as the default. It takes the place of a
        /// DefaultValue attribute, which the HotTracking property does not have.
        /// </summary>
        private void ResetHotTracking()
        {
            HotTracking = BetterListViewHotTracking.AllHot;
        }

        private bool ShouldSerializeHotTracking()
        {
            return (HotTracking != BetterListViewHotTracking.AllHot);
        }
        
    #endregion
        
    #region Public Methods

        /// <summary>
        /// Finds an item in the list view control with the specified search criteria.
        /// </summary>
        /// <param name="queryString">Text to search for.</param>
        /// <returns>The found <see cref="BetterListViewItem"/>, if a match is found; otherwise, null if this item could not be found.</returns>
        /// <remarks>
        /// The search uses options set in the <see cref="BetterListView.SearchSettings"/> property. To customize search criteria, use <see cref="FindItemWithText(string, BetterListViewSearchSettings)"/> method.
        /// </remarks>
        /// <seealso cref="T:BetterListViewSearchSettings"/>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Delegated to one of the overridden methods.")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Delegated to one of the overridden methods.")]
        public BetterListViewItem FindItemWithText(string queryString)
        {
            // Runs the full search with the control's own SearchSettings from index 0, which also
            // raises ItemSearch. Prefix matches come before substring matches in the collection,
            // so the first entry is the first prefix match when there is one.
            BetterListViewItemCollection matches = FindItemsWithText(queryString, SearchSettings);
            return ((matches.Count == 0) ? (null) : (matches[0]));
        }

        /// <summary>
        /// Finds an item in the list view control with the specified search criteria.
        /// </summary>
        /// <param name="queryString">Text to search for.</param>
        /// <param name="searchSettings">Options to use for searching.</param>
        /// <returns>The found <see cref="BetterListViewItem"/>, if a match is found; otherwise, a null reference if this item could not be found.</returns>
        /// <seealso cref="T:BetterListViewSearchSettings"/>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Delegated to one of the overridden methods.")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Delegated to one of the overridden methods.")]
        public BetterListViewItem FindItemWithText(string queryString, BetterListViewSearchSettings searchSettings)
        {
            // Searches from index 0 with the given settings and keeps only the first match. Null
            // means nothing matched.
            BetterListViewItemCollection matches = FindItemsWithText(queryString, 0, searchSettings);
            return ((matches.Count == 0) ? (null) : (matches[0]));
        }

        /// <summary>
        /// Finds a collection of items in the list view control with the specified search criteria.
        /// </summary>
        /// <param name="queryString">Text to search for.</param>
        /// <remarks>
        /// The search uses options set in the <see cref="BetterListView.SearchSettings"/> property. To customize search criteria, use <see cref="FindItemsWithText(string, BetterListViewSearchSettings)"/> method.
        /// </remarks>
        /// <seealso cref="BetterListViewItemCollection"/>
        /// <seealso cref="T:BetterListViewSearchSettings"/>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Delegated to one of the overridden methods.")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Delegated to one of the overridden methods.")]
        public BetterListViewItemCollection FindItemsWithText(string queryString)
        {
            return (FindItemsWithText(queryString, SearchSettings));
        }

        /// <summary>
        /// Finds a collection of items in the list view control with the specified search criteria.
        /// </summary>
        /// <param name="queryString">Text to search for.</param>
        /// <param name="searchSettings">Options to use for searching.</param>
        /// <seealso cref="BetterListViewItemCollection"/>
        /// <seealso cref="T:BetterListViewSearchSettings"/>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Delegated to one of the overridden methods.")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Delegated to one of the overridden methods.")]
        public BetterListViewItemCollection FindItemsWithText(string queryString, BetterListViewSearchSettings searchSettings)
        {
            return (FindItemsWithText(queryString, 0, searchSettings));
        }

        /// <summary>
        /// Finds a collection of items in the list view control with the specified search criteria.
        /// </summary>
        /// <param name="queryString">Text to search for.</param>
        /// <param name="startIndex">The index of the first item to be searched.</param>
        /// <param name="searchSettings">Options to use for searching.</param>
        /// <remarks>
        /// <para>Matched items are accessible via <see cref="BetterListViewItemSearchEventArgs.Matches"/> property. One can filter these items by specifying indices of subitems (not columns!) that are searched.</para>
        /// </remarks>
        /// <exception cref="ArgumentOutOfRangeException"><para><i>startIndex</i> is less than zero.</para>-or-<para><i>startIndex</i> is greater than or equal to the number of searched items.</para></exception>
        /// <seealso cref="BetterListViewItemCollection"/>
        /// <seealso cref="T:BetterListViewSearchSettings"/>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "BetterListViewItemCollection class itself implements parameter validation.")]
        [SuppressMessage("Microsoft.Performance", "CA1820:TestForEmptyStringsUsingStringLength", Justification = "Not applicable.")]
        [SuppressMessage("Microsoft.Performance", "CA1809:AvoidExcessiveLocals", Justification = "Not applicable.")]
        public BetterListViewItemCollection FindItemsWithText(string queryString, int startIndex, BetterListViewSearchSettings searchSettings)
        {
            // Selects the list that startIndex refers to. It is the selectable items when
            // SelectableItemsOnly is set and the visible items otherwise, the same list
            // FindItemsMatching will scan, so the index check below matches the search.
            ReadOnlyCollection<BetterListViewItem> itemsCache = (((searchSettings.Options & BetterListViewSearchOptions.SelectableItemsOnly) == BetterListViewSearchOptions.SelectableItemsOnly) ? (selectableItems) : (visibleItems));

            // A null query throws before any index checks. The parameter name text comes from the
            // resource strings.
            ArgumentGuard.NotNull(queryString, ResourceStrings.Get(13186));

            // With a non-empty list, startIndex must lie in 0..Count-1. With an empty list only 0
            // is accepted, so a search from the default index on an empty control returns an empty
            // collection instead of throwing.
            if (itemsCache.Count != 0)
            {
                ArgumentGuard.Range(startIndex, 0, itemsCache.Count - 1, "startIndex");
            }
            else
            {
                ArgumentGuard.IsEqual<int>(startIndex, 0, "startIndex", ResourceStrings.Get(31039));
            }

            // Moves forward past items that are not alive. For example, a start of 2 where items 2
            // and 3 are not alive begins at 4. If every remaining item is dead, startIndex reaches
            // Count and no search runs.
            while ((startIndex < itemsCache.Count) && (((IBetterListViewStateElement)itemsCache[startIndex]).IsAlive == false))
            {
                ++startIndex;
            }

            // A capacity of 0 means no limit: every match is returned, prefix matches first.
            BetterListViewItemCollection matches = ((startIndex < itemsCache.Count) ? (FindItemsMatching(queryString, startIndex, searchSettings, 0)) : (new BetterListViewItemCollection()));
            // ItemSearch is raised even when nothing matched, with the user source and a false
            // flag.
            OnItemSearch(new BetterListViewItemSearchEventArgs(matches, queryString, false, BetterListViewItemSearchSource.User));
            
            return (matches);
        }

        /// <summary>
        /// Removes search highlight from all items in the collection.
        /// </summary>
        public void RemoveSearchHighlight()
        {
            // The update pair is held in try/finally, so EndUpdate runs even if setting a
            // highlight throws, and all highlight changes are processed together.
            try
            {
                BeginUpdate();
                foreach (BetterListViewItem item in this)
                {
                    item.SearchHighlight = BetterListViewSearchHighlight.Empty;
                }
            }
            finally
            {
                EndUpdate();
            }
        }
        
        /// <summary>
        /// Tests one subitem text against the query and reports the highlight as subitem index,
        /// start position and length. For case-insensitive searches, both strings arrive already
        /// upper-cased from FindItemsMatching. isMatchPrefix is set to true only on the
        /// UseSubstrings path below, and AddSearchCandidate uses it to pick the prefix list.
        /// </summary>
        private static bool MatchSearchText(int subItemIndex, string queryString, string itemText, BetterListViewSearchMode searchMode, BetterListViewSearchOptions searchOptions, out bool isMatchPrefix, out BetterListViewSearchHighlight searchHighlight)
        {
            // With UseSubstrings, a whole-text prefix is checked first and counted as a prefix
            // match at position 0. String.StartsWith(string) compares with the current culture,
            // while the later substring test uses IndexOf with ordinal comparison.
            if ((searchOptions & BetterListViewSearchOptions.UseSubstrings) == BetterListViewSearchOptions.UseSubstrings)
            {
                if (itemText.StartsWith(queryString) == true)
                {
                    isMatchPrefix = true;
                    searchHighlight = new BetterListViewSearchHighlight(subItemIndex, 0, queryString.Length);
                    return (true);
                }
            }

            isMatchPrefix = false;
            // The capacity is half the text length, a rough upper estimate of the word count.
            List<KeyValuePair<int, string>> splittedString = new List<KeyValuePair<int, string>>(itemText.Length >> 1);
            // WordSearch splits the text at white space into pairs of start position and word. For
            // example, "  AB CD" yields (2, "AB") and (5, "CD"), and with FirstWordOnly the loop
            // stops after (2, "AB").
            if ((searchOptions & BetterListViewSearchOptions.WordSearch) == BetterListViewSearchOptions.WordSearch)
            {
                bool prefixOnly = ((searchOptions & BetterListViewSearchOptions.FirstWordOnly) == BetterListViewSearchOptions.FirstWordOnly);
                int firstWordPosition = 0;
                string word = String.Empty;
                for (int i = 0; i < itemText.Length; ++i)
                {
                    char c = itemText[i];
                    if ((Char.IsWhiteSpace(c)) && (word.Length != 0))
                    {
                        splittedString.Add(new KeyValuePair<int, string>(firstWordPosition, word));
                        word = String.Empty;
                        if (prefixOnly == true)
                        {
                            break;
                        }
                        continue;
                    }
                    // White space before a word, or after another white space, starts no word.
                    if (Char.IsWhiteSpace(c))
                    {
                        continue;
                    }
                    if (word.Length == 0)
                    {
                        firstWordPosition = i;
                    }
                    word = (word + c);
                }
                // Adds the last word when the text does not end in white space. After a
                // FirstWordOnly break the word buffer is already empty, so no word is added twice.
                if (word.Length != 0)
                {
                    splittedString.Add(new KeyValuePair<int, string>(firstWordPosition, word));
                }
            }
            else
            {
                // Without WordSearch the whole text is a single chunk at position 0, so the prefix
                // and substring tests below apply to the full text.
                splittedString.Add(new KeyValuePair<int, string>(0, itemText));
            }

            // Prefix and PrefixOrSubstring test whether any chunk starts with the query, and the
            // highlight starts at that chunk's offset. Prefix mode ends here on failure,
            // PrefixOrSubstring falls through to the substring scan, and any other mode goes
            // straight to that scan.
            if ((searchMode == BetterListViewSearchMode.Prefix) || (searchMode == BetterListViewSearchMode.PrefixOrSubstring))
            {
                foreach (KeyValuePair<int, string> pair in splittedString)
                {
                    int position = pair.Key;
                    string str = pair.Value;

                    if (str.StartsWith(queryString) == true)
                    {
                        searchHighlight = new BetterListViewSearchHighlight(subItemIndex, position, queryString.Length);
                        return (true);
                    }
                }
                if (searchMode == BetterListViewSearchMode.Prefix)
                {
                    searchHighlight = BetterListViewSearchHighlight.Empty;
                    return (false);
                }
            }

            foreach (KeyValuePair<int, string> pair in splittedString)
            {
                int position = pair.Key;
                string str = pair.Value;

                // The highlight position is the chunk offset plus the hit index inside the chunk.
                // For example, chunk (5, "CD") with query "D" gives position 6 and length 1.
                int j = str.IndexOf(queryString, StringComparison.Ordinal);
                if (j != -1)
                {
                    searchHighlight = new BetterListViewSearchHighlight(subItemIndex, position + j, queryString.Length);
                    return (true);
                }
            }
            
            searchHighlight = BetterListViewSearchHighlight.Empty;
            return (false);
        }

        /// <summary>
        /// Places a match in the prefix or substring list. With PrefixPreference and a non-zero
        /// capacity, a new prefix match evicts the most recent substring matches to keep the total
        /// at capacity. For example, with capacity 1, substrings [X] and new prefix Y: spare = 1 +
        /// 1 - 1 = 1, so X is removed.
        /// </summary>
        private static void AddSearchCandidate(SearchResultElement element, bool isMatchingAtPrefix, bool usePrecedence, int suggestedCapacity, ref List<SearchResultElement> prefixes, ref List<SearchResultElement> substrings)
        {
            if (isMatchingAtPrefix == true)
            {
                prefixes.Add(element);
                if ((usePrecedence == true) && (suggestedCapacity != 0))
                {
                    int spareItems = (prefixes.Count + substrings.Count) - suggestedCapacity;
                    // Eviction happens only when the excess can be covered by substring matches
                    // alone. If prefix matches by themselves exceed the capacity, nothing is
                    // removed here.
                    if ((spareItems > 0) && (spareItems <= substrings.Count))
                    {
                        substrings.RemoveRange(substrings.Count - spareItems, spareItems);
                    }
                }
            }
            else if ((usePrecedence == false) || (suggestedCapacity == 0) || ((prefixes.Count + substrings.Count) < suggestedCapacity))
            {
                substrings.Add(element);
            }
        }

        /// <summary>
        /// Handles one typed character for incremental keyboard search. It extends the search text,
        /// searches selectable items for the first match, moves focus and selection there, and
        /// returns whether focus or selection changed. It returns false at once when items are not
        /// shown.
        /// </summary>
        private bool HandleSearchKey(char ch)
        {
            if (ShowItems == false)
            {
                return (false);
            }

            DateTime timestamp = DateTime.Now;
            TimeSpan timespan = timestamp.Subtract(lastSearchKeyTime);

            // If more than SearchTimeoutDelay milliseconds have passed since the last key, the
            // text starts over. For example, with a delay of 1000, keys at 0 ms and 1500 ms begin
            // two separate searches.
            if (timespan.TotalMilliseconds > SearchTimeoutDelay)
            {
                ResetSearchText();
            }

            // Snapshots taken before the change. They are passed by reference to
            // ApplySelectionChange and compared afterwards to tell whether anything changed.
            SelectionTarget previousFocus = CurrentFocus;
            SelectionSnapshot previousSelection = CurrentSelection;

            bool foundAnything;
            // A white-space key with empty search text is not added to the text. No search runs
            // and no event is raised, though the key time is still updated below.
            if ((searchText.Length == 0) && (Char.IsWhiteSpace(ch) == true))
            {
                foundAnything = false;
            }
            else
            {
                searchText += ch;
                
                // Checks whether every typed character is the same, such as "aaa". Repeating one
                // key cycles through items starting with that character instead of searching for
                // the repeated string.
                bool allSimilar = true;
                char firstChar = searchText[0];
                for (int i = 1; i < searchText.Length; ++i)
                {
                    if (searchText[i] != firstChar)
                    {
                        allSimilar = false;
                        break;
                    }
                }

                BetterListViewItem focusedItem = FocusedItem;
                // Index of the focused item among the searched (selectable) items; -1 when it is
                // inactive or missing, so that the search starts from index 0.
                int focusedItemIndex = (((focusedItem != null) && (((IBetterListViewStateElement)focusedItem).IsAlive == true)) ? (((IBetterListViewLayoutElementSelectable)focusedItem).SelectionIndex) : (-1));
                // Keyboard search always covers only selectable items, whatever the configured
                // options say.
                BetterListViewSearchOptions searchOptions = (searchSettings.Options | BetterListViewSearchOptions.SelectableItemsOnly);

                BetterListViewItemCollection matches;
                if (allSimilar == true)
                {
                    if (searchText.Length == 1)
                    {
                        // The first keystroke does not highlight. Highlights appear only once at
                        // least two characters have been typed; those of the previous search go.
                        if ((searchOptions & BetterListViewSearchOptions.UpdateSearchHighlight) == BetterListViewSearchOptions.UpdateSearchHighlight) RemoveSearchHighlight();
                        searchOptions &= ~BetterListViewSearchOptions.UpdateSearchHighlight;
                    }
                    BetterListViewSearchSettings searchStrategy = new BetterListViewSearchSettings(BetterListViewSearchMode.Prefix, searchOptions, searchSettings.SubItemIndices);
                    // Cycling searches for the single character by prefix, starting one item past
                    // the focused item and wrapping with the modulo. For example, with 5 items and
                    // index 4 focused the scan starts at 0, and with nothing focused (-1) it also
                    // starts at 0. Capacity 1 keeps only the nearest match.
                    matches = FindItemsMatching(searchText[0].ToString(CultureInfo.InvariantCulture), ((focusedItemIndex + 1) % visibleItems.Count), searchStrategy, 1);
                }
                else
                {
                    BetterListViewSearchSettings searchStrategy = new BetterListViewSearchSettings(searchSettings.Mode, searchOptions, searchSettings.SubItemIndices);
                    // Mixed text is searched with the configured mode starting at the focused item
                    // itself, with -1 raised to 0. While the text still matches the focused item,
                    // that item is found first and stays selected as typing continues.
                    matches = FindItemsMatching(searchText, Math.Max(focusedItemIndex, 0), searchStrategy, 1);
                }
                
                if (matches.Count != 0)
                {
                    BetterListViewItem newItem = matches[0];
                    // The first match replaces the selection and becomes both the focus and the
                    // selection anchor, recorded as a keyboard change.
                    ApplySelectionChange(newItem, SelectionFlags.UpdateFocus | SelectionFlags.Replace | SelectionFlags.SetAnchor, BetterListViewSelectionChangeMode.Keyboard, ref previousSelection, ref previousFocus);

                    // Uses the snapshots as left by ApplySelectionChange. When nothing differs
                    // from the current selection and focus, the result is false and no scrolling
                    // happens.
                    foundAnything = ((previousSelection != CurrentSelection) || (previousFocus != CurrentFocus));
                    if (foundAnything == true)
                    {
                        EnsureVisible((BetterListViewElementBase)newItem);
                    }
                }
                else
                {
                    foundAnything = false;
                }

                // ItemSearch is raised for every character added to the text, with the keyboard
                // source, including searches that found nothing.
                BetterListViewItemSearchEventArgs searchData = new BetterListViewItemSearchEventArgs(matches, searchText, foundAnything, BetterListViewItemSearchSource.Keyboard);
                OnItemSearch(searchData);
            }

            // The time is recorded after every key, including ignored white space, so the timeout
            // always counts from the latest key.
            lastSearchKeyTime = DateTime.Now;

            // When something changed, the snapshots held in previousFocus and previousSelection
            // are applied through SetFocusedElement and SetSelection in keyboard mode.
            if (foundAnything == true)
            {
                SetFocusedElement(previousFocus, BetterListViewSelectionChangeMode.Keyboard);
                SetSelection(previousSelection, BetterListViewSelectionChangeMode.Keyboard);
            }

            return (foundAnything);
        }

        private void ResetSearchText()
        {
            searchText = String.Empty;
        }
        
        /// <summary>
        /// Core search shared by the public and keyboard paths. It scans from origin to the end,
        /// then from the start up to origin. suggestedCapacity limits how many matches are
        /// returned, and 0 means no limit. The result lists prefix matches first, then substring
        /// matches, each in scan order.
        /// </summary>
        private BetterListViewItemCollection FindItemsMatching(string queryString, int origin, BetterListViewSearchSettings searchSettings, int suggestedCapacity)
        {
            bool selectableItemsOnly = ((searchSettings.Options & BetterListViewSearchOptions.SelectableItemsOnly) == BetterListViewSearchOptions.SelectableItemsOnly);

            // Returns an empty result, without a beep, when only selectable items are wanted but
            // they are not shown.
            if ((selectableItemsOnly == true) && (ShowSelectableItems == false))
            {
                return (new BetterListViewItemCollection());
            }

            // An empty query also returns an empty result without a beep, as does a search over
            // visible items while items are hidden.
            if ((((selectableItemsOnly == true) || (ShowItems == true)) && (queryString.Length != 0)) == false)
            {
                return (new BetterListViewItemCollection());
            }

            ReadOnlyCollection<BetterListViewItem> itemsCache = ((selectableItemsOnly == true) ? (selectableItems) : (visibleItems));
            
            // With a limit, the lists are sized to the limit, otherwise to the number of items to
            // scan.
            int searchedItemsCount = ((suggestedCapacity == 0) ? (itemsCache.Count) : (suggestedCapacity));
            List<SearchResultElement> prefixMatches = new List<SearchResultElement>(searchedItemsCount);
            List<SearchResultElement> substrMatches = new List<SearchResultElement>(searchedItemsCount);

            try
            {
                // Everything done between BeginUpdate and EndUpdate, including clearing the old
                // highlights and setting the new ones, is processed as one batch.
                BeginUpdate();

                // Convert query string to upper case if search should be case-insensitive.
                if ((searchSettings.Options & BetterListViewSearchOptions.CaseSensitive) != BetterListViewSearchOptions.CaseSensitive)
                {
                    // The query is upper-cased here, and each subitem text is upper-cased in the
                    // loops, so both sides use the same String.ToUpper conversion with the current
                    // culture.
                    queryString = queryString.ToUpper();
                }
                
                // Remove highlights from previous search.
                if ((searchSettings.Options & BetterListViewSearchOptions.UpdateSearchHighlight) == BetterListViewSearchOptions.UpdateSearchHighlight)
                {
                    // Clears every item's highlight first, so only this search's matches stay
                    // highlighted.
                    RemoveSearchHighlight();
                }

                bool isCaseSensitive = ((searchSettings.Options & BetterListViewSearchOptions.CaseSensitive) == BetterListViewSearchOptions.CaseSensitive);
                bool usePrecedence = ((searchSettings.Options & BetterListViewSearchOptions.PrefixPreference) == BetterListViewSearchOptions.PrefixPreference);
                bool updateHighlight = ((searchSettings.Options & BetterListViewSearchOptions.UpdateSearchHighlight) == BetterListViewSearchOptions.UpdateSearchHighlight);
                // Set once the counted list reaches the limit. Without highlight updates the scan
                // stops there. With them the scan goes on so every match gets a highlight, but
                // matches found after that point are flagged as over capacity and left out of the
                // result.
                bool capacityExceeded = false;

                // First loop from Origin to end of collection.
                for (int i = origin; i < itemsCache.Count; ++i)
                {
                    // If the collection is going to be overflown, stop searching unless highlighting is to be updated.
                    if ((capacityExceeded == false) && (suggestedCapacity != 0))
                    {
                        // Only one list counts toward the limit: the prefix list with
                        // PrefixPreference, otherwise the substring list.
                        if (usePrecedence == true)
                        {
                            if (prefixMatches.Count == suggestedCapacity)
                            {
                                capacityExceeded = true;
                            }
                        }
                        else
                        {
                            if (substrMatches.Count == suggestedCapacity)
                            {
                                capacityExceeded = true;
                            }
                        }
                        if ((capacityExceeded == true) && (updateHighlight == false))
                        {
                            break;
                        }
                    }
                    
                    BetterListViewItem item = itemsCache[i];
                    // Tests subitems in order. An empty SubItemIndices means all subitems are
                    // searched. The break after the first hit adds each item at most once, with
                    // the highlight of its first matching subitem.
                    for (int j = 0; j < item.SubItems.Count; ++j)
                    {
                        if ((searchSettings.SubItemIndices.Count != 0) && (searchSettings.SubItemIndices.Contains(j) == false))
                        {
                            continue;
                        }
                        
                        string itemName = item.SubItems[j].Text;
                        // Subitems with null or empty text are skipped and can never match.
                        if (String.IsNullOrEmpty(itemName) == false)
                        {
                            // Convert item name to upper case if search should be case-insensitive.
                            if (isCaseSensitive == false)
                            {
                                itemName = itemName.ToUpper();
                            }

                            bool isMatchingAtPrefix;
                            BetterListViewSearchHighlight searchHighlight;
                            if (MatchSearchText(j, queryString, itemName, searchSettings.Mode, searchSettings.Options, out isMatchingAtPrefix, out searchHighlight) == true)
                            {
                                AddSearchCandidate(new SearchResultElement(item, searchHighlight, capacityExceeded), isMatchingAtPrefix, usePrecedence, suggestedCapacity, ref prefixMatches, ref substrMatches);
                                break;
                            }
                        }
                    }
                }
                
                // Second loop from begining of collection to Origin.
                for (int i = 0; i < origin; ++i)
                {
                    // If the collection is going to be overflown, stop searching unless highlighting is to be updated.
                    if ((capacityExceeded == false) && (suggestedCapacity != 0))
                    {
                        if (usePrecedence == true)
                        {
                            if (prefixMatches.Count == suggestedCapacity)
                            {
                                capacityExceeded = true;
                            }
                        }
                        else
                        {
                            if (substrMatches.Count == suggestedCapacity)
                            {
                                capacityExceeded = true;
                            }
                        }
                        if ((capacityExceeded == true) && (updateHighlight == false))
                        {
                            break;
                        }
                    }

                    BetterListViewItem item = itemsCache[i];
                    for (int j = 0; j < item.SubItems.Count; ++j)
                    {
                        if ((searchSettings.SubItemIndices.Count != 0) && (searchSettings.SubItemIndices.Contains(j) == false))
                        {
                            continue;
                        }

                        string itemName = item.SubItems[j].Text;
                        if (String.IsNullOrEmpty(itemName) == false)
                        {
                            // Convert item name to upper case if search should be case-insensitive.
                            if (isCaseSensitive == false)
                            {
                                itemName = itemName.ToUpper();
                            }

                            bool isMatchingAtPrefix;
                            BetterListViewSearchHighlight searchHighlight;
                            if (MatchSearchText(j, queryString, itemName, searchSettings.Mode, searchSettings.Options, out isMatchingAtPrefix, out searchHighlight) == true)
                            {
                                AddSearchCandidate(new SearchResultElement(item, searchHighlight, capacityExceeded), isMatchingAtPrefix, usePrecedence, suggestedCapacity, ref prefixMatches, ref substrMatches);
                                break;
                            }
                        }
                    }
                }
                
                // Apply search highlights.
                if ((searchSettings.Options & BetterListViewSearchOptions.UpdateSearchHighlight) == BetterListViewSearchOptions.UpdateSearchHighlight)
                {
                    foreach (SearchResultElement element in prefixMatches)
                    {
                        element.Item.SearchHighlight = element.Highlight;
                    }
                    foreach (SearchResultElement element in substrMatches)
                    {
                        element.Item.SearchHighlight = element.Highlight;
                    }
                }
            }
            finally
            {
                EndUpdate();
            }

            // Builds the result from both lists, prefix matches first, skipping elements flagged
            // as over capacity.
            BetterListViewItemCollection matches = new BetterListViewItemCollection();
            foreach (SearchResultElement element in prefixMatches)
            {
                if (element.IsOverCapacity == false)
                {
                    matches.Add(element.Item);
                }
            }
            foreach (SearchResultElement element in substrMatches)
            {
                if (element.IsOverCapacity == false)
                {
                    matches.Add(element.Item);
                }
            }

            // The system beep plays only when PlaySound is set and nothing matched after a search
            // actually ran.
            if (matches.Count == 0)
            {
                if ((searchSettings.Options & BetterListViewSearchOptions.PlaySound) == BetterListViewSearchOptions.PlaySound)
                {
                    SystemSounds.Beep.Play();
                }
            }
            
            return (matches);
        }

        /// <summary>
        /// Ensures the given item is visible. Ensures the item has been scrolled into view.
        /// </summary>
        /// <param name="index">Index of item to display.</param>
        /// <exception cref="ArgumentOutOfRangeException"><i>index</i> is invalid.</exception>
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "index", Justification = "Checks if value can be safely used as array index.")]
        public void EnsureVisible(int index)
        {
            // Wraps the single index in an array and uses the index-list overload, so the same
            // clamping applies.
            EnsureVisible(new int[] { index });
        }

        /// <summary>
        /// Ensures the given items are visible. Ensures the items has been scrolled into view.
        /// </summary>
        /// <param name="indices">Indices of items to display.</param>
        public void EnsureVisible(IEnumerable<int> indices)
        {
            ArgumentGuard.NotNull(indices, "indices");

            // If there's no content area, there is nothing to scroll.
            Rectangle visibleArea = BoundsContent;
            // With an empty content area the method returns before any index is read, so no
            // scrolling is requested.
            if ((visibleArea.Width <= 0) || (visibleArea.Height <= 0))
            {
                return;
            }
            
            BetterListViewItemCollection items = new BetterListViewItemCollection();
            int maximum = this.Items.Count - 1;
            foreach (int index in indices)
            {
                // Out-of-range indices are clamped rather than rejected. For example, with 10
                // items, -3 becomes 0 and 15 becomes 9.
                int limitedIndex = Math.Min(Math.Max(index, 0), maximum);
                items.Add(this.Items[limitedIndex]);
            }
            
            // The cast selects the ICollection overload, which builds one bounds request for all
            // gathered items.
            EnsureVisible((ICollection<BetterListViewItem>)items);
        }

        /// <summary>
        /// Ensures the given items are visible. Ensures the items has been scrolled into view.
        /// </summary>
        /// <param name="items">Collection of items to display.</param>
        public void EnsureVisible(ICollection<BetterListViewItem> items)
        {
            // All requested items go into one BoundsRequest, so they are handled by a single
            // scroll call.
            BoundsRequest request = new BoundsRequest(items);
            // While an update is in progress, or before the control has a window (and so a
            // layout), scrolling is queued as a postponed call and run later, after layout. The
            // true in the parameters tells ScrollIntoView it runs postponed.
            if (IsUpdating == true || !IsHandleCreated)
            {
                object[] parameters = new object[] { request, true };
                QueuePostponedCall(BetterListViewPostponedCallType.EnsureVisible, new EnsureVisibleHandler(ScrollIntoView), parameters, PostponedCallKind.BottomFixed);
            }
            else
            {
                ScrollIntoView(request, false);
            }
        }

        /// <summary>
        /// Ensures the given element is visible. Ensures the element has been scrolled into view.
        /// </summary>
        /// <param name="element">Element to display.</param>
        public void EnsureVisible(BetterListViewElementBase element)
        {
            // Same pattern as the collection overload, for a single element: scroll now, or queue
            // a postponed call while updating or before a handle exists.
            BoundsRequest request = new BoundsRequest(element);
            if (IsUpdating == true || !IsHandleCreated)
            {
                object[] parameters = new object[] { request, true };
                QueuePostponedCall(BetterListViewPostponedCallType.EnsureVisible, new EnsureVisibleHandler(ScrollIntoView), parameters, PostponedCallKind.BottomFixed);
            }
            else
            {
                ScrollIntoView(request, false);
            }
        }          

        /// <summary>
        /// Ensures the given area is visible. Ensures the area has been scrolled into view.
        /// </summary>
        /// <param name="area">Area to display.</param>
        public void EnsureVisible(Rectangle area)
        {
            // Same pattern for an arbitrary rectangle: the request wraps the area, and
            // ScrollIntoView receives false when called directly and true when the call is queued.
            BoundsRequest request = new BoundsRequest(area);
            if (IsUpdating == true || !IsHandleCreated)
            {
                object[] parameters = new object[] { request, true };
                QueuePostponedCall(BetterListViewPostponedCallType.EnsureVisible, new EnsureVisibleHandler(ScrollIntoView), parameters, PostponedCallKind.BottomFixed);
            }
            else
            {
                ScrollIntoView(request, false);
            }
        }
        
    #endregion
   }
}
