namespace ComponentOwl.BetterListView
{
   using System;
   using System.ComponentModel;
   using System.Collections;
   using System.Collections.Generic;
   using System.Drawing;
   using System.Windows.Forms;

   /// <summary>
   /// Ultimate <see cref='System.Windows.Forms.ListView'/> control replacement.
   /// </summary>
   public partial class BetterListView : BetterListViewBase, IEnumerable<BetterListViewItem>
   {
      /// <summary>
      /// Gets value of data source property for requested row and column.
      /// </summary>
      /// <param name="row">Row of the data source.</param>
      /// <param name="column">Column index.</param>
      /// <returns>Value of cell indicated by <paramref name="column"/> or <see langword="null"/>.</returns>
      internal object GetCellDataValue(int row, int column)
      {
         ArgumentGuard.Assert(!(this.Items.Count == 0), ResourceStrings.Get(20100));
         ArgumentGuard.Range(row, 0, this.Items.Count - 1, "row");
         if (this.Columns.Count == 0) ArgumentGuard.IsEqual(column, 0, "column", ResourceStrings.Get(31039));
         else ArgumentGuard.Range(column, 0, this.Columns.Count - 1, "column");
         if (this.currencyManager == null) return null;
         string propertyName;
         // The column < Columns.Count check is needed because column 0 is accepted when there are
         // no columns.
         if (column < this.Columns.Count && !string.IsNullOrEmpty(this.Columns[column].ValueMember)) propertyName = this.Columns[column].ValueMember;
         else if (column == 0 && !string.IsNullOrEmpty(this.ValueMember)) propertyName = this.ValueMember;
         else propertyName = null;
         var item = this.currencyManager.List[row];
         // With no property name, column 0 returns the whole row object and other columns return
         // null.
         if (string.IsNullOrEmpty(propertyName))
         {
            if (column == 0) return item;
            return null;
         }
         var property = this.currencyManager.GetItemProperties().Find(propertyName, false);
         // An unknown property name yields null instead of throwing.
         if (property == null) return null;
         return property.GetValue(item);
      }

      /// <summary>
      /// Sets specified value and returns text representation of cell.
      /// </summary>
      /// <param name="row">Row of the data source.</param>
      /// <param name="column">Column index.</param>
      /// <param name="value">New value.</param>
      /// <returns>Text value of cell.</returns>
      internal string SetCellDataValue(int row, int column, object value)
      {
         ArgumentGuard.Assert(!(this.Items.Count == 0), ResourceStrings.Get(20100));
         ArgumentGuard.Range(row, 0, this.Items.Count - 1, "row");
         if (this.Columns.Count == 0) ArgumentGuard.IsEqual(column, 0, "column", ResourceStrings.Get(31039));
         else ArgumentGuard.Range(column, 0, this.Columns.Count - 1, "column");
         // Unlike GetCellDataValue, writing requires a bound source. The property comes from the
         // display members rather than ValueMember.
         if (this.currencyManager == null) throw new InvalidOperationException("BetterListView must be data bound.");
         var item = this.currencyManager.List[row];
         var properties = this.currencyManager.GetItemProperties();
         var datamember = this.bindingMemberInfos[column];
         var property = !string.IsNullOrEmpty(datamember.BindingField) ? properties.Find(datamember.BindingField, false) : null;
         if (property == null) throw new InvalidOperationException(string.Format("Data source doesn't have property {0}.", datamember.BindingField));
         property.SetValue(item, value);
         // The returned text is formatted from the value just written, using the same rules as
         // item creation.
         return this.FormatCellText(item, column, property);
      }

