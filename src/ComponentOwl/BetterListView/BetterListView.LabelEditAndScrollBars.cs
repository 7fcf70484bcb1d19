using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView {
  /// <summary>
  /// BetterListView is an advanced list view control that extends features of standard .NET <see cref="ListView"/>.
  /// </summary>
  public partial class BetterListView : BetterListViewBase, IEnumerable<BetterListViewItem> {
    //
    // METHODS
    //

    private Boolean EndLabelEdit( Boolean forceEnd, Boolean accept ) {
      // If the timer is still running, the edit was scheduled but not yet started. Stopping it
      // keeps BeginLabelEdit from running after the edit has ended.
      Boolean shouldTerminateEdit = labelEditTimer.Enabled;

      if( shouldTerminateEdit ) {
        labelEditTimer.Stop();
      }

      if( SelectionState.State == BetterListViewState.LabelEditInit || SelectionState.State == BetterListViewState.LabelEdit ) {
        InteractionState stateInfoEdit = SelectionState;
        EditContext itemEdit = stateInfoEdit.ItemEdit;
        IBetterListViewEmbeddedControl embeddedControl = itemEdit.EmbeddedControl;
        IBetterListViewEmbeddedControlExtended embeddedControlExt = itemEdit.EmbeddedControl as IBetterListViewEmbeddedControlExtended;

        // Only a running edit (not LabelEditInit) that is not forced can be vetoed by an extended
        // embedded control. On veto the method returns false and leaves the state, timer aside,
        // untouched.
        if( SelectionState.State == BetterListViewState.LabelEdit && !forceEnd && embeddedControlExt != null ) {
          Boolean canEnd = embeddedControlExt.RequestEndEdit();
          if( !canEnd ) {
            return false;
          }
        }

        // Reset state info.
        stateInfoEdit.State = BetterListViewState.Normal;
        // State is reset before any event is raised or the control is removed. Handlers that end
        // editing only while the state is LabelEdit, such as OnEmbeddedControlLostFocus, then do nothing if
        // focus leaves the editor during the steps below.
        stateInfoEdit.ItemEdit = EditContext.Empty;

        if( embeddedControl != null ) {
          try {
            BeginUpdate();

            // If edited item is displayed in item area currently...
            Boolean isDisplayed = object.ReferenceEquals( itemEdit.SubItem.ListView, this );
            if( isDisplayed ) {
              // ...reset its state.
              ((IBetterListViewStateElement)itemEdit.SubItem.Item).SetState( BetterListViewElementState.ClearDirty );
            }

            Invalidate( BetterListViewInvalidationLevel.MeasureElements, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw );
            SetSelectionState( stateInfoEdit );

            BetterListViewLabelEditCancelEventArgs labelEditArgs = new BetterListViewLabelEditCancelEventArgs( !accept, itemEdit.EmbeddedControl.LabelText, itemEdit.SubItem );
            // Event has to be raised before control is removed, because handler might event need the control instance or e.g. IME state.
            OnAfterLabelEditCancel( labelEditArgs );

            // Checked again because OnAfterLabelEditCancel handlers may have removed the item from
            // this list while handling the event.
            isDisplayed = object.ReferenceEquals( itemEdit.SubItem.ListView, this );

            int itemIndex = 0;
            int columnIndex = 0;

            if( isDisplayed ) {
              // Sorting is held so that SetData cannot reorder items. The item and column indices
              // captured next then still point at the edited cell when it is looked up again.
              SuspendSort();

              itemIndex = itemEdit.SubItem.Item.Index;
              columnIndex = itemEdit.SubItem.Index;

              // If edit end was not canceled, set the data.
              if( !labelEditArgs.CancelEdit ) {
                embeddedControl.SetData( itemEdit.SubItem, labelEditArgs.Label );

                // When label edit ends, resolve valid instance of itemEdit.Item to compute index of the item that was changed.
                if( itemIndex < Items.Count ) {
                  BetterListViewItem item = Items[itemIndex];

                  if( columnIndex < item.SubItems.Count ) {
                    itemEdit.SubItem = (BetterListViewSubItem)item.SubItems[columnIndex];
                  } else {
                    itemEdit.SubItem = null;
                  }
                } else {
                  itemEdit.SubItem = null;
                }
              }

              // Raise special event for built-in custom controls.
              if( (columnIndex == 0 && LabelEditModeItems == BetterListViewLabelEditMode.CustomControl) || (columnIndex != 0 && LabelEditModeSubItems == BetterListViewLabelEditMode.CustomControl) ) {
                OnAfterLabelEditEmbeddedControl( new BetterListViewAfterLabelEditEmbeddedControlEventArgs(
                  labelEditArgs.CancelEdit,
                  labelEditArgs.Label,
                  itemEdit.SubItem,
                  itemEdit.EmbeddedControl
                ) );
              }
            }

            // Raise event before ResumeSort() to avoid any item changes made by user after sort invalidation.
            OnAfterLabelEdit( labelEditArgs );

            // Remove control and unsubscribe events.
            Control editorControl = (Control)itemEdit.EmbeddedControl;
            // The list takes back the focus that the editor held; focus moved elsewhere stays there.
            Boolean editorFocused = editorControl.ContainsFocus;
            // The control is detached and unsubscribed before Dispose, so its handlers no longer
            // reach this list while it is torn down.
            Controls.Remove( editorControl );
            editorControl.Leave -= onEmbeddedControlLeave;
            editorControl.LostFocus -= onEmbeddedControlLostFocus;
            itemEdit.EmbeddedControl.RequestAccept -= onEmbeddedRequestAccept;
            itemEdit.EmbeddedControl.RequestCancel -= onEmbeddedRequestCancel;
            // Dispose the control.
            editorControl.Dispose();
            if( editorFocused ) {
              Focus();
            }

            if( isDisplayed ) {
              // Sorting is resumed only on the path that suspended it. The argument is true
              // exactly when the edited column is not in sortList.
              ResumeSort( !sortList.Contains( columnIndex ) );
            }
          } finally {
            // EndUpdate runs in finally so that BeginUpdate stays balanced even when an event
            // handler throws.
            EndUpdate( true );
          }
        } else {
          // Remove state from item that is no longer displayed in item area.
          ((IBetterListViewStateElement)itemEdit.SubItem.Item).SetState( BetterListViewElementState.ClearDirty );

          Invalidate( BetterListViewInvalidationLevel.MeasureElements, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw );
          SetSelectionState( stateInfoEdit );
        }

        RefreshView();
      }

      return true;
    }

    private void OnLabelEditTimerTick( Object sender, EventArgs e ) {
      // The timer acts as a one-shot delay, so it is stopped before the edit begins.
      labelEditTimer.Stop();
      BeginLabelEdit();
    }



    private void BeginLabelEdit() {
      InteractionState stateInfoEdit = SelectionState;
      EditContext itemEdit = stateInfoEdit.ItemEdit;
      BetterListViewSubItem subItem = itemEdit.SubItem;

      // (1) Compute edit activation area of the edited sub-item.
      if( TryGetSubItemBounds( subItem, out Rectangle rectangleEditActivationText, out Rectangle rectangleEditActivationCell ) ) {
        // (2) Before label edit allow event handler to cancel the edit and to change label text.
        BetterListViewLabelEditCancelEventArgs args = new BetterListViewLabelEditCancelEventArgs( false, itemEdit.SubItem.Text, itemEdit.SubItem );
        OnBeforeLabelEdit( args );

        if( args.CancelEdit ) {
          FinishLabelEdit( true );
          return;
        }

        // (3) Determine embedded control alignment.
        ContentAlignment controlAlignment;
        // Default alignment is resolved from the current item layout before being mapped to a
        // top-row ContentAlignment.
        TextAlignmentHorizontal labelAlignmentHorizontal = subItem.AlignHorizontal == TextAlignmentHorizontal.Default ? LayoutItemsCurrent.DefaultTextAlignmentHorizontal : subItem.AlignHorizontal;
        if( labelAlignmentHorizontal == TextAlignmentHorizontal.Center ) {
          controlAlignment = ContentAlignment.TopCenter;
        } else if( labelAlignmentHorizontal == TextAlignmentHorizontal.Right ) {
          controlAlignment = ContentAlignment.TopRight;
        } else {
          controlAlignment = ContentAlignment.TopLeft;
        }

        // (4) Raise event for custom embedded controller provider.
        BetterListViewEmbeddedControlPlacement embeddedControlPlacement = new BetterListViewEmbeddedControlPlacement( rectangleEditActivationText, rectangleEditActivationCell, true, controlAlignment );
        BetterListViewRequestEmbeddedControlEventArgs requestArgs = new BetterListViewRequestEmbeddedControlEventArgs( subItem, embeddedControlPlacement );
        IBetterListViewEmbeddedControl embeddedControl = OnRequestEmbeddedControl( requestArgs );
        // A null control means no editor is provided, and the edit is finished instead of started.
        if( embeddedControl == null ) {
          FinishLabelEdit( true );
          return;
        }

        // Non-caught exception here means invalid control type.
        ArgumentGuard.IsOfType( embeddedControl, new Type[] { typeof( Control ) }, "Invalid type of created embedded control -- must be of instance of System.Windows.Forms.Control." );

        // (5) Control/editor activation.
        embeddedControl.SetSize( subItem, requestArgs.ControlPlacement );
        Control control = (Control)embeddedControl;

        control.Leave += onEmbeddedControlLeave;
        control.LostFocus += onEmbeddedControlLostFocus;
        embeddedControl.RequestAccept += onEmbeddedRequestAccept;
        embeddedControl.RequestCancel += onEmbeddedRequestCancel;

        // The control is kept hidden and behind other children until it is placed, so it is never
        // shown at its initial location.
        control.Hide();
        control.Parent = this;
        control.SendToBack();

        // args.Label carries the text that a BeforeLabelEdit handler may have replaced.
        embeddedControl.GetData( subItem, args.Label );

        // Determine horizontal adjustment of editcontrol when text alignment within item cell is used.
        Int32 adjustControlX = 0;
        Int32 adjustControlY = 0;
        // Alignment is read from requestArgs, whose placement the RequestEmbeddedControl handler may
        // have changed. Any of the nine ContentAlignment values can therefore arrive here.
        if( requestArgs.ControlPlacement.Alignment == ContentAlignment.TopLeft || requestArgs.ControlPlacement.Alignment == ContentAlignment.MiddleLeft || requestArgs.ControlPlacement.Alignment == ContentAlignment.BottomLeft ) {
          adjustControlX = 0;
        } else if( requestArgs.ControlPlacement.Alignment == ContentAlignment.TopCenter || requestArgs.ControlPlacement.Alignment == ContentAlignment.MiddleCenter || requestArgs.ControlPlacement.Alignment == ContentAlignment.BottomCenter ) {
          // Centres the control in the placement bounds. Bounds width 100 and control width 60
          // give 20; a control wider than the bounds gives a negative shift.
          adjustControlX = (requestArgs.ControlPlacement.Bounds.Width - control.Width) / 2;
        } else if( requestArgs.ControlPlacement.Alignment == ContentAlignment.TopRight || requestArgs.ControlPlacement.Alignment == ContentAlignment.MiddleRight || requestArgs.ControlPlacement.Alignment == ContentAlignment.BottomRight ) {
          adjustControlX = requestArgs.ControlPlacement.Bounds.Width - control.Width;
        }

        // Determine vertical adjustment of editcontrol.
        if( requestArgs.ControlPlacement.Alignment == ContentAlignment.TopLeft || requestArgs.ControlPlacement.Alignment == ContentAlignment.TopCenter || requestArgs.ControlPlacement.Alignment == ContentAlignment.TopRight ) {
          adjustControlY = 0;
        } else if( requestArgs.ControlPlacement.Alignment == ContentAlignment.MiddleLeft || requestArgs.ControlPlacement.Alignment == ContentAlignment.MiddleCenter || requestArgs.ControlPlacement.Alignment == ContentAlignment.MiddleRight ) {
          adjustControlY = (requestArgs.ControlPlacement.Bounds.Height - control.Height) / 2;
        } else if( requestArgs.ControlPlacement.Alignment == ContentAlignment.BottomLeft || requestArgs.ControlPlacement.Alignment == ContentAlignment.BottomCenter || requestArgs.ControlPlacement.Alignment == ContentAlignment.BottomRight ) {
          adjustControlY = requestArgs.ControlPlacement.Bounds.Height - control.Height;
        }

        // Be sure the whole editor will be visible.
        EnsureVisible( new Rectangle( requestArgs.ControlPlacement.Bounds.Left + adjustControlX, requestArgs.ControlPlacement.Bounds.Top + adjustControlY, control.Width, control.Height ) );

        // Scrolling may have changed the layout, therefore the bounds are computed again and the
        // editor moves as far as the cell did.
        Rectangle rectangleEditActivationCellOld = rectangleEditActivationCell;
        if( !TryGetSubItemBounds( itemEdit.SubItem, out rectangleEditActivationText, out rectangleEditActivationCell ) ) {
          return;
        }
        adjustControlX += rectangleEditActivationCell.Left - rectangleEditActivationCellOld.Left;
        adjustControlY += rectangleEditActivationCell.Top - rectangleEditActivationCellOld.Top;

        Rectangle boundsClient = BoundsContent;

        // Ensure control is located within the list and has final location.
        control.Location = new Point( Math.Max( Math.Min( requestArgs.ControlPlacement.Bounds.Left + adjustControlX, boundsClient.Right - control.Width ), boundsClient.Left ), Math.Max( Math.Min( requestArgs.ControlPlacement.Bounds.Top + adjustControlY, boundsClient.Bottom - control.Height ), boundsClient.Top ) );

        // Prepare edit info.
        itemEdit.SubItem = subItem;
        itemEdit.EmbeddedControl = embeddedControl;

        // The state becomes LabelEdit only after the control is placed. Handlers that act only in
        // LabelEdit ignore focus changes that happen during setup.
        stateInfoEdit.State = BetterListViewState.LabelEdit;
        stateInfoEdit.ItemEdit = itemEdit;
        RefreshView();

        // The control is shown before Focus, because a hidden WinForms control cannot take focus.
        control.Show();
        control.Focus();

        SetSelectionState( stateInfoEdit );
      }
    }



    /// <summary>
    /// Computes text and cell bounds of the given sub-item in client coordinates.
    /// </summary>
    private Boolean TryGetSubItemBounds( BetterListViewSubItem subItem, out Rectangle boundsText, out Rectangle boundsCell ) {
      // Both failure paths end the edit before returning false, so callers only need to stop.
      if( subItem.Item == null ) {
        // Sub-item does not belong to any item, so there is nothing to be edited.
        FinishLabelEdit( false );
        boundsText = Rectangle.Empty;
        boundsCell = Rectangle.Empty;
        return false;
      }

      BetterListViewItem itemOfSubItem = subItem.Item;

      // Item must be alive and lie within the displayed range.
      if( !((IBetterListViewStateElement)itemOfSubItem).IsAlive || (((IBetterListViewLayoutElementDisplayable)itemOfSubItem).LayoutIndex < itemRange.Start) || (((IBetterListViewLayoutElementDisplayable)itemOfSubItem).LayoutIndex > itemRange.End) ) {
        FinishLabelEdit( true );

        boundsText = Rectangle.Empty;
        boundsCell = Rectangle.Empty;
        return false;
      }

      // Layout bounds are shifted by ContentOffset to turn them into client coordinates.
      Point ptOffset = ContentOffset;
      BetterListViewItemBounds itemBounds = (BetterListViewItemBounds)((IBetterListViewLayoutElementDisplayable)itemOfSubItem).LayoutBounds;
      // subItem.Index must be within the item's SubItemBounds.
      BetterListViewSubItemBounds subItemBounds = itemBounds.SubItemBounds[subItem.Index];

      boundsText = new Rectangle( subItemBounds.BoundsText.Left + ptOffset.X, subItemBounds.BoundsText.Top + ptOffset.Y, subItemBounds.BoundsText.Width, subItemBounds.BoundsText.Height );
      boundsCell = new Rectangle( subItemBounds.BoundsCell.Left + ptOffset.X, subItemBounds.BoundsCell.Top + ptOffset.Y, subItemBounds.BoundsCell.Width, subItemBounds.BoundsCell.Height );
      return true;
    }



    private void OnEmbeddedControlLeave( Object sender, EventArgs e ) {
      FinishLabelEdit( false );
    }



    private void OnEmbeddedControlLostFocus( Object sender, EventArgs e ) {
      // Only a running edit is finished. Leaving during LabelEditInit has no effect.
      if( SelectionState.State == BetterListViewState.LabelEdit ) {
        FinishLabelEdit( false );
      }
    }



    private void OnEmbeddedAcceptRequested( Object sender, EventArgs e ) {
      // Forced end: the extended control's RequestEndEdit veto is not consulted.
      EndLabelEdit( true, true );
    }



    private void OnEmbeddedCancelRequested( Object sender, EventArgs e ) {
      EndLabelEdit( true, false );
    }



    /// <summary>
    /// Lays out groups and items within the content area and updates bounds and ranges of scroll bars.
    /// </summary>
    private void UpdateScrollBars() {
      Size size = BoundsContent.Size;
      Size layoutSize;

      // In Details view, the layout spans at least the whole width of column headers.
      if( View == BetterListViewView.Details && columnHeaders.Count != 0 ) {
        // The right edge of the last column header is the total header width. Content narrower
        // than the headers is laid out at the header width.
        layoutSize = new Size( Math.Max( ((IBetterListViewLayoutElementDisplayable)columnHeaders[columnHeaders.Count - 1]).LayoutBounds.BoundsOuter.Right, size.Width ), size.Height );
      } else {
        layoutSize = size;
      }

      #region Layout groups and items.

      // A zero or negative size would give no valid layout, so group bounds are left as they are.
      if( layoutSize.Width > 0 && layoutSize.Height > 0 ) {
        LayoutGroupsCurrent.UpdateHeaderVisibility( groups, layoutSize, CachedGraphics, ImageListGroups, ShowGroupExpandButtons, ShowDefaultGroupHeader ? null : defaultGroup );
      }
      if( ShowGroups && groups.Count != 0 && !layoutMetrics.ForceSinglePage ) {
        contentExtent = LayoutGroupsCurrent.LayoutGroups( groups, 0, groups.Count - 1, layoutMetrics.PageSize );
      } else if( visibleItems.Count != 0 && !layoutMetrics.ForceSinglePage ) {
        // Create faked empty layout for header.
        ((IBetterListViewLayoutElementDisplayable)groups[0]).LayoutBounds.Reset();
        // Layout items without group headers.
        LayoutExtent itemsExtent = LayoutItemsCurrent.LayoutItems( visibleItems, 0, visibleItems.Count - 1, layoutMetrics.PageSize );
        contentExtent = new LayoutExtent( 1, itemsExtent.Width, itemsExtent.Height );

        // Setup faked header.
        BetterListViewGroup fakedDefaultGroupHeader = groups[0];
        fakedDefaultGroupHeader.ItemsExtent = itemsExtent;
        ((IBetterListViewLayoutElementDisplayable)fakedDefaultGroupHeader).LayoutBounds.BoundsSpacing = new Rectangle( 0, 0, itemsExtent.Width, itemsExtent.Height );
      } else {
        contentExtent = LayoutExtent.Empty;
      }

      #endregion

      if( (columnHeaders.Count != 0 || visibleItems.Count != 0 || groups.Count != 0) && layoutMetrics.PageSize.Width > 0 && layoutMetrics.PageSize.Height > 0 ) {
        Int32 layoutWidthMax = 0;
        Int32 layoutHeightMax = 0;

        if( columnHeaders.Count != 0 ) {
          // Scrollable distance is the extent beyond one page. Content 1000 high with a 300 page
          // gives 700; content smaller than the page gives 0.
          layoutWidthMax = Math.Max( layoutWidthMax, columnsExtent.Width - layoutMetrics.PageSize.Width );
          layoutHeightMax = Math.Max( layoutHeightMax, columnsExtent.Height - layoutMetrics.PageSize.Height );
        }
        if( groups.Count != 0 ) {
          layoutWidthMax = Math.Max( layoutWidthMax, contentExtent.Width - layoutMetrics.PageSize.Width );
          layoutHeightMax = Math.Max( layoutHeightMax, contentExtent.Height - layoutMetrics.PageSize.Height );
        }

        // Resize scroll bars to contain whole region currently set to virtual page size.
        try {
          BeginUpdate();

          //
          // Scroll bars position
          //

          Rectangle innerClient = ClientRectangleInner;

          // Horizontal scroll bar.
          if( HScrollBarVisible ) {
            HScrollBar.Bounds = new Rectangle( innerClient.Left, innerClient.Bottom - HScrollBarHeight, VScrollBarVisible ? innerClient.Right - VScrollBarWidth : innerClient.Width, HScrollBarHeight );

            // Prepare convenient variables.
            Int32 oldValue = HScrollBar.Value;
            Int32 largeChange = layoutMetrics.PageSize.Width;

            // The page is reduced by the other scroll bar only while it is larger than that bar,
            // so LargeChange stays positive.
            if( VScrollBarVisible && largeChange > VScrollBarWidth ) {
              largeChange -= VScrollBarWidth;
            }

            // We don't want scroll bar to have last possible value == Maximum.
            HScrollBar.Maximum = layoutWidthMax + largeChange - 1;

            // Update other values.
            HScrollBar.SmallChange = LayoutItemsCurrent.DirectionVertical && LayoutItemsCurrent.OrientationVertical ? minimumItemSize.Height : minimumItemSize.Width;
            HScrollBar.LargeChange = largeChange;
            // The old position is clamped into the new range. With the numbers above, an old value
            // of 850 becomes 700.
            HScrollBar.Value = Math.Min( Math.Max( oldValue, HScrollBar.Minimum ), HScrollBar.Maximum - HScrollBar.LargeChange + 1 );

            // Raise an event.
            OnHScrollPropertiesChanged( new BetterListViewScrollPropertiesChangedEventArgs( HScrollProperties ) );
          }

          // Vertical scroll bar.
          if( VScrollBarVisible ) {
            VScrollBar.Bounds = new Rectangle( innerClient.Right - VScrollBarWidth, innerClient.Top, VScrollBarWidth, HScrollBarVisible ? innerClient.Bottom - HScrollBarHeight : innerClient.Height );

            // Prepare convenient variables.
            Int32 oldValue = VScrollBar.Value;
            Int32 largeChange = layoutMetrics.PageSize.Height;

            if( HScrollBarVisible && largeChange > HScrollBarHeight ) {
              largeChange -= HScrollBarHeight;
            }

            // We don't want scroll bar to have last possible value == Maximum.
            VScrollBar.Maximum = layoutHeightMax + largeChange - 1;

            // Update other values.
            VScrollBar.SmallChange = !LayoutItemsCurrent.DirectionVertical && !LayoutItemsCurrent.OrientationVertical ? minimumItemSize.Width : minimumItemSize.Height;
            VScrollBar.LargeChange = largeChange;
            VScrollBar.Value = Math.Min( Math.Max( oldValue, VScrollBar.Minimum ), VScrollBar.Maximum - VScrollBar.LargeChange + 1 );

            // Raise an event.
            OnVScrollPropertiesChanged( new BetterListViewScrollPropertiesChangedEventArgs( VScrollProperties ) );
          }
        } finally {
          EndUpdate( true );
        }
      } else { // If there is nothing to display or size of control was too small to even fit inner borders, hide scroll bars.
        // Also reached when the page has no area, so the bars never get a range computed from a
        // zero page.
        HScrollBarVisible = false;
        VScrollBarVisible = false;
      }
    }



    /// <summary>
    /// Computes the space (defined by list view inner client bounds) available for content.
    /// </summary>
    /// <param name="widthExceeded">Specifies, whether content width exceeds the available width.</param>
    /// <param name="heightExceeded">Specifies, whether content height exceeds the available height.</param>
    protected override Rectangle GetContentBounds( Boolean widthExceeded, Boolean heightExceeded ) {
      Rectangle retVal = ClientRectangleInner;
      Int32 top = retVal.Top;
      Int32 contentWidth = retVal.Width;
      Int32 contentHeight = retVal.Height;

      // Subtract space occupied by column headers.
      if( columnHeaders.Count != 0 ) {
        top += columnsExtent.Height;
        contentHeight -= columnsExtent.Height;
      }

      // With ShowIfNeeded the flags decide. A 300 px high area with a 20 px horizontal bar leaves
      // 280 once width is exceeded.
      if( HScrollBarDisplayMode == BetterListViewScrollBarDisplayMode.ShowAlways || (HScrollBarDisplayMode == BetterListViewScrollBarDisplayMode.ShowIfNeeded && widthExceeded == true) ) {
        contentHeight -= HScrollBarHeight;
      }

      if( VScrollBarDisplayMode == BetterListViewScrollBarDisplayMode.ShowAlways || ( VScrollBarDisplayMode == BetterListViewScrollBarDisplayMode.ShowIfNeeded && heightExceeded == true) ) {
        contentWidth -= VScrollBarWidth;
      }

      // Return final layout size.
      return new Rectangle( retVal.Left, top, Math.Max( contentWidth, 0 ), Math.Max( contentHeight, 0 ) );
    }



    protected override void OnResize( EventArgs eventArgs ) {
      BetterListViewLayoutItems layoutItems = LayoutItemsCurrent;
      if( layoutItems != null && ClientSizeInner.Width > 0 && ClientSizeInner.Height > 0 ) {
        if( CachedGraphics == null ) {
          base.OnResize( eventArgs );
          return;
        }

        try {
          BeginUpdate();

          // Focus is restored afterwards in case relayout moved it away from the list.
          Boolean focused = this.Focused;
          BetterListViewInvalidationInfo info = layoutItems.InvalidationInfo;
          BetterListViewInvalidationInfo infoNew = LayoutGroupsCurrent.InvalidationInfoRedirect( info );
          // The new level is at least ElementBounds and depends on the enum's numeric order. A
          // resize therefore always recomputes element bounds.
          BetterListViewInvalidationLevel levelNew = (BetterListViewInvalidationLevel)Math.Max( Math.Max( (Int32)info.Level, (Int32)infoNew.Level ), (Int32)BetterListViewInvalidationLevel.ElementBounds );
          // MeasureElementSelf is cleared from both sources, so a resize never remeasures elements
          // themselves.
          BetterListViewInvalidationFlags flagsNew = ( info.Flags & (~BetterListViewInvalidationFlags.MeasureElementSelf) ) | ( infoNew.Flags & (~BetterListViewInvalidationFlags.MeasureElementSelf) );

          // From ContentBounds upward, every group and item is marked clean before the whole
          // layout is rebuilt.
          if( levelNew >= BetterListViewInvalidationLevel.ContentBounds ) {
            (defaultGroup as IBetterListViewStateElement).SetState( BetterListViewElementState.ClearDirty );

            foreach( BetterListViewGroup group in Groups ) {
              (group as IBetterListViewStateElement).SetState( BetterListViewElementState.ClearDirty );
            }

            foreach( BetterListViewItem item in this ) {
              (item as IBetterListViewStateElement).SetState( BetterListViewElementState.ClearDirty );
            }
          }

          Invalidate( levelNew, flagsNew );
          // The layout is processed at once, so that painting after the resize uses the new
          // layout.
          ProcessInvalidation();

          // Get rid of overall invalidation after resize, since layout has been performed.
          InvalidationInfo = new BetterListViewInvalidationInfo( BetterListViewInvalidationLevel.None, InvalidationInfo.Flags, Rectangle.Empty );

          if( focused ) {
            Focus();
          }
        } finally {
          EndUpdate( true );
        }
      }

      base.OnResize( eventArgs );
    }



    /// <summary>
    /// Initializes descendant classes of <see cref="BetterListViewLayout"/> with proper parent reference. 
    /// </summary>
    private void InitializeLayouts() {
      layoutColumns = new BetterListViewLayoutColumns( this );

      this.layoutItemsByView = new SortedDictionary<BetterListViewViewInternal, BetterListViewLayoutItems>();
      layoutItemsByView.Add( BetterListViewViewInternal.Details, new DetailsLayout( this ) );
      layoutItemsByView.Add( BetterListViewViewInternal.DetailsColumns, new DetailsColumnsLayout( this ) );
      layoutItemsByView.Add( BetterListViewViewInternal.SmallIcon, new SmallIconLayout( this ) );
      layoutItemsByView.Add( BetterListViewViewInternal.LargeIcon, new LargeIconLayout( this ) );
      layoutItemsByView.Add( BetterListViewViewInternal.List, new ListLayout( this ) );
      layoutItemsByView.Add( BetterListViewViewInternal.Tile, new TileLayout( this ) );
      layoutItemsByView.Add( BetterListViewViewInternal.Thumbnails, new ThumbnailsLayout( this ) );

      layoutGroupsHorizontal = new BetterListViewLayoutGroupsHorizontal( this );
      layoutGroupsVertical = new BetterListViewLayoutGroupsVertical( this );

      layoutGroupsByView = new SortedDictionary<BetterListViewViewInternal, BetterListViewLayoutGroups>();
      // Every BetterListViewViewInternal value needs an item layout above, or the lookup throws
      // KeyNotFoundException. Groups follow the orientation of that view's item layout.
      foreach( BetterListViewViewInternal layoutDictionaryKey in Enum.GetValues( typeof( BetterListViewViewInternal ) ) ) {
        this.layoutGroupsByView.Add( layoutDictionaryKey, this.layoutItemsByView[layoutDictionaryKey].OrientationVertical ? layoutGroupsVertical : layoutGroupsHorizontal );
      }

      // Empty collections let later code read Count without null checks before the first layout.
      columnHeaders = new ReadOnlyCollection<BetterListViewColumnHeader>( new BetterListViewColumnHeader[] { } );
      groups = new ReadOnlyCollection<BetterListViewGroup>( new BetterListViewGroup[] { } );
      visibleItems = new ReadOnlyCollection<BetterListViewItem>( new BetterListViewItem[] { } );
      selectableItems = new ReadOnlyCollection<BetterListViewItem>( new BetterListViewItem[] { } );
    }



    /// <summary>
    /// Auto-resizes given columns.
    /// </summary>
    /// <param name="columns">Collection of columns to be auto-resized with their resize styles.</param>
    /// <param name="additionalWidth">Width added to the measured width of each column.</param>
    /// <param name="fromUser">Specifies whether the width change originates from the user interface.</param>
    private void AutoResizeColumnsCore( Dictionary<BetterListViewColumnHeader, BetterListViewColumnHeaderAutoResizeStyle> columns, Int32 additionalWidth, Boolean fromUser ) {
      foreach( KeyValuePair<BetterListViewColumnHeader,BetterListViewColumnHeaderAutoResizeStyle> item in columns ) {
        AutoResizeColumnCore( item.Key, item.Value, additionalWidth, fromUser );
      }
    }



    /// <summary>
    ///   <para>
    ///     Auto-resizes given column.
    ///   </para>
    /// </summary>
    /// <param name="column">Column to be auto-resized.</param>
    /// <param name="resizeType">Specifies what content determines the width of the column.</param>
    /// <param name="additionalWidth">Width added to the measured width of the column.</param>
    /// <param name="fromUser">Specifies whether the width change originates from the user interface.</param>
    private void AutoResizeColumnCore( BetterListViewColumnHeader column, BetterListViewColumnHeaderAutoResizeStyle resizeType, Int32 additionalWidth, Boolean fromUser ) {
      // Only columns inserted in this list are measured, since measuring uses this list's graphics
      // and layouts.
      Boolean inserted = object.ReferenceEquals( column.ListView, this );

      // Columns of other lists cannot be autosized.
      if( !inserted ) {
        return;
      }

      if( resizeType == BetterListViewColumnHeaderAutoResizeStyle.None ) {
        return;
      }

      ElementState state = ((IBetterListViewStateElement)column).State;

      // Only ready and visible columns are measured.
      if( state != ElementState.NeedsLayout ) {
        return;
      }

      if( !column.Visible ) {
        return;
      }

      Graphics g = CachedGraphics;
      // Determine width of the widest subitem (and header) so that it may be used to auto-size column headers.
      DetailsColumnsLayout layout = (DetailsColumnsLayout)(layoutItemsByView[BetterListViewViewInternal.DetailsColumns]);
      // In DetailsColumns view, item level can differ among other items, therefore, indentation level of the item with deepest level has to be used.
      Int32 maximumDeepestLevelIndent = layout.MaximumIndentationWidth(g, Indent);
      Int32 leftPadding = ( layout.LayoutPadding.Left );
      if( groups.Count != 0 && ShowGroups ) {
        leftPadding += this.LayoutGroupsCurrent.LayoutPadding.Left;
      }
      Int32 widthMax = 0;

      // HeaderSize and ColumnContent are flags. When both are set, the larger of the two widths
      // wins.
      if( (resizeType & BetterListViewColumnHeaderAutoResizeStyle.HeaderSize) == BetterListViewColumnHeaderAutoResizeStyle.HeaderSize ) {
        widthMax = Math.Max( widthMax, layoutColumns.MeasureColumnHeaderWidth(column, g, ImageListColumns, Columns.SortGlyphsVisible && sortList.Contains(column.Index) ) );
      }

      if( (resizeType & BetterListViewColumnHeaderAutoResizeStyle.ColumnContent) == BetterListViewColumnHeaderAutoResizeStyle.ColumnContent ) {
        // Cell content is measured only in DetailsColumns view. In other views only the header
        // width counts.
        if( ViewInternal == BetterListViewViewInternal.DetailsColumns ) {
          ImageList images = ImageListCurrent;
          foreach( BetterListViewItem item in visibleItems ) {
            if( column.Index < item.SubItems.Count ) {
              // Each item adds its own indentation from its level, plus the left padding of the
              // item layout and, with groups shown, of the group layout.
              Int32 itemSubItemIndentWidth = leftPadding + layout.CalculateSubItemIndentationWidth( item.Level, maximumDeepestLevelIndent );
              widthMax = Math.Max( widthMax, layout.LayoutItemSubItemDetailsMeasure( g, item, images, column.Index, ShowItemExpandButtons, CheckBoxesVisible, MaximumAutoSizeWidth ) + itemSubItemIndentWidth );
            }
          }
        }
      }

      // If nothing was measured, widthMax is 0 and the column gets exactly additionalWidth.
      column.SetWidth( widthMax + additionalWidth, fromUser ? BetterListViewColumnWidthChangeSource.UserInterface : BetterListViewColumnWidthChangeSource.Code, true );
    }



    /// <summary>
    /// Determines whether columns and content overflow the available space, so that scroll bars are needed.
    /// </summary>
    /// <param name="sizeVirtual">Size available for the layout.</param>
    /// <param name="widthExceededColumns">Specifies, if column headers width exceeds the available width.</param>
    /// <param name="heightExceededColumns">Specifies, if column headers height exceeds the available height.</param>
    /// <param name="widthExceeded">Specifies, if content width exceeds the available width.</param>
    /// <param name="heightExceeded">Specifies, if content height exceeds the available height.</param>
    /// <returns>Whether the overflow state changed so that checking has to be repeated.</returns>
    private Boolean UpdateScrollOverflow( Size sizeVirtual, ref Boolean widthExceededColumns, ref Boolean heightExceededColumns, ref Boolean widthExceeded, ref Boolean heightExceeded ) {
      // Prepare convenient variables.
      Boolean overflowXnew = false;
      Boolean overflowYnew = false;

      if( columnHeaders.Count != 0 ) {
        LayoutColumns.CheckOverflows( columnHeaders, sizeVirtual, ref overflowXnew, ref overflowYnew );
      }

      Boolean widthExceededPartial = false;
      Boolean heightExceededPartial = false;
      if( ShowGroups ) {
        LayoutGroupsCurrent.CheckOverflows( groups, visibleItems, this.LayoutItemsCurrent, sizeVirtual, ref widthExceededPartial, ref heightExceededPartial );
      } else if( visibleItems.Count != 0 ) {
        LayoutItemsCurrent.CheckOverflows( visibleItems, 0, visibleItems.Count - 1, sizeVirtual, ref widthExceededPartial, ref heightExceededPartial );
      }

      if( View == BetterListViewView.Details && columnHeaders.Count != 0 ) {
        // In Details view with columns, horizontal overflow comes from the column headers alone,
        // whatever the items report.
        widthExceededPartial = overflowXnew;
      }

      Boolean repeatChecking = false;

      // Set the overflow status of the column headers.
      if( overflowXnew != widthExceededColumns ) {
        // Another pass is requested only when a flag turns from false to true under ShowIfNeeded.
        // A newly shown scroll bar shrinks the space and can cause overflow in the other
        // direction. A flag that drops to false does not by itself request another pass.
        repeatChecking |= !widthExceededColumns && HScrollBarDisplayMode == BetterListViewScrollBarDisplayMode.ShowIfNeeded;

        widthExceededColumns = overflowXnew;
      }
      if( overflowYnew != heightExceededColumns ) {
        repeatChecking |= !heightExceededColumns && VScrollBarDisplayMode == BetterListViewScrollBarDisplayMode.ShowIfNeeded;

        heightExceededColumns = overflowYnew;
      }

      // Set the overflow status of the content, which will determine whether scrollbars will be needed.
      if( widthExceededPartial != widthExceeded ) {
        repeatChecking |= !widthExceeded && HScrollBarDisplayMode == BetterListViewScrollBarDisplayMode.ShowIfNeeded;

        widthExceeded = widthExceededPartial;
      }
      if( heightExceededPartial != heightExceeded ) {
        repeatChecking |= !heightExceeded && VScrollBarDisplayMode == BetterListViewScrollBarDisplayMode.ShowIfNeeded;

        heightExceeded = heightExceededPartial;
      }

      return repeatChecking;
    }
  }
}
