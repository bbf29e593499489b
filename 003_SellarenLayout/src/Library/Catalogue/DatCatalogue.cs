namespace Sellaren.Layout.Library.Catalogue;

/// <summary>
/// A loaded DAT catalogue. It holds its sets, indexed by the CRC32 of their ROMs
/// and by name.
/// </summary>
public sealed class DatCatalogue
{
    /// <summary>
    /// Values are indices into Sets, in ascending order.
    /// </summary>
    readonly Dictionary<uint, List<int>> _byCrc = [];
    /// <summary>
    /// Ordinal, so names that differ only in case are separate sets.
    /// </summary>
    readonly Dictionary<string, int> _byName = new(StringComparer.Ordinal);

    public DatCatalogue(DatCatalogueInfo info, IReadOnlyList<DatSet> sets)
    {
        Info = info ?? throw new ArgumentNullException(nameof(info));
        ArgumentNullException.ThrowIfNull(sets);

        var kept = new List<DatSet>(sets.Count);

        foreach (DatSet set in sets)
        {
            // A duplicate name keeps the first.
            if (!_byName.TryAdd(set.Name, kept.Count))
                continue;

            // Distinct, so a set holding one CRC in two ROMs is listed once under it.
            foreach (uint crc in set.Roms.Select(r => r.Crc32).Distinct())
            {
                if (!_byCrc.TryGetValue(crc, out List<int>? at))
                    _byCrc[crc] = at = [];

                // kept.Count is the index the set receives when added below, so this must come
                // before kept.Add.
                at.Add(kept.Count);
            }

            kept.Add(set);
        }

        Sets = kept;
    }

    public DatCatalogueInfo Info { get; }
    public IReadOnlyList<DatSet> Sets { get; }

    /// <summary>A set by name, or null where the catalogue holds none.</summary>
    public DatSet? Find(string name)
        => name is not null && _byName.TryGetValue(name, out int at) ? Sets[at] : null;

    /// <summary>The indices of every set that holds a ROM with this CRC32.</summary>
    public IReadOnlyList<int> SetsWithCrc(uint crc)
        => _byCrc.TryGetValue(crc, out List<int>? at) ? at : [];
}