      /// <summary>
      /// Creates item from specified data source at specified index.
      /// When defining custom data source and overriding this method remember that <paramref name="currentDisplayMembers"/> can be shorter than number of columns.
      /// </summary>
      /// <param name="currentDataManager">Current data manager as returned by <see cref="CurrencyManager"/>.</param>
      /// <param name="currentDisplayMembers">Array of display members as returned by <see cref="CurrencyManager"/>.</param>
      /// <param name="index">Index to use.</param>
      /// <returns>Instance of item from specified <paramref name="currentDataManager"/>.</returns>
      protected virtual BetterListViewItem DataCreateItem(CurrencyManager currentDataManager, BindingMemberInfo[] currentDisplayMembers, int index)
      {
         var source = currentDataManager.List[index];
         var properties = currentDataManager.GetItemProperties();
         // collect subitem strings
         var values = new string[currentDisplayMembers.Length];
         // values follows the display members and may be shorter than the column count.
         for (var i = 0; i < currentDisplayMembers.Length; i++)
         {
            var dataMember = currentDisplayMembers[i];
            var property = !string.IsNullOrEmpty(dataMember.BindingField) ? properties.Find(dataMember.BindingField, false) : null;
            values[i] = this.FormatCellText(source, i, property);
         }
         return new BetterListViewItem(values);
      }

      /// <summary>
      /// Updates specified subitem to bound data source.
      /// </summary>
      /// <param name="currentDataManager">Current data manager as returned by <see cref="CurrencyManager"/>.</param>
      /// <param name="currentDisplayMembers">Array of display members as returned by <see cref="CurrencyManager"/>.</param>
      /// <param name="subItem">Subitem to update.</param>
      /// <exception cref="System.InvalidOperationException">Data source doesn't support this operation.</exception>
      protected virtual void DataUpdateSubItemToSource(CurrencyManager currentDataManager, BindingMemberInfo[] currentDisplayMembers, BetterListViewSubItem subItem)
      {
         try
         {
            // While set, the ListChanged raised by writing the value back makes ApplyListChange
            // return early, so the items aren't rebuilt in the middle of an edit.
            dataSyncInProgress = true;
            var displayMemberPropertyName = currentDisplayMembers[subItem.Index].BindingField;

            var propertyMode = !string.IsNullOrEmpty(displayMemberPropertyName);
            System.Type valueType;
            TypeConverter converter;
            PropertyDescriptor property;
            if (propertyMode)
            {
               property = currentDataManager.GetItemProperties().Find(displayMemberPropertyName, false);
               valueType = property.PropertyType;
               converter = property.Converter;
            }
            else
            {
               var item = currentDataManager.List[subItem.Item.Index];
               valueType = item.GetType();
               converter = TypeDescriptor.GetConverter(item);
               property = null;
            }
            if (converter == null)
               // conversion means two different things in this context:
               // value = valueType -> displayMember = converter.ConvertTo(value, typeof(string));
               // displayMember = typeof(string) -> value = converter.ConvertFrom(displayMember);
               throw new InvalidOperationException(string.Format("Format is undefined for type {0}.", valueType.FullName));
            try
            {
               if (propertyMode)
               {
                  // When the property's converter can't read a string, the edit is dropped without
                  // an error.
                  if (property.Converter != null && property.Converter.CanConvertFrom(typeof(string)))
                     property.SetValue(currentDataManager.List[subItem.Item.Index], property.Converter.ConvertFromString(subItem.Text));
               }
               else if (converter.CanConvertFrom(typeof(string)))
                  currentDataManager.List[subItem.Item.Index] = converter.ConvertFromString(subItem.Text);
            }
            catch (Exception ex)
            {
               // Any conversion or setter failure is rethrown as InvalidOperationException with
               // the original as the inner exception.
               throw new InvalidOperationException(string.Format("Cannot convert string {1} to type {0}.", valueType.FullName, subItem.Text), ex);
            }
         }
         finally
         {
            dataSyncInProgress = false;
         }
      }

      /// <summary>
      /// Overriden, see <see cref="Control.OnBindingContextChanged"/>.
      /// </summary>
      /// <param name="e">Event information.</param>
      protected override void OnBindingContextChanged(EventArgs e)
      {
         // The currency manager comes from the BindingContext, so a new context forces a full
         // rebind before the base raises the event.
         this.UpdateDataSource(this.dataSource, this.displayMemberInfo, true);
         base.OnBindingContextChanged(e);
      }

