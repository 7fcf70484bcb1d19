/*
 * Shows each named value of an enum type as a checkable row and keeps the checks consistent with
 * one combined integer flag value. Setting EnumValue records the type, rebuilds the rows from the
 * enum names and checks rows from the value; reading it ORs the flag values of the checked rows.
 * When the user toggles a row, OnItemCheck recomputes the combined value and rechecks every row
 * through InternalSetValueInt32. A guard flag stops the ItemCheck events raised by that rechecking
 * from recursing.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

#region NetNative
[ToolboxItem(false)]
internal sealed class EnumCheckedListBox
    : CheckedListBox
{
    #region Variables
    private Type _enumType;
    private bool _settingItemChecks;

    #endregion

    #region Public Properties

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public Enum EnumValue
    {
        get { return (Enum)Enum.ToObject(_enumType, ValueInt32); }
        set
        {
            ArgumentGuard.NotNull(value, ResourceStrings.Get(31339));

            _enumType = value.GetType();
            InitializeValues();
            // The type must be set and the rows rebuilt first, because checks are applied by row
            // index.
            InternalSetValueInt32((int)Convert.ChangeType(value, typeof(int)));
        }
    }

    #endregion

    #region Private Properties

    private int ValueInt32
    {
        get
        {
            var result = 0;
            foreach (EnumFlagItem item in CheckedItems)
                result |= item.FlagValue;
            return result;
        }
    }

    #endregion

    #region Constructor
    public EnumCheckedListBox()
    {
        BorderStyle = BorderStyle.None;
        CheckOnClick = true;
    }
    #endregion

    #region Internal Methods
    protected override void OnItemCheck(ItemCheckEventArgs eventArgs)
    {
        base.OnItemCheck(eventArgs);

        // Checks set by InternalSetValueInt32 raise ItemCheck too; the guard ignores them so only
        // user toggles are recomputed.
        if (_settingItemChecks)
            return;

        // ItemCheck fires before the row's state changes, so SetMaskBit applies NewValue itself
        // instead of relying on CheckedItems alone.
        var item = (EnumFlagItem)Items[eventArgs.Index];
        SetMaskBit(item, eventArgs.NewValue);
    }

    #endregion

    #region Private Methods
    private void InitializeValues()
    {
        try
        {
            BeginUpdate();
            Items.Clear();

            string[] names = Enum.GetNames(_enumType);
            foreach (string name in names)
            {
                var value = Enum.Parse(_enumType, name);
                var mask = (int)Convert.ChangeType(value, typeof(int));
                Items.Add(new EnumFlagItem(name, mask));
            }
        }
        finally
        {
            EndUpdate();
        }
    }

    private void InternalSetValueInt32(int val)
    {
        _settingItemChecks = true;

        // A zero-valued row is checked only for value 0; other rows are checked when all their
        // bits are set. Example: value 3 with rows None=0, A=1, B=2, AB=3 checks A, B and AB.
        for (int index = 0; index < Items.Count; index++)
        {
            EnumFlagItem item = (EnumFlagItem)Items[index];
            if (item.FlagValue == 0)
                SetItemChecked(index, val == 0);
            else
                SetItemChecked(index,
                               (item.FlagValue & val) == item.FlagValue && item.FlagValue != 0);
        }
        _settingItemChecks = false;
    }

    private void SetMaskBit(EnumFlagItem item, CheckState state)
    {
        // check for zero value
        int mask = item.FlagValue;

        // Toggling the zero row either way clears every other row.
        if (mask == 0)
        {
            InternalSetValueInt32(0);
        }
        else
        {
            mask = ValueInt32;

            // Example: value 5 with flag 4 unchecked gives 1, which also unchecks any combined row
            // that needs bit 4.
            if (state == CheckState.Unchecked)
            {
                // value are being subtracted out
                mask = mask & ~item.FlagValue;
            }
            else
            {
                // value are being added
                mask = mask | item.FlagValue;
            }

            InternalSetValueInt32(mask);
        }
    }
    #endregion
}

#endregion
