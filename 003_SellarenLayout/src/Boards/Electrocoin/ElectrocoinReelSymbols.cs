/*
 * Lists, renames and re-pictures the reel symbols of an Electrocoin layout. Each row merges two
 * sources: the symbol plan in the state's profile JSON, which supplies the names, and the
 * manifest's reel theme, which maps symbol numbers to picture paths. Every row is keyed by the
 * decimal symbol number, and the edit methods parse that key back. Edits never change the given
 * state; they return a new state, or the same one when nothing changes.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Reels;
using Sellaren.Layout.ReelSymbols;

namespace Sellaren.Layout.Boards.Electrocoin;

/// <summary>
/// The symbol alphabet every Electrocoin title reads from: the profile's symbol plan, one row a
/// symbol, each keyed by its number on the reel bands. A symbol's picture is the layout's reel theme
/// entry under that number; a rename writes the symbol's code name into the profile.
/// </summary>
public sealed class ElectrocoinReelSymbols : IReelSymbolCatalogue
{
    /// <summary>The one catalogue.</summary>
    public static ElectrocoinReelSymbols Instance { get; } = new();

    private ElectrocoinReelSymbols() { }

    public IReadOnlyList<ReelSymbolGroup> Groups(ReelSymbolState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // A blank or unreadable profile gives null here, so symbols that exist only in the reel
        // theme are still listed, labelled by their number.
        var profile = Profile(state);
        var plan = profile?.Symbols ?? SymbolPlan.Empty;
        // The rows are the union of the plan's symbols and the theme's numbers, without duplicates
        // and in ascending order. For example, a plan with 1 and 3 and a theme with 3 and 7 gives
        // rows 1, 3 and 7, and 7 is labelled "7" because the plan does not name it.
        var codes = plan.DefinedSymbols.Select(s => (int)s).Concat(state.Manifest.ReelTheme.Keys).Distinct().Order();
        var rows = codes.Select(code =>
        {
            var symbol = (ReelSymbol)code;
            var key = code.ToString(CultureInfo.InvariantCulture);
            return new ReelSymbolRow(key, key, plan.DefinedSymbols.Contains(symbol) ? plan.CodeName(symbol) : key,
                state.Manifest.ReelTheme.GetValueOrDefault(code), ReelsShowing(profile?.ReelBands, symbol), [key], [key]);
        }).ToList();
        // No symbols gives an empty list rather than an empty group, and a plan with a null or
        // empty name falls back to the group name "Symbols".
        return rows.Count == 0 ? [] : [new ReelSymbolGroup(plan.Name is { Length: > 0 } name ? name : "Symbols", rows, BoardKey)];
    }

    public string ArtworkPath(ReelSymbolState state, IReadOnlyCollection<string> bundleAssets, int reelIndex, string symbolName)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(bundleAssets);
        // The symbol is looked up by its name, compared ordinally, or by its number key. A path is
        // returned only when the asset is also in the bundle; otherwise the result is null.
        var row = Groups(state).SelectMany(g => g.Symbols)
            .FirstOrDefault(r => string.Equals(r.Name, symbolName, StringComparison.Ordinal) || r.Key == symbolName);
        return row?.Asset is { } asset && bundleAssets.Contains(asset) ? asset : null;
    }

    public string ReplacementPath(ReelSymbolState state, ReelSymbolRow row)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(row);
        return Code(row) is int code ? state.Manifest.ReelTheme.GetValueOrDefault(code) : null;
    }

    public ReelSymbolState SetReplacement(ReelSymbolState state, ReelSymbolRow row, string assetPath)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(row);
        // A row whose key is not a number cannot be mapped to a theme entry, so the state comes
        // back unchanged.
        if (Code(row) is not int code) return state;
        // The copy keeps the incoming state's theme untouched, because the new dictionary goes
        // into a new state.
        var theme = new Dictionary<int, string>(state.Manifest.ReelTheme);
        bool changed;
        // A blank path clears the symbol's picture.
        if (string.IsNullOrWhiteSpace(assetPath))
            changed = theme.Remove(code);
        else
        {
            // Setting the path the symbol already has counts as no change, so the original state
            // instance is returned.
            changed = !string.Equals(theme.GetValueOrDefault(code), assetPath, StringComparison.Ordinal);
            theme[code] = assetPath;
        }
        return changed ? state with { Manifest = state.Manifest with { ReelTheme = theme } } : state;
    }

    public ReelSymbolState Rename(ReelSymbolState state, ReelSymbolGroup group, ReelSymbolRow row, string newName)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(newName);
        // The name is trimmed before any checks, so a name made only of spaces is rejected and "
        // Bell " matches an existing "Bell".
        var name = newName.Trim();
        if (name.Length == 0) throw new InvalidOperationException("A symbol needs a name.");
        if (string.Equals(name, row.Name, StringComparison.Ordinal) || Code(row) is not int code) return state;
        // The profile is edited as raw JSON, so every property of the profile other than the code
        // name stays as it was written.
        if (JsonNode.Parse(state.ProfileJson) is not JsonObject root)
            throw new InvalidOperationException("This layout has no profile to name its symbols in.");

        var plan = root["symbols"] as JsonObject ?? new JsonObject { ["name"] = "Symbols" };
        var symbols = plan["symbols"] as JsonArray ?? [];
        // Entries are matched by symbol number, whether the "symbol" value is written as a number,
        // a numeric string or an enum name. With no match, a new entry is added with rank 0.
        var entry = symbols.OfType<JsonObject>().FirstOrDefault(e => SymbolCode(e["symbol"]) == code);
        if (entry is null)
        {
            entry = new JsonObject { ["symbol"] = code, ["rank"] = 0 };
            symbols.Add(entry);
        }
        entry["code"] = name;
        // These two assignments put a newly created array or plan into the document.
        plan["symbols"] = symbols;
        root["symbols"] = plan;
        return state with { ProfileJson = root.ToJsonString(RomProfileJson.Options) };
    }

    private const string BoardKey = ElectrocoinBoardSet.BoardKey;

    private static RomProfile? Profile(ReelSymbolState state)
    {
        try { return string.IsNullOrWhiteSpace(state.ProfileJson) ? null : RomProfileJson.Deserialize(state.ProfileJson); }
        catch (JsonException) { return null; }
    }

    private static int? Code(ReelSymbolRow row)
        => int.TryParse(row.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code) ? code : null;

    private static int? SymbolCode(JsonNode? node)
    {
        // This accepts 5, "5", or a ReelSymbol name in any letter case.
        if (node is JsonValue value && value.TryGetValue<int>(out var number)) return number;
        var text = node?.GetValue<string>();
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return number;
        return Enum.TryParse<ReelSymbol>(text, true, out var named) ? (int)named : null;
    }

    /// <summary>The reels (numbered from 1) whose band carries the symbol, joined with ", ".</summary>
    private static string ReelsShowing(ReelBands? bands, ReelSymbol symbol)
    {
        if (bands is null) return string.Empty;
        // For example, a symbol found on bands 0 and 2 gives "1, 3". Without bands the result is
        // an empty string.
        var reels = Enumerable.Range(0, bands.ReelCount)
            .Where(reel => Enumerable.Range(0, bands.SymbolsPerReel).Any(stop => bands.SymbolAt(reel, stop) == symbol))
            .Select(reel => (reel + 1).ToString(CultureInfo.InvariantCulture));
        return string.Join(", ", reels);
    }
}