      private void UpdateDataSource(object new_dataSource, BindingMemberInfo new_displayMember, bool members_changed)
      {
         // disable binding has this highest priority
         if (this.bindingInProgress) return;
         var new_source_changed = !object.ReferenceEquals(this.dataSource, new_dataSource);
         // now check if member changed
         var is_different = false;
         var new_displayMembers = this.BuildDisplayMembers(new_displayMember);
         if (this.bindingMemberInfos.Length != new_displayMembers.Length) is_different = true;
         else
         {
            for (var i = 0; i < new_displayMembers.Length; i++)
            {
               if (this.bindingMemberInfos[i] != new_displayMembers[i])
               {
                 is_different = true;
                 break;
               }
            }
         }
         if (is_different) this.bindingMemberInfos = new_displayMembers;
         try
         {
            // Rebind only when forced by members_changed or when the source instance or any
            // display member differs.
            if (!(!members_changed && !new_source_changed && !is_different))
            {
               this.bindingInProgress = true;
               var oldList = this.currencyManager == null ? null : this.currencyManager.List;
               var oldDataAvailable = this.currencyManager != null;
               // Detach from the old source before dataSource is replaced, so handlers are removed
               // from the object they were added to.
               this.UnsubscribeSourceEvents();
               this.dataSource = new_dataSource;
               this.displayMemberInfo = new_displayMember;
               this.SubscribeSourceEvents();
               if (this.isBindingContextReady)
               {
                  // The manager is keyed by the source and the binding path of the first display
                  // member; a null source, DBNull or no BindingContext leaves the control unbound.
                  var new_manager = (new_dataSource != null && this.BindingContext != null && new_dataSource != DBNull.Value) ? (CurrencyManager)this.BindingContext[new_dataSource, this.bindingMemberInfos[0].BindingPath] : null;
                  // Handlers move only when the manager instance changes, so rebinding to the same
                  // manager doesn't subscribe twice.
                  if (!ReferenceEquals(this.currencyManager, new_manager))
                  {
                     if (this.currencyManager != null)
                     {
                        this.currencyManager.ListChanged -= this.OnDataListChanged;
                        this.currencyManager.PositionChanged -= this.OnDataPositionChanged;
                     }
                     this.currencyManager = new_manager;
                     if (this.currencyManager != null)
                     {
                        this.currencyManager.ListChanged += this.OnDataListChanged;
                        this.currencyManager.PositionChanged += this.OnDataPositionChanged;
                     }
                  }
                  if (this.currencyManager != null)
                  {
                     if (is_different || new_source_changed || members_changed)
                     {
                        // PropertyDescriptorChanged falls to the default branch of
                        // ApplyListChange, which rebuilds columns (when DataBindColumns) and all
                        // items.
                        if (is_different || new_source_changed || (members_changed && (oldList != currencyManager.List || oldDataAvailable)))
                           this.ApplyListChange(ListChangedType.PropertyDescriptorChanged, -1);
                     }
                  } 
               }
            }
            // These events are raised inside the try, so bindingInProgress is still set here and
            // any UpdateDataSource call from a handler returns at once.
            if (new_source_changed) OnDataSourceChanged(EventArgs.Empty);
            if (is_different) OnDisplayMemberChanged(EventArgs.Empty);
         }
         finally
         {
            this.bindingInProgress = false;
         }
      }

      private BindingMemberInfo[] BuildDisplayMembers(BindingMemberInfo userMember)
      {
         // Always at least one entry, so index 0 exists even with no columns. Three columns give
         // three entries and no columns give one.
         var displayMembers = new BindingMemberInfo[Math.Max(this.Columns.Count, 1)];
         // Column 0 falls back to the caller's member when there are no columns or the first
         // column has no DisplayMember.
         displayMembers[0] = this.Columns.Count == 0 ? userMember : string.IsNullOrEmpty(this.Columns[0].DisplayMember) ? userMember : this.Columns[0].DisplayMemberInfo;
         for (int i = 1; i < this.Columns.Count; i++)
            displayMembers[i] = this.Columns[i].DisplayMemberInfo;
         return displayMembers;
      }

