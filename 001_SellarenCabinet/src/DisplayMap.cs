using System.Collections.Frozen;

namespace Sellaren.Cabinet;

/// <summary>
/// Which source the machine shows on each display channel, with a fallback for channels the map
/// doesn't name.
/// </summary>
public sealed class DisplayMap
{
    /// <summary>
    /// Never modified after construction, so a frozen dictionary suits these lookups.
    /// </summary>
    private readonly FrozenDictionary<int, SegmentSource> _channels;

    public DisplayMap(IReadOnlyDictionary<int, SegmentSource> channels,
        SegmentSource? fallback = null)
    {
        ArgumentNullException.ThrowIfNull(channels);
        // Copies the entries, so later changes to the caller's dictionary never reach this map.
        _channels = channels.ToFrozenDictionary();
        // A null fallback makes every unnamed channel resolve to null.
        Fallback = fallback;
    }

    /// <summary>What to assume for a channel the map doesn't name; null when none was given.</summary>
    public SegmentSource? Fallback { get; }

    /// <summary>
    /// This is the frozen copy itself, so it cannot be changed through this view.
    /// </summary>
    public IReadOnlyDictionary<int, SegmentSource> Channels => _channels;

    /// <summary>Which source the machine listens to for <paramref name="channel"/>. Unnamed
    /// channels take <see cref="Fallback"/>.</summary>
    public SegmentSource? Resolve(int channel) =>
        _channels.TryGetValue(channel, out var source) ? source : Fallback;

    /// <summary>The machine's card with nothing named and no fallback offered — every lookup
    /// misses. Exists so a caller holding no map reads the same answer as an empty one.</summary>
    public static DisplayMap Empty { get; } = new(new Dictionary<int, SegmentSource>(), null);
}

/// <summary>Reads a <see cref="DisplayMap"/>, tolerating one that was never built.</summary>
public static class DisplayResolver
{
    /// <summary>The source for <paramref name="channel"/> on <paramref name="map"/>, or null when
    /// there is no map.</summary>
    public static SegmentSource? Resolve(DisplayMap? map, int channel) => map?.Resolve(channel);
}
