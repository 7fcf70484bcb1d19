/*
 * Exposes the list control to accessibility clients as a list whose children are item objects
 * built on each request from the control's ItemList, with an item's index there as its child id.
 * The outer object answers child count, focus, selection and hit tests from the control's current
 * state. Each item object reports its text, states and screen bounds, and passes navigation,
 * selection and the default action back to the control. Item objects keep only the owner and the
 * item, so what they report is read fresh at every call.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
    /// <summary>
    /// Accessible object of the control: the list, with the displayed items as its children. The
    /// child id of an item is its position among the children.
    /// </summary>
    internal class AccessibilityHelper : Control.ControlAccessibleObject
    {
        private readonly BetterListView listView;

        public AccessibilityHelper(BetterListView listView)
            : base(listView)
        {
            this.listView = listView;
        }

        /// <summary>Returns the child id of the item, or -1 when the item is not displayed in a list.</summary>
        public static int GetChildId(BetterListViewItem item)
        {
            // With no control the id is -1; otherwise it is the item's position in ItemList as
            // IndexOf reports it.
            BetterListView listView = item.ListView;

            return listView != null ? listView.ItemList.IndexOf(item) : -1;
        }

        public override AccessibleRole Role
        {
            get { return AccessibleRole.List; }
        }

        public override string Name
        {
            // The control's own AccessibleName wins when set; the setter stores into it, so a
            // later get returns the new name.
            get { return this.listView.AccessibleName ?? base.Name; }
            set { this.listView.AccessibleName = value; }
        }

        public override int GetChildCount()
        {
            return this.listView.ItemList.Count;
        }

        public override AccessibleObject GetChild(int index)
        {
            // Ids outside the list give null, which is how Navigate ends at the first and last
            // item: next from the last item asks for index Count and gets null.
            if (index < 0 || index >= this.listView.ItemList.Count)
            {
                return null;
            }

            // A new wrapper is made on every call, so two requests for the same item give two
            // distinct objects.
            return new ItemAccessibleObject(this, this.listView.ItemList[index]);
        }

        public override AccessibleObject GetFocused()
        {
            // No focus is reported while the control itself lacks input focus.
            if (!this.listView.Focused)
            {
                return null;
            }

            // With no focused item, or one not in ItemList, the list itself is reported as
            // focused.
            return GetItemChild(this.listView.FocusedItem) ?? this;
        }

        public override AccessibleObject GetSelected()
        {
            // Only the first selected item in ItemList order is returned, even when several are
            // selected.
            for (int index = 0; index < this.listView.ItemList.Count; index++)
            {
                if (this.listView.ItemList[index].Selected)
                {
                    return GetChild(index);
                }
            }

            return null;
        }

        public override AccessibleObject HitTest(int x, int y)
        {
            Point location = this.listView.PointToClient(new Point(x, y));

            // An item under the point wins; otherwise the list answers for points inside its
            // client area, and null marks a point outside it.
            return GetItemChild(this.listView.GetItemAt(location)) ?? (this.listView.ClientRectangle.Contains(location) ? this : null);
        }

        // Accessible object of the item; null for no item or one not displayed.
        private AccessibleObject GetItemChild(BetterListViewItem item)
        {
            // GetChildId gives -1 for an item not in a list, and GetChild turns that into null.
            return item != null ? GetChild(GetChildId(item)) : null;
        }

        /// <summary>Accessible object of a displayed item.</summary>
        private sealed class ItemAccessibleObject : AccessibleObject
        {
            private readonly AccessibilityHelper owner;
            private readonly BetterListViewItem item;

            public ItemAccessibleObject(AccessibilityHelper owner, BetterListViewItem item)
            {
                this.owner = owner;
                this.item = item;
            }

            public override string Name
            {
                get { return this.item.Text; }
                // Names cannot be set; the name is always the item's text.
                set { }
            }

            public override AccessibleRole Role
            {
                get { return AccessibleRole.ListItem; }
            }

            public override AccessibleObject Parent
            {
                get { return this.owner; }
            }

            public override AccessibleStates State
            {
                get
                {
                    BetterListView listView = this.owner.listView;
                    AccessibleStates state = AccessibleStates.Selectable | AccessibleStates.Focusable;

                    if (this.item.Selected)
                    {
                        state |= AccessibleStates.Selected;
                    }

                    // Focused needs both the control's input focus and this exact item as its
                    // focused item.
                    if (listView.Focused && ReferenceEquals(listView.FocusedItem, this.item))
                    {
                        state |= AccessibleStates.Focused;
                    }

                    Rectangle bounds = GetBounds();

                    // Empty bounds mean the item has no layout, so it is invisible as well as off
                    // screen; an item laid out but outside the content area is marked off screen
                    // only.
                    if (bounds.IsEmpty)
                    {
                        state |= AccessibleStates.Invisible | AccessibleStates.Offscreen;
                    }
                    else if (!listView.BoundsContent.IntersectsWith(bounds))
                    {
                        state |= AccessibleStates.Offscreen;
                    }

                    return state;
                }
            }

            public override Rectangle Bounds
            {
                get
                {
                    Rectangle bounds = GetBounds();

                    // Client bounds are turned into screen bounds; an item without layout reports
                    // an empty rectangle.
                    return bounds.IsEmpty ? Rectangle.Empty : this.owner.listView.RectangleToScreen(bounds);
                }
            }

            // Activates the item, as the control's DoDefaultAction(item) does for accessibility.
            public override void DoDefaultAction()
            {
                this.owner.listView.DoDefaultAction(this.item);
            }

            public override AccessibleObject Navigate(AccessibleNavigation navdir)
            {
                // Down and Next go to index plus one, Up and Previous to index minus one; GetChild
                // returns null past either end.
                int index = GetChildId(this.item);

                switch (navdir)
                {
                    case AccessibleNavigation.Down:
                    case AccessibleNavigation.Next:
                        return this.owner.GetChild(index + 1);
                    case AccessibleNavigation.Up:
                    case AccessibleNavigation.Previous:
                        return this.owner.GetChild(index - 1);
                    default:
                        return base.Navigate(navdir);
                }
            }

            public override void Select(AccessibleSelection flags)
            {
                BetterListView listView = this.owner.listView;

                // Focus is taken first and on its own, so TakeFocus combines with any of the
                // selection flags.
                if ((flags & AccessibleSelection.TakeFocus) == AccessibleSelection.TakeFocus)
                {
                    listView.Focus();
                    listView.FocusedItem = this.item;
                }

                if ((flags & AccessibleSelection.TakeSelection) == AccessibleSelection.TakeSelection)
                {
                    // TakeSelection replaces the whole selection with this item and, being tested
                    // first, overrides AddSelection or RemoveSelection passed with it.
                    listView.SelectedItemKeys = new BetterListViewItem[] { this.item };
                }
                else if ((flags & AccessibleSelection.AddSelection) == AccessibleSelection.AddSelection)
                {
                    this.item.Selected = true;
                }
                else if ((flags & AccessibleSelection.RemoveSelection) == AccessibleSelection.RemoveSelection)
                {
                    this.item.Selected = false;
                }
            }

            // Client bounds of the item, empty when it is not laid out.
            private Rectangle GetBounds()
            {
                BetterListViewItemBounds bounds = this.owner.listView.GetItemBounds(this.item);

                // Outer extended bounds are used; a null result from the control means no layout
                // and gives an empty rectangle.
                return bounds != null ? bounds.BoundsOuterExtended : Rectangle.Empty;
            }
        }
    }
}