      private void SubscribeSourceEvents()
      {
         if (this.dataSource is IComponent) ((IComponent)this.dataSource).Disposed += this.OnDataSourceDisposed;
         // An uninitialized source is bound again from OnDataSourceInitialized with
         // members_changed set, once it reports Initialized.
         if (this.dataSource is ISupportInitializeNotification && !((ISupportInitializeNotification)this.dataSource).IsInitialized)
         {
            ((ISupportInitializeNotification)this.dataSource).Initialized += this.OnDataSourceInitialized;
            this.isInitializedHandlerAdded = true;
         }
         this.isBindingContextReady = true;
      }
      private void UnsubscribeSourceEvents()
      {
         if (this.dataSource is IComponent) ((IComponent)this.dataSource).Disposed -= this.OnDataSourceDisposed;
         // Initialized is detached only when a pending subscription was recorded by
         // SubscribeSourceEvents.
         if (this.dataSource is ISupportInitializeNotification && this.isInitializedHandlerAdded)
         {
            ((ISupportInitializeNotification)this.dataSource).Initialized -= this.OnDataSourceInitialized;
            this.isBindingContextReady = false;
         }
      }
      private void ApplyListChange(ListChangedType changeType, int index)
      {
         if (this.dataSyncInProgress) return;
         if (this.currencyManager == null) return;
         switch (changeType)
         {
            case ListChangedType.Reset:
            // A move rebuilds every item rather than relocating one.
            case ListChangedType.ItemMoved:
               this.RebuildItemsFromData();
               break;
            case ListChangedType.ItemAdded:
               try
               {
                  this.Items.BeginInternalUpdate();
                  this.Items.Insert(index, this.DataCreateItem(this.currencyManager, this.bindingMemberInfos, index));
               }
               finally
               {
                  this.Items.EndInternalUpdate();
               }
               break;
            case ListChangedType.ItemChanged:
               try
               {
                  this.Items.BeginInternalUpdate();
                  // Out-of-range indices such as -1 are ignored rather than rebuilt.
                  if (index >= 0 && index < this.Items.Count) this.Items[index] = this.DataCreateItem(this.currencyManager, this.bindingMemberInfos, index);
               }
               finally
               {
                  this.Items.EndInternalUpdate();
               }
               break;
            case ListChangedType.ItemDeleted:
               try
               {
                  this.Items.BeginInternalUpdate();
                  if (index >= 0 && index < this.Items.Count) this.Items.RemoveAt(index);
               }
               finally
               { this.Items.EndInternalUpdate(); }
               break;
            default:
               try
               {
                  this.BeginUpdate();
                  if (DataBindColumns) this.RebuildColumnsFromData();
                  this.RebuildItemsFromData();
               }
               finally
               {
                  this.EndUpdate();
               }
               break;
         }
         // After any list change the selection is brought back to the current record when
         // DataBindPosition is set.
         if (DataBindPosition) this.SelectCurrentDataItem();
      }

      private void RebuildColumnsFromData()
      {
         if (this.dataSyncInProgress || this.currencyManager == null) return;
         try
         {
            // Set so that nested rebuild calls return early. It is cleared in finally, so
            // RebuildItemsFromData can run right after in ApplyListChange.
            this.dataSyncInProgress = true;
            this.BeginUpdate();
            this.Columns.BeginInternalUpdate();
            var newColumns = new BetterListViewColumnHeaderCollection();
            BetterListViewColumnHeader ch;
            // One column per item property: header text from DisplayName, DisplayMember and Name
            // from the property name.
            foreach (PropertyDescriptor property in this.currencyManager.GetItemProperties())
            {
               ch = new BetterListViewColumnHeader(property.DisplayName);
               ch.DisplayMember = property.Name;
               ch.Name = property.Name;
               newColumns.Add(ch);
            }
            this.Columns.Clear();
            this.Columns.AddRange(newColumns);
            // Display members follow the new columns, keeping the current first member as the
            // fallback for column 0.
            this.bindingMemberInfos = this.BuildDisplayMembers(this.bindingMemberInfos[0]);
         }
         finally
         {
            this.Columns.EndInternalUpdate();
            this.EndUpdate();
            this.dataSyncInProgress = false;
         }
      }

