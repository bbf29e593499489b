/*
 * Chooses the configuration section shown for a board key, builds display names for boards, and
 * maps keys to their factory RAM entry path. Create falls back to the JSON field editor when the
 * key is null or unknown, or when the board's factory throws InvalidDataException. Board names
 * come from a small override table, otherwise from the first program filter label of the board's
 * layout, with the raw key as the last resort.
 */
using System.Collections.Frozen;
using System.IO;
using Sellaren.Layout;

namespace Sellaren.WinUI;

public sealed record ConfigurationPageContext(
    string ProfileJson,
    LayoutManifest Manifest,
    IReadOnlyDictionary<string, byte[]> Roms,
    IReadOnlyDictionary<string, byte[]> OtherEntries,
    string BoardKey,
    bool IsStarter,
    Action<string> ShowView);

public static class ConfigurationPages
{
    private static readonly FrozenDictionary<string, Func<ConfigurationPageContext, IConfigurationSection>>
        Sections = new Dictionary<string, Func<ConfigurationPageContext, IConfigurationSection>>(StringComparer.Ordinal)
        {
            ["mpu4"] = Mpu4ConfigurationSection.Create,
            ["scorpion4"] = Scorpion4ConfigurationSection.Create,
            ["scorpion2"] = Scorpion2ConfigurationSection.Create,
            ["electrocoin"] = ElectrocoinConfigurationSection.Create,
            ["pluto6"] = Pluto6ConfigurationSection.Create,
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// This table is independent of Sections: mpu5 and scorpion5 have an entry here but no section,
    /// so Create gives them the JSON editor.
    /// </summary>
    private static readonly FrozenDictionary<string, string> BatteryEntries =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["mpu4"] = "mpu4/factory.ram",
            ["scorpion4"] = "scorpion4/factory.ram",
            ["scorpion2"] = "scorpion2/factory.ram",
            ["mpu5"] = "mpu5/factory.ram",
            ["scorpion5"] = "scorpion5/factory.ram",
        }.ToFrozenDictionary(StringComparer.Ordinal);

    private static readonly FrozenDictionary<string, string> Names = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["electrocoin"] = "Electrocoin",
    }.ToFrozenDictionary(StringComparer.Ordinal);

    public static string BoardName(string boardKey)
    {
        ArgumentNullException.ThrowIfNull(boardKey);
        if (Names.TryGetValue(boardKey, out var named)) return named;
        // Otherwise the name is the first program filter's label, cut before the
        // first of the known suffixes it contains.
        var first = Sellaren.Layout.Bundles.ProgramLayouts.For(boardKey)?.ProgramFilters is { Count: > 0 } filters
            ? filters[0].Item1
            : null;
        if (first is not null)
        {
            // Suffixes are tried in this order, and the first one found after position 0 wins,
            // even if a later suffix occurs earlier in the label. A label that matches none of
            // them is not used, and the raw key is returned instead.
            foreach (var cut in new[] { " game set", " game image", " program", " (" })
            {
                var at = first.IndexOf(cut, StringComparison.Ordinal);
                if (at > 0)
                    return first[..at];
            }
        }
        return boardKey;
    }

    public static IConfigurationSection Create(string boardKey, ConfigurationPageContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (boardKey is not null && Sections.TryGetValue(boardKey, out var factory))
        {
            try
            {
                return factory(context);
            }
            catch (InvalidDataException)
            {
                // A profile that is present but unreadable is not a board we have
                // controls for — fall through to the field editor and let it say so.
            }
        }
        return AdvancedJsonSection.Create(context);
    }

    public static string BoardLabel(string boardKey)
    {
        var name = BoardName(boardKey);
        // The key is added only when the name differs from it beyond case. "electrocoin" becomes
        // "Electrocoin", which equals the key ignoring case, so the label is just "Electrocoin".
        return string.Equals(name, boardKey, StringComparison.OrdinalIgnoreCase) ? name : $"{name} ({boardKey})";
    }

    /// <summary>
    /// Returns null for a null key and for any board not listed, such as electrocoin or pluto6.
    /// </summary>
    public static string? BatteryEntry(string boardKey)
        => boardKey is not null && BatteryEntries.TryGetValue(boardKey, out var entry) ? entry : null;

    /// <summary>
    /// Lists only the boards with their own section; every other key is handled by the JSON editor.
    /// </summary>
    public static IReadOnlyCollection<string> BoardsWithSections => Sections.Keys;
}
