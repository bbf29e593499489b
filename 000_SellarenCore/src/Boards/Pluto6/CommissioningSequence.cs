namespace Sellaren.Core.Boards.Pluto6;

/// <summary>
/// Where a program marks that its operator commissioning (setting the cabinet clock) is done: a
/// battery RAM byte that reads nonzero once the clock is set.
/// </summary>
public static class CommissioningSequence
{
    /// <summary>The programs whose own marker has been located, by image digest. None has yet.</summary>
    private static readonly IReadOnlyDictionary<string, uint> Markers = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The bus address of the program's clock-set marker; 0, no address, where it is not located.</summary>
    public static uint ClockSetMarkerFor(string? imageSha256)
        => imageSha256 is not null && Markers.TryGetValue(imageSha256, out var marker) ? marker : 0;

    /// <summary>Whether the program's own marker has been located.</summary>
    public static bool HasOwnClockSetMarker(string? imageSha256)
        => imageSha256 is not null && Markers.ContainsKey(imageSha256);
}
