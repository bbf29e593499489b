namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// How a colour expression is classified when it is drawn.
///
/// <para>A colour is held either as a literal such as <c>#ffffff</c> or as a key naming a
/// colour that some palette document defines. Keys are not resolved here.</para>
/// </summary>
public static class LayoutColour
{
    /// <summary>True when the value is a colour in its own right, e.g. <c>#ffffff</c>.</summary>
    public static bool IsLiteral(string? value)
    {
        // A lone "#" is neither a literal nor a key.
        return value is not null && value.Length > 1 && value[0] == '#';
    }

    /// <summary>True when the value names a colour that some palette document defines.</summary>
    public static bool IsResourceKey(string? value)
    {
        // Null and blank values are neither; any other value not starting with '#' counts as a
        // key.
        return !string.IsNullOrWhiteSpace(value) && value[0] != '#';
    }
}
