using System.Collections.Frozen;
using Sellaren.Core.Boards.Pluto6.Programs;

namespace Sellaren.Core.Boards.Pluto6.Devices;

/// <summary>The lamps of a Pluto 6 cabinet: the panel's button lamps, and the lamps a program's record names.</summary>
public static class CabinetLampCatalog
{
    /// <summary>The cabinet's own lamps: the panel button lamps on matrix column 0.</summary>
    public static IReadOnlyDictionary<string, CabinetLampDefinition> Definitions { get; } =
        new[] { "start", "cancel", "transfer", "hold-1", "hold-2", "hold-3", "autoplay" }
            .Select((name, line) => (name, lamp: new CabinetLampDefinition(name.Replace('-', ' ').ToUpperInvariant(), 0, line)))
            .ToFrozenDictionary(entry => entry.name, entry => entry.lamp, StringComparer.OrdinalIgnoreCase);

    /// <summary>The cabinet's lamps with those the program's record names over them.</summary>
    public static IReadOnlyDictionary<string, CabinetLampDefinition> ForImage(string imageSha256, ProgramRecordStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (!store.TryGet(imageSha256, out var record) || record.Lamps is not { Count: > 0 } named)
        {
            return Definitions;
        }

        var lamps = new Dictionary<string, CabinetLampDefinition>(Definitions, StringComparer.OrdinalIgnoreCase);
        foreach (var (name, lamp) in named)
        {
            lamps[name] = lamp;
        }

        return lamps;
    }
}

/// <summary>The reels a program drives: each reel's stop count, reel 0 first.</summary>
public static class CabinetReelCatalog
{
    /// <summary>
    /// The stop counts the program's record gives: its reels' own where it describes them, else
    /// the length of each reel's strip, up to the highest reel it has one for. Empty without a record.
    /// A null <paramref name="store"/> reads <see cref="ProgramRecordStore.Default"/>.
    /// </summary>
    public static IReadOnlyList<int> ForImage(string imageSha256, ProgramRecordStore? store = null)
    {
        if (string.IsNullOrEmpty(imageSha256) || !(store ?? ProgramRecordStore.Default).TryGet(imageSha256, out var record))
        {
            return [];
        }

        if (record.Reels is { Count: > 0 } reels)
        {
            var counts = new int[reels.Max(reel => reel.RomReelIndex) + 1];
            foreach (var reel in reels)
            {
                counts[reel.RomReelIndex] = reel.Symbols;
            }

            return counts;
        }

        var strips = (record.Strips?.Manual ?? []).Concat(record.Strips?.Strips ?? []).ToList();
        if (strips.Count == 0)
        {
            return [];
        }

        var lengths = new int[strips.Max(strip => strip.RomReelIndex) + 1];
        foreach (var strip in strips.DistinctBy(strip => strip.RomReelIndex))
        {
            lengths[strip.RomReelIndex] = strip.Symbols.Count;
        }

        return lengths;
    }
}
