namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// The layout needs features this release cannot play.
///
/// <see cref="Missing"/> names every unsupported feature the layout needs.
/// </summary>
public sealed class UnsupportedFeatureException(
    IReadOnlyList<string> missing) : Exception(
    "This layout was made with a newer version of PFME, please update. " +
    $"(It needs: {string.Join(", ", missing)}.)"
)
{
    /// <summary>The unsupported features the layout needs.</summary>
    public IReadOnlyList<string> Missing {
        // This is the same list joined into the message. An empty list yields "(It needs: .)".
        get;
    } = missing;
}
