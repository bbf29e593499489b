namespace Sellaren.Layout;
/// <summary>
/// The layout file carries a named feature this build does not fill, so applying it would
/// draw a screenful of empty boxes.
/// </summary>
public sealed class UnsupportedFeatureException : Exception
{
    /// <summary>
    /// Every entry in missing is joined into the message with commas, so an empty list prints
    /// nothing between the brackets.
    /// </summary>
    public UnsupportedFeatureException(IReadOnlyList<string> missing)
        : base("This layout was made with a newer version of SELLAREN, please update. "
             + $"(It needs: {string.Join(", ", missing)}.)")
    {
        Missing = missing;
    }

    public IReadOnlyList<string> Missing { get; }
}
