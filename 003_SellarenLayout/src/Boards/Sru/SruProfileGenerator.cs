/*
 * Builds an SruProfile from a set's program files. The optional GAM entry supplies the reel count
 * and set percentage. The SHA-1 of the files picks a known game, whose wiring, card size,
 * switches, coins, start input and autoplay replace the defaults. Provenance records which sources
 * were used.
 */
using System.Globalization;
using Sellaren.Core.Boards.Sru;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Sru;

/// <summary>
/// Writes a profile from a set's program files.
/// </summary>
public static class SruProfileGenerator
{
    /// <summary>A profile for these files, using the set's MAME entry when the files are one.</summary>
    public static SruProfile Generate(IReadOnlyList<byte[]> files, GamFile? gam)
    {
        ArgumentNullException.ThrowIfNull(files);

        List<string> notes = [];
        // Takes the largest leading number of any REEL value, and unparsable values count as 0.
        int reels = gam is null ? 0
            : gam.Values("REEL").Select(v => int.TryParse(v.Split(' ')[0], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int n) ? n : 0).DefaultIfEmpty(0).Max();
        // No reels found means 3, and otherwise at most 4, so REEL values 2 and 6 give 4.
        reels = reels == 0 ? 3 : Math.Min(reels, 4);

        // A missing or non-numeric SetPercent leaves the percentage null.
        int? percent = int.TryParse(gam?.Value("SetPercent"), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int s) ? s : null;
        notes.Add(reels.ToString(CultureInfo.InvariantCulture) + " reels");

        // This size is used only when the SHA-1 matches no known game.
        int kilobytes = SruRomCard.Build(files).Kilobytes;
        string sha1 = SruProfile.Sha1(files);
        SruKnownGames.Entry? known = SruKnownGames.Find(sha1);
        notes.Add(known is not null
            ? "wiring, card and inputs of " + known.Name + " from MAME's jpmsru driver"
            : "unknown set: stock wiring (every output a lamp), "
                + kilobytes.ToString(CultureInfo.InvariantCulture) + "K card from the file count");

        return new SruProfile
        {
            ProgramRomSha1 = sha1,
            CardKilobytes = known?.CardKilobytes ?? kilobytes,
            Outputs = known?.Outputs ?? new SruOutputMap(),
            Reels = reels,
            Switches = known?.Switches,
            CoinInputs = known is null ? null : [.. known.Coins.Select(c => c.Input)],
            StartInput = known?.Start ?? 14,
            Autoplay = known?.Autoplay,
            SetPercent = percent,
            Provenance = string.Join("; ", notes),
        };
    }
}
