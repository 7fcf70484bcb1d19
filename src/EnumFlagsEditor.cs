/*
 * Provides a drop-down property-grid editor for flag enum values, reusing one EnumCheckedListBox
 * across edits.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing.Design;

internal sealed class EnumFlagsEditor
    : UITypeEditor
{
    #region Variables
    private readonly EnumCheckedListBox _editor;
    #endregion

    #region Constructors
    public EnumFlagsEditor()
    {
        _editor = new EnumCheckedListBox();
    }

    #endregion

    #region Public Methods
    public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
    {
        // Editing needs a target instance and the Windows Forms editor service; otherwise null is
        // returned.
        if (context.Instance != null && (provider.GetService(typeof(IWindowsFormsEditorService)) is
            IWindowsFormsEditorService service && service != null))
        {
            // The value is converted to the property's declared type so the rows come from that
            // enum. DropDownControl blocks until the drop-down closes, and then the edited value
            // is read back.
            _editor.EnumValue = (Enum)Convert.ChangeType(value, context.PropertyDescriptor.PropertyType);
            service.DropDownControl(_editor);
            return _editor.EnumValue;
        }
        return null;
    }

    public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
    {
        return UITypeEditorEditStyle.DropDown;
    }

    #endregion
}