      private void RebuildItemsFromData()
      {
         if (this.dataSyncInProgress || this.currencyManager == null) return;
         try
         {
            this.BeginUpdate();
            this.Items.BeginInternalUpdate();
            // All items are created before the collection is touched, then swapped in with one
            // Clear and AddRange.
            var newItems = new BetterListViewItem[this.currencyManager.Count];
            for (int i = 0; i < this.currencyManager.Count; i++)
            {
               newItems[i] = this.DataCreateItem(this.currencyManager, this.bindingMemberInfos, i);
            }
            this.Items.Clear();
            this.Items.AddRange(newItems);
         }
         finally
         {
            this.Items.EndInternalUpdate();
            this.EndUpdate();
            this.dataSyncInProgress = false;
         }
      }

      /// <summary>
      /// Propagates changes in <see cref="Items"/> to the bound data source.
      /// </summary>
      /// <param name="info">Information about the change.</param>
      private void SyncItemChangesToData(BetterListViewElementCollectionChangeInfo info)
      {
         if (this.dataSyncInProgress) return;
         if (this.currencyManager == null) return;
         switch (info.ChangeType)
         {
            // Only removal and sorting of items are pushed back to the source; setting or adding
            // items while bound always throws.
            case BetterListViewElementCollectionChangeType.Set:
               throw new InvalidOperationException("Unsupported change (set).");
            case BetterListViewElementCollectionChangeType.Add:
               throw new InvalidOperationException("Unsupported change (add).");
            case BetterListViewElementCollectionChangeType.Remove:
               {
                  var indexes = new List<int>(info.Elements.Values);
                  indexes.Sort();
                  // Indices are removed from highest to lowest so earlier removals don't shift
                  // later ones. Removing 1 and 3 ascending would delete the old element 4 in place
                  // of 3.
                  // Set so that the ItemDeleted this raises doesn't remove a second item.
                  this.dataSyncInProgress = true;
                  try
                  {
                     for (int i = indexes.Count - 1; i >= 0; i--)
                        this.currencyManager.RemoveAt(indexes[i]);
                  }
                  finally { this.dataSyncInProgress = false; }
               }
               return;
            case BetterListViewElementCollectionChangeType.Sort:
               this.currencyManager.SuspendBinding();
               var currentposition = this.currencyManager.Position;
               // Map each element's old index (the pair's value) to its new index. For example, if
               // the element at 0 moved to 2 and the one at 2 moved to 0, then itemsList[2] takes
               // list[0] and itemsList[0] takes list[2]. Indices not in the map keep their
               // position.
               var newIndexByOldIndex = new Dictionary<int, int>();
               foreach (KeyValuePair<BetterListViewElementBase, int> pair in info.Elements)
               {
                  newIndexByOldIndex.Add(pair.Value, pair.Key.Index);
               }
               var list = this.currencyManager.List;
               var itemsList = new object[list.Count];
               for (var i = 0; i < list.Count; i++)
               {
                  if (newIndexByOldIndex.ContainsKey(i)) itemsList[newIndexByOldIndex[i]] = list[i];
                  else itemsList[i] = list[i];
               }
               // The new order is built in a separate array first and then copied back, because
               // writing into the list in place would overwrite elements not yet read.
               for (var i = 0; i < list.Count; i++)
                  list[i] = itemsList[i];
               // Move the current record along with its element so the position still points at
               // the same data object after the reorder.
               if (currentposition != -1 && newIndexByOldIndex.ContainsKey(currentposition)) this.currencyManager.Position = newIndexByOldIndex[currentposition];
               this.currencyManager.ResumeBinding();
               break;
         }
      }

