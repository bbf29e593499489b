using System;
using System.Collections.Generic;
using System.IO;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Layout.Bundles;

namespace Sellaren.Layout;

/// <summary>
/// Borrows reel art from a previously imported layout bundle whose ROM matches, for a game that ships reel data
/// but whose own layout carries none.
/// </summary>
/// <remarks>
/// <para>
/// Donors are matched in this order, best first:
/// </para>
/// <list type="number">
///   <item>A layout whose ROM is the <b>same file</b> as the target's.</item>
///   <item>A layout of the same ROM family, taken from its recorded profile.</item>
///   <item>A layout for the same cabinet.</item>
///   <item>Any layout that carries a reel theme at all, as a last resort.</item>
/// </list>
/// <para>
/// This class only ever proposes reel art, and selects nothing onto the target.
/// </para>
/// </remarks>
public static class ReelThemeDonor
{
    /// <summary>
    /// The donor image set for a target board's cross-game reel set, or two empty sets when no layout in
    /// <paramref name="layoutsFolder"/> carries reel artwork.
    /// </summary>
    /// <param name="layoutsFolder">Where the bundles live.</param>
    /// <param name="target">The profile being imported.</param>
    /// <param name="targetRomSha">
    /// The SHA-256 of the target's own game ROM, compared without regard to case.
    /// </param>
    public static (IReadOnlyDictionary<string, byte[]> Images,
                   IReadOnlyDictionary<int, string> ImagesByPosition)
        FromFolder(string? layoutsFolder, RomProfile target, string targetRomSha)
    {
        // A null target throws, but a null or missing folder only yields the empty result.
        ArgumentNullException.ThrowIfNull(target);

        var empty = (Images: (IReadOnlyDictionary<string, byte[]>)
                             new Dictionary<string, byte[]>(),
                     ImagesByPosition: (IReadOnlyDictionary<int, string>)
                             new Dictionary<int, string>());

        if (layoutsFolder is null || !Directory.Exists(layoutsFolder)) return empty;

        // Each slot keeps the first bundle that qualifies in enumeration order, and a later match
        // never replaces it.
        LayoutBundle? sameRom = null, sameFamily = null, sameCabinet = null, anyThemed = null;

        foreach (var path in layoutsFolder.EnumerateBundleFiles())
        {
            LayoutBundle bundle;
            try { bundle = LayoutBundleReader.ReadFile(path); }
            catch { continue; } // One bad file must not starve the others of a donor.

            // A bundle without a reel theme fills no slot at all, even if its ROM matches the
            // target's.
            if (bundle.Manifest.ReelTheme.Count == 0) continue;

            anyThemed ??= bundle;

            var rom = bundle.GameRom(variantId: null);

            // A bundle with no game ROM can still fill the family, cabinet and any-theme slots.
            if (sameRom is null && rom is not null
                && string.Equals(AssetHash.Sha256Hex(rom), targetRomSha, StringComparison.OrdinalIgnoreCase))
                sameRom = bundle;

            // The donor's family comes from its own recorded profile, not from its name.
            var family = DonorFamily(bundle);
            // An empty family is skipped, so a target with no family never pairs with a donor
            // whose profile could not be read.
            if (sameFamily is null && family.Length > 0
                && string.Equals(family, target.Family, StringComparison.OrdinalIgnoreCase))
                sameFamily = bundle;

            if (sameCabinet is null && bundle.Manifest.Cabinet == target.Cabinet)
                sameCabinet = bundle;
        }

        // This chain is the priority order, so a same-ROM donor wins even if it came last in the
        // folder.
        var donor = sameRom ?? sameFamily ?? sameCabinet ?? anyThemed;
        if (donor is null) return empty;

        // Only the donor's mapped reels travel, so the target's own static art is left alone.
        var byPosition = new Dictionary<int, string>();
        // Keys ignore case, so two reel names differing only in case collapse into one entry.
        var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        foreach (var (position, reel) in donor.Manifest.ReelTheme)
        {
            // A reel whose asset the bundle lacks is dropped, so every name in byPosition has
            // bytes in assets.
            if (!donor.Assets.TryGetValue(reel, out var bytes)) continue;

            byPosition[position] = reel;
            assets[reel] = bytes;
        }

        return (assets, byPosition);
    }

    private static string DonorFamily(LayoutBundle bundle)
    {
        // Only boards that use a ROM profile carry a family, and an unreadable profile falls back
        // to "", which never matches.
        if (bundle.ProfileJson is null || !BoardSets.UsesRomProfile(bundle.Manifest.Board)) return "";

        try { return RomProfileJson.Deserialize(bundle.ProfileJson).Family; }
        catch { return ""; }
    }
}
