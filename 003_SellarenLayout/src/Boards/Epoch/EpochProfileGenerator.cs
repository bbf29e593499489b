using System.Globalization;
using Sellaren.Layout.Boards.Mpu5;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Epoch;

/// <summary>
/// Derives an Epoch profile from a program image and its .gam: the reels and their power-on
/// positions, the DIPs and the stake, jackpot and percentage keys the .gam saves. Provenance lists
/// where each came from.
/// </summary>
public static class EpochProfileGenerator
{
    /// <summary>The reels a board drives before it needs the six-reel card.</summary>
    public const int FourReelBoard = 4;

    /// <param name="program">the interleaved program image</param>
    /// <param name="gamText">the set's .gam, or a synthesised one for a bare image</param>
    public static EpochProfile Generate(byte[] program, string? gamText)
    {
        ArgumentNullException.ThrowIfNull(program);
        var notes = new List<string>();
        var gam = gamText is null ? null : GamFile.Parse(gamText);

        // The reel count is the highest REEL number, at most six; four without REEL lines.
        var positions = gam?.ReelPositions ?? new Dictionary<int, int>();
        var reels = positions.Count == 0 ? FourReelBoard : Math.Min(6, positions.Keys.Max() + 1);
        notes.Add(positions.Count == 0 ? "no REEL lines in the .gam: four reels" : $"{reels} reels from the .gam's REEL lines");
        if (reels > FourReelBoard) notes.Add("six-reel board: more than four reels");

        // The keys are the .gam's own values; a missing line gives key 0.
        var stake = Math.Max(0, Mpu5ProfileGenerator.Key(gam, "Stake", 0));
        var jackpot = Math.Max(0, Mpu5ProfileGenerator.Key(gam, "Jackpot", 0));
        var percentage = Math.Max(0, Mpu5ProfileGenerator.Key(gam, "Percentage", 0));
        if (gam is not null)
            notes.Add(string.Create(CultureInfo.InvariantCulture,
                $"stake {stake}, jackpot {jackpot}, percentage {percentage} and DIPs from the .gam's Stake, Jackpot, Percentage and DIP lines"));

        return new EpochProfile
        {
            ProgramRomSha1 = EpochProfile.Sha1(program),
            Reels = reels,
            SixReelBoard = reels > FourReelBoard,
            Dip1 = Mpu5ProfileGenerator.ParseDip(Mpu5ProfileGenerator.Dip(gam, "1")),
            Dip2 = Mpu5ProfileGenerator.ParseDip(Mpu5ProfileGenerator.Dip(gam, "2")),
            Stake = stake,
            Jackpot = jackpot,
            Percentage = percentage,
            ReelPositions = positions.Count == 0 ? null : [.. Enumerable.Range(0, reels).Select(i => positions.GetValueOrDefault(i))],
            Provenance = string.Join("; ", notes),
        };
    }
}