      private void SelectCurrentDataItem()
      {
         if (!DataBindPosition) return;
         if (dataSyncInProgress || currencyManager == null) return;
         // Position -1 means there is no current record; the selection is left as it is.
         if (currencyManager.Position == -1) return; // don't re-set items in current manager.
         try
         {
            // Set so that the selection change below doesn't write back to Position through
            // SyncPositionFromItems.
            this.dataSyncInProgress = true;
            if (this.Items.Count == 0) return;
            // Clamped into the item range. Position 7 with 5 items selects index 4.
            var index = Math.Min(Math.Max(currencyManager.Position, 0), Items.Count - 1);
            var itemsToSelect = new BetterListViewItem[1] { this.Items[index] };
            var snapshot = new SelectionSnapshot(this.GetSelectedGroups(itemsToSelect), itemsToSelect, itemsToSelect[0]);
            this.SetFocusedElement(new SelectionTarget(itemsToSelect[0], 0), BetterListViewSelectionChangeMode.DataBinding);
            this.SetSelection(snapshot, BetterListViewSelectionChangeMode.DataBinding);
            EnsureVisible(itemsToSelect[0].Index);
         }
         finally { this.dataSyncInProgress = false; }
      }

      private void SyncPositionFromItems()
      {
         if (dataSyncInProgress || currencyManager == null) return;
         try
         {
            dataSyncInProgress = true;
            // The first selected index becomes the current record. It is written only when it
            // differs, to avoid a PositionChanged round trip.
            if (this.DataBindPosition && currencyManager != null && selectedIndices.Count != 0 && currencyManager.Position != selectedIndices[0])
               currencyManager.Position = selectedIndices[0];
         }
         finally { dataSyncInProgress = false; }
      }

      /// <summary>
      /// Gets string representation of a value from a specified property, it's set a data source.
      /// </summary>
      /// <param name="source">The item in the data source that is bound to this subitem.</param>
      /// <param name="index">Index of subitem.</param>
      /// <param name="property">Property of the data source to extract current value.</param>
      /// <returns>String representation of value.</returns>
      private string FormatCellText(object source, int index, PropertyDescriptor property)
      {
         // value = source[property.Name]
         // value = valueType -> displayMember = converter.ConvertTo(value, typeof(string));
         if (property != null)
         {
            var value = property.GetValue(source);
            var converter = property.Converter;
            // A null property value falls through to the rule below, so column 0 then shows the
            // whole row object's text rather than an empty string.
            if (value != null && converter != null) return converter.ConvertToString(value);
            if (value != null) return value.ToString();
         }
         // Without a usable property, column 0 shows the row object converted to text; every other
         // column is empty.
         if (index == 0) return TypeDescriptor.GetConverter(source).ConvertToString(source);
         return string.Empty;
      }

      private void OnDataSourceInitialized(object sender, EventArgs e)
      {
         this.UpdateDataSource(this.dataSource, this.bindingMemberInfos[0], true);
      }

      private void OnDataSourceDisposed(object sender, EventArgs e)
      {
         // A disposed source unbinds the control with an empty member.
         this.UpdateDataSource(null, new BindingMemberInfo(string.Empty), true);
      }

      private void OnDataListChanged(object sender, ListChangedEventArgs e)
      {
         this.ApplyListChange(e.ListChangedType, e.NewIndex);
      }

      private void OnDataPositionChanged(object sender, EventArgs e)
      {
         this.SelectCurrentDataItem();
      }

