/*
 * Tests EnumFlagsEditor through a fake property grid: Edit hands the editor a Grid as both context
 * and service provider, the editor shows a CheckedListBox through DropDownControl, and Grid
 * toggles the named members there before the edited value comes back. Each test then checks the
 * returned Style and, through CheckedNames, which members the list left checked.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Xunit;

namespace BetterListView.Tests
{
    [Flags]
    public enum Style
    {
        None = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        /// <summary>
        /// BoldItalic is 1 | 2, so checking it should also check Bold and Italic, and None is the
        /// zero member that stands for no bits.
        /// </summary>
        BoldItalic = 3
    }

    /// <summary>Stands for a PropertyGrid: the context of the edited property and its drop-down service.</summary>
    internal sealed class Grid : ITypeDescriptorContext, IServiceProvider, IWindowsFormsEditorService
    {
        /// <summary>
        /// Member names to toggle, in order, each time a drop-down is shown.
        /// </summary>
        private readonly string[] _clicks;

        public Grid(object instance, params string[] clicks)
        {
            Instance = instance;
            _clicks = clicks;
        }

        public bool HasService { get; set; } = true;
        public CheckedListBox Shown { get; private set; }

        public object Instance { get; }
        /// <summary>
        /// Always describes Holder.Style, whatever Instance holds.
        /// </summary>
        public PropertyDescriptor PropertyDescriptor => TypeDescriptor.GetProperties(typeof(Holder))["Style"];
        public IContainer Container => null;
        public void OnComponentChanged() { }
        public bool OnComponentChanging() => true;
        /// <summary>
        /// Returns this Grid only for the editor service and only while HasService is true, so the
        /// no-service test gets null.
        /// </summary>
        public object GetService(Type serviceType) => HasService && serviceType == typeof(IWindowsFormsEditorService) ? this : null;

        public void DropDownControl(Control control)
        {
            // Each click toggles the named member, as a user's click on the list does.
            Shown = (CheckedListBox)control;
            foreach (string click in _clicks)
            {
                // Items are matched by their text because the item type is not known here, and
                // FindItem throws ArgumentException for a name the list lacks.
                int index = Shown.Items.IndexOf(FindItem(click));
                // Inverts the current check, so naming a member that starts checked unchecks it.
                Shown.SetItemChecked(index, !Shown.GetItemChecked(index));
            }
        }

        private object FindItem(string name)
        {
            foreach (object item in Shown.Items)
            {
                if (item.ToString() == name)
                    return item;
            }
            throw new ArgumentException(name);
        }

        public void CloseDropDown() { }
        public DialogResult ShowDialog(Form dialog) => DialogResult.None;
    }

    public sealed class Holder
    {
        public Style Style { get; set; }
    }

    public class EnumFlagsEditorTests
    {
        private static object Edit(Style value, Grid grid)
        {
            UITypeEditor editor = new EnumFlagsEditor();
            return editor.EditValue(grid, grid, value);
        }

        [Fact]
        public void CheckedMembersMakeTheNewValue()
        {
            var grid = new Grid(new Holder(), "Italic", "Underline");

            object result = Edit(Style.Bold, grid);

            // Bold is checked from the start value and the clicks add Italic and Underline, giving
            // 1 | 2 | 4 = 7.
            Assert.Equal(Style.Bold | Style.Italic | Style.Underline, result);
            Assert.Equal(UITypeEditorEditStyle.DropDown, new EnumFlagsEditor().GetEditStyle(grid));
        }

        [Fact]
        public void ZeroMemberClearsTheOthers()
        {
            var grid = new Grid(new Holder(), "None");

            // The start value is 1 | 4 = 5, and checking None brings it to 0 and unchecks Bold and
            // Underline.
            object result = Edit(Style.Bold | Style.Underline, grid);

            Assert.Equal(Style.None, result);
            Assert.Equal(new[] { "None" }, CheckedNames(grid));
        }

        [Fact]
        public void MemberOfSeveralBitsChecksItsBits()
        {
            var grid = new Grid(new Holder(), "BoldItalic");

            object result = Edit(Style.None, grid);

            Assert.Equal(Style.Bold | Style.Italic, result);
            // Names come in list order, so the two single bits appear before BoldItalic.
            Assert.Equal(new[] { "Bold", "Italic", "BoldItalic" }, CheckedNames(grid));
        }

        [Fact]
        public void UncheckingMemberRemovesItsBits()
        {
            var grid = new Grid(new Holder(), "Bold");

            // Bold starts checked, so the click unchecks it and 5 becomes 4.
            object result = Edit(Style.Bold | Style.Underline, grid);

            Assert.Equal(Style.Underline, result);

            // The last member unchecked leaves the zero member checked alone.
            grid = new Grid(new Holder(), "Underline");
            Assert.Equal(Style.None, Edit(Style.Underline, grid));
            Assert.Equal(new[] { "None" }, CheckedNames(grid));
        }

        [Fact]
        public void NoServiceOrNoInstanceGivesNull()
        {
            Assert.Null(Edit(Style.Bold, new Grid(new Holder(), "Italic") { HasService = false }));
            // A null Instance also yields null, even though the service is there.
            Assert.Null(Edit(Style.Bold, new Grid(null, "Italic")));
        }

        /// <summary>
        /// Shown stays null until Edit has shown the drop-down, so this may only run after Edit.
        /// </summary>
        private static string[] CheckedNames(Grid grid)
        {
            var names = new System.Collections.Generic.List<string>();
            foreach (object item in grid.Shown.CheckedItems)
                names.Add(item.ToString());
            return names.ToArray();
        }
    }
}
