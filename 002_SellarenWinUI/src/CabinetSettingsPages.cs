/*
 * Maps a page id to a factory that builds the settings cards for that page, with a second table
 * for the autoplay section of the same page. Lookups are ordinal, so ids must match exactly,
 * including case. A null or unknown id returns null, but a null context throws.
 */
using System.Collections.Frozen;
using Sellaren.Cabinet;

namespace Sellaren.WinUI;

public sealed record CabinetSettingsPageContext(EditorSettings Settings, Action ApplyEmulateHopperLevels, Action ApplyBoardSettings);

public static class CabinetSettingsPages
{
    /// <summary>
    /// Only "hopper-settings" and "pluto6" are registered here, and the autoplay table uses the
    /// same two ids.
    /// </summary>
    private static readonly FrozenDictionary<string, Func<CabinetSettingsPageContext, IReadOnlyList<BoardSettingsCard>>> Factories =
        new Dictionary<string, Func<CabinetSettingsPageContext, IReadOnlyList<BoardSettingsCard>>>(StringComparer.Ordinal)
        {
            ["hopper-settings"] = HopperSettingsPage.Create,
            ["pluto6"] = Pluto6SettingsPage.Create,
        }.ToFrozenDictionary(StringComparer.Ordinal);

    private static readonly FrozenDictionary<string, Func<CabinetAutoplaySectionContext, IReadOnlyList<BoardSettingsCard>>> AutoplaySections =
        new Dictionary<string, Func<CabinetAutoplaySectionContext, IReadOnlyList<BoardSettingsCard>>>(StringComparer.Ordinal)
        {
            ["hopper-settings"] = GeorgeAutoplaySection.Create,
            ["pluto6"] = Pluto6AutoplaySection.Create,
        }.ToFrozenDictionary(StringComparer.Ordinal);

    public static IReadOnlyList<BoardSettingsCard>? CreateAutoplaySection(string pageId, CabinetAutoplaySectionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The null check comes first because a frozen dictionary throws on a null key, so a
        // missing id gives null like an unknown one.
        return pageId is not null && AutoplaySections.TryGetValue(pageId, out var factory) ? factory(context) : null;
    }

    public static IReadOnlyList<BoardSettingsCard>? Create(string pageId, CabinetSettingsPageContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return pageId is not null && Factories.TryGetValue(pageId, out var factory) ? factory(context) : null;
    }
}