      /// <summary>
      /// Gets address to insert new item from location information.
      /// </summary>
      /// <param name="insertionLocation">Previously gathered <see cref="BetterListViewInsertionLocation"/>.</param>
      /// <returns>Address to use with <see cref="BetterListViewItemCollection.InsertAt"/> or <see langword="null"/> if drop location is <see cref="BetterListViewInsertionLocation.Empty"/>.</returns>
      public BetterListViewAddress GetAddressFromLocation(BetterListViewInsertionLocation insertionLocation)
      {
         if (insertionLocation.IsEmpty) return null;
         if (insertionLocation.Address.IsGroup)
         {
            // dropping on a group
            var group = this.GetGroupByAddress(insertionLocation.Address, true);
            if (group != null)
            {
               // A drop on a group inserts before the group's first item, or at the group itself
               // when it is empty.
               var items = group.GetItems(this);
               if (items.Count != 0) return items[0].Address;
               return group.Address;
            }
            return null;
         }
         switch (insertionLocation.DropPart)
         {
            case BetterListViewDropPart.Before:
               // dropping before item
               return insertionLocation.Address;
            case BetterListViewDropPart.After:
            {
                  // dropping after item
                  var item = this.GetItemFromAddress(insertionLocation.Address);
                  if (item == null) return null;
                  // Level -1 means no level was chosen. Otherwise climb to the requested level: an
                  // item at level 2 with level 0 requested climbs two parents.
                  if (insertionLocation.Level != -1)
                     while (insertionLocation.Level < item.Level) item = item.ParentItem;
                  // Insert after the item in its parent's children, or among the top-level items
                  // of its group.
                  if (item.ParentItem == null) return new BetterListViewAddress(item.Index + 1, item.Group == null ? null : item.Group.Address);
                  return new BetterListViewAddress(item.Index + 1, item.ParentItem.Address);
            }
            // Inside means index 0 under the target, that is, as its first child.
            case BetterListViewDropPart.Inside: return new BetterListViewAddress(0, insertionLocation.Address);
            case BetterListViewDropPart.On: return insertionLocation.Address;
            default: throw new ApplicationException("Unsupported drop part: " + insertionLocation.DropPart);
         }
      }

      /// <summary>
      /// Gets group from its address.
      /// </summary>
      /// <param name="address">Address of group.</param>
      /// <returns>Group at <paramref name="address"/> if it exists; otherwise, <see langword="null"/>.</returns>
      /// <exception cref="System.ArgumentNullException"><paramref name="address"/> is a null reference.</exception>
      /// <seealso cref="BetterListViewGroup.Address"/>
      public BetterListViewGroup GetGroupFromAddress(BetterListViewAddress address)
      {
         ArgumentGuard.NotNull(address, "address");
         return this.GetGroupByAddress(address, false);
      }

