using System.Globalization;

/// <summary>
/// Texts of the library, looked up by id. The ids stand for texts that the code keeps from a
/// reader; the id itself, as invariant text, stands in for each of them.
/// </summary>
internal static class ResourceStrings
{
    public static string Get(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }
}
