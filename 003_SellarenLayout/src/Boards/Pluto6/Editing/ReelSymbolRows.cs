/*
 * Builds one editor row per reel symbol name from a reel strip catalogue and optional programmed
 * symbols. Catalogue symbols from the reels the caller owns are taken first, then programmed ones.
 * Both go through a local accumulator that merges entries by ordinal name. Rows are sorted by
 * their lowest reel, with reel-less rows last, then by name ignoring case.
 */
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Core.Boards.Pluto6.Reels;

namespace Sellaren.Layout.Boards.Pluto6.Editing;

public static class ReelSymbolRows
{
    public sealed record Entry(
        string Name,
        string Asset,
        IReadOnlyList<int> Reels,
        IReadOnlyList<string> Keys,
        IReadOnlyList<string> Banks,
        bool Added);

    public static IReadOnlyList<Entry> Gather(
        ReelStripCatalog catalogue,
        Func<int, bool> ownReel,
        IEnumerable<ProgramReelSymbolDefinition>? added = null)
    {
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(ownReel);

        // Bank and name pairs of the programmed symbols. Any accumulated symbol matching one of
        // them is flagged Added, even when it also comes from the catalogue.
        var addedNames = new HashSet<(string bank, string name)>((added ?? Array.Empty<ProgramReelSymbolDefinition>()).Select(symbol => (symbol.Bank, symbol.Name)));
        var order = new List<string>();
        var reels = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var assets = new Dictionary<string, string>(StringComparer.Ordinal);
        var keys = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var banks = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var isAdded = new Dictionary<string, bool>(StringComparer.Ordinal);

        void Accumulate(string name, string asset, string bank, int? reel)
        {
            // The first sighting of a name fixes its asset; later sightings only add reels, keys
            // and banks.
            if (!reels.TryGetValue(name, out var accum))
            {
                accum = new List<int>();
                reels.Add(name, accum);
                assets.Add(name, asset);
                keys.Add(name, new List<string>());
                banks.Add(name, new List<string>());
                isAdded.Add(name, false);
                order.Add(name);
            }

            if (reel is { } r && !accum.Contains(r))
                accum.Add(r);

            // One key per bank the symbol is found in.
            var key = ReelSymbolKey.For(catalogue.Program, bank, name);
            if (!keys[name].Contains(key, StringComparer.Ordinal))
            {
                keys[name].Add(key);
                // Banks stays parallel to Keys, so the same index in each refers to the same bank.
                banks[name].Add(bank);
            }

            if (addedNames.Contains((bank, name)))
                isAdded[name] = true;
        }

        // Catalogue symbols first, from the reels the caller owns, kept with the reel that maps them.
        foreach (var reel in catalogue.Reels.Where(reel => ownReel(reel.RomReelIndex)))
        {
            // Distinct skips repeat lookups for a symbol that appears more than once on one strip.
            foreach (var name in reel.Symbols.Distinct(StringComparer.Ordinal))
            {
                var symbol = catalogue.GetSymbol(reel.RomReelIndex, name);
                Accumulate(name, symbol.Asset, reel.Bank, reel.RomReelIndex);
            }
        }

        // Programmed symbols next, with no reel.
        foreach (var symbol in added ?? Array.Empty<ProgramReelSymbolDefinition>())
            Accumulate(symbol.Name, symbol.Asset, symbol.Bank, reel: null);

        // Reels are ordered ascending, so Reels[0] is the lowest. For example, a symbol on reels 3
        // and 1 sorts by 1, and a programmed-only symbol has no reels and sorts after every reel
        // symbol.
        return order
            .Select(name => new Entry(
                Name: name,
                Asset: assets[name],
                Reels: reels[name].Order().ToArray(),
                Keys: keys[name],
                Banks: banks[name],
                Added: isAdded[name]))
            .OrderBy(entry => entry.Reels.Count == 0 ? int.MaxValue : entry.Reels[0])
            .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