      /// <summary>
      /// Gets item from its address.
      /// </summary>
      /// <param name="address">Address of item.</param>
      /// <returns>Item at <paramref name="address"/> if it exists; otherwise, <see langword="null"/>.</returns>
      /// <exception cref="System.ArgumentNullException"><paramref name="address"/> is a null reference.</exception>
      /// <seealso cref="BetterListViewItem.Address"/>
      public BetterListViewItem GetItemFromAddress(BetterListViewAddress address)
      {
         ArgumentGuard.NotNull(address, "address");
         if (address.IsGroup) return null;
         int index;
         Stack<int> subindexes;
         address.Decompose(out index, out subindexes);
         // The first popped index selects a top-level item and each further pop selects a child
         // one level down. Any index out of range yields null.
         index = subindexes.Pop();
         if (index < 0 || index >= this.Items.Count) return null;
         var item = this.Items[index];
         while (subindexes.Count != 0)
         {
            index = subindexes.Pop();
            if (index < 0 || index >= item.ChildItems.Count) return null;
            item = item.ChildItems[index];
         }
         return item;
      }
      /// <summary>
      /// Gets information about possible item or group you would drop over.
      /// </summary>
      /// <param name="x">Screen-based X coordinate of your mouse.</param>
      /// <param name="y">Screen-based Y coordinate of your mouse.</param>
      /// <param name="insertionEffect">Whether to detect an insertion position relative to the item; otherwise, only the item under the mouse is returned.</param>
      /// <returns>Drop information.</returns>
      public BetterListViewInsertionLocation GetDropInfo(int x, int y, bool insertionEffect)
      {
         // x and y are screen coordinates; hit testing needs client coordinates.
         var position = this.PointToClient(new Point(x, y));
         var group = this.GetGroupAt(position);
         if (group != null)
         {
            // dropping on a group
            var items = group.GetItems(this);
            // An expanded group with items takes the drop before its first item at level 0;
            // otherwise the drop goes inside the group.
            if (group.IsExpanded && items.Count != 0) return new BetterListViewInsertionLocation(items[0].Address, BetterListViewDropPart.Before, 0);
            return new BetterListViewInsertionLocation(group.Address, BetterListViewDropPart.Inside);
         }
         var directionvertical = this.LayoutItemsCurrent.DirectionVertical;
         BetterListViewItem item;
         BetterListViewHitPart hitPart;
         if (insertionEffect)
         {
            this.HitTestItem(position, true, true, out item, out hitPart);
            if (item != null)
            {
               if (this.View == BetterListViewView.Details)
               {
                  // we're the only viewtype that display child items, detect if last child item was put into horizontal space of parent item:
                  var offset = this.ContentOffset;
                  var bounds = (BetterListViewItemBounds)((IBetterListViewLayoutElementDisplayable)item).LayoutBounds.Clone();
                  bounds.Offset(offset);
                  // Only the last item of its owning collection can take a drop meant for an
                  // ancestor level.
                  if (item.ParentItem != null && item.Index == ((ICollection)item.OwnerCollection).Count - 1)
                  { // it's last child item
                     if (position.X < bounds.BoundsOuterExtended.Left && (hitPart & BetterListViewHitPart.Bottom) == BetterListViewHitPart.Bottom)
                     {
                        var dropPart = BetterListViewDropPart.After;
                        var level = item.Level;
                        var parent = item; // initial level of parent item is one level less than current item
                        // Walk up through the ancestors while the pointer stays left of their
                        // bounds, lowering the level each step. The result is an After drop at
                        // that level, which GetAddressFromLocation climbs to.
                        do
                        {
                           level--;
                           parent = parent.ParentItem;
                           bounds = (BetterListViewItemBounds)((IBetterListViewLayoutElementDisplayable)parent).LayoutBounds.Clone();
                           bounds.Offset(offset);
                        } while (position.X < bounds.BoundsOuterExtended.Left && level > 0);
                        return new BetterListViewInsertionLocation(item.Address, dropPart, level);
                     }
                  }
                  // normal detection of hit part
                  var flag = directionvertical ? (hitPart & BetterListViewHitPart.VCenter) == BetterListViewHitPart.VCenter : (hitPart & BetterListViewHitPart.HCenter) == BetterListViewHitPart.HCenter;
                  // also check, even if flag is true, whether we are on the horizontal part of parent item:
                  flag &= position.X >= bounds.BoundsOuterExtended.Left;
                  if (flag && item.AllowSelectChildItems)
                  {
                     // we are going Inside, but there might be multiple levels for which we could be inside, so find level at which we arelanding
                     if (item.ChildItems.Count != 0 && !item.IsExpanded || item.ChildItems.Count == 0 && (this.ItemReorderOptions & BetterListViewItemReorderOptions.AllowCreateChild) == BetterListViewItemReorderOptions.AllowCreateChild)
                        return new BetterListViewInsertionLocation(item.Address, BetterListViewDropPart.Inside, item.Level);
                     if (item.ChildItems.Count != 0 && item.IsExpanded)
                        return new BetterListViewInsertionLocation(item.ChildItems[0].Address, BetterListViewDropPart.Before, item.ChildItems[0].Level);
                  }
               }
               return new BetterListViewInsertionLocation(item.Address, this.GetDropPart(directionvertical, hitPart), item.Level);
            }
         }
         else
         {
            // Without the insertion effect only the item under the pointer is reported, with the
            // On part.
            this.GetItemAt(position, out item, out hitPart);
            if (item != null) return new BetterListViewInsertionLocation(item.Address, BetterListViewDropPart.On, item.Level);
         }
         return BetterListViewInsertionLocation.Empty;
      }
   }
}
