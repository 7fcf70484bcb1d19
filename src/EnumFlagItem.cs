/*
 * Holds one enum member's name and integer value for a checked list row; ToString gives the name
 * shown.
 */
using System.ComponentModel.Design;

internal sealed class EnumFlagItem
{
    #region Public Properties

    public bool IsSingleFlag
    {
        // True when at most one bit is set, including 0: 4 & 3 is 0, but 6 & 5 is 4.
        get { return ((_value & (_value - 1)) == 0); }
    }

    public int FlagValue
    {
        get { return _value; }
    }

    #endregion

    #region Variables

    private readonly string _name;
    private readonly int _value;

    #endregion

    #region Constructors

    public EnumFlagItem(string name, int value)
    {
        ArgumentGuard.NotNull(name, ResourceStrings.Get(14976));

        _name = name;
        _value = value;
    }

    #endregion

    #region Methods

    public bool IsContainedIn(EnumFlagItem item)
    {
        // Comparing an item with itself is rejected; otherwise a single-flag item is contained
        // when all its bits appear in the other value.
        ArgumentGuard.FailIf(ReferenceEquals(this, item), ResourceStrings.Get(14984));

        return IsSingleFlag && ((_value & item.FlagValue) == _value);
    }

    public override string ToString()
    {
        return _name;
    }

    #endregion
}
