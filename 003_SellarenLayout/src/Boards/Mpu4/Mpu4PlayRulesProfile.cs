using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Sellaren.Core.Boards.Mpu4;

namespace Sellaren.Layout.Boards.Mpu4;

/// <summary>
///     One MPU-4 layout's play loop (reel count, strips, line pays, switches ...), as a
///     builder profile. The raw-hex strip/feature-mask fields parse here
///     (<see cref="Mpu4Profile.FromHex" />) so a malformed entry fails when the rules are
///     built, not on the first press.
/// </summary>
public sealed record Mpu4PlayRulesProfile
{
    /// <summary>How many reels this machine spins.</summary>
    public required int Reels { get; init; }

    /// <summary> How many stops each reel strip holds.</summary>
    public required int Stops { get; init; }

    /// <summary> How many symbol rows one reel shows at a time.</summary>
    public required int Rows { get; init; }

    /// <summary>
    ///     Which row's symbols get judged for the line wins.
    /// </summary>
    public required int WinRow { get; init; }

    /// <summary> How many steps make up one stop.</summary>
    public required int StepsPerStop { get; init; }

    /// <summary>
    ///     <c>position = (optics position minus this) times the direction,</c> reduced to a
    ///     stop.
    /// </summary>
    public required int PositionOffset { get; init; }

    /// <summary> The direction step <see cref="PositionOffset" /> multiplies by - <c>-1</c> or <c>1</c>.</summary>
    public required int PositionDirection { get; init; }

    /// <summary>
    ///     How many stops one nudge drives the strip.
    /// </summary>
    public required int NudgeStep { get; init; }

    /// <summary>One hex string per reel: one byte per stop.</summary>
    public required IReadOnlyList<string> Strips { get; init; }

    /// <summary>Every winning line.</summary>
    public required IReadOnlyList<Mpu4LineWinProfile> LineWins { get; init; }

    /// <summary>The game's feature bits as one hex byte.</summary>
    public required string FeatureMask { get; init; }

    /// <summary>
    ///     The symbol set's pair ranking as one hex byte per symbol.
    /// </summary>
    public required string PairRanking { get; init; }

    /// <summary> The roll switch's name.</summary>
    public required string Roll { get; init; }

    /// <summary> The start lamp's bank-1 index.</summary>
    public required int StartLamp { get; init; }

    /// <summary> The roll lamp's bank-1 index.</summary>
    public required int RollLamp { get; init; }

    /// <summary>
    ///     Each hold switch's lamp, in position order.
    /// </summary>
    public required IReadOnlyList<int> HoldLamps { get; init; }

    /// <summary> The nudge lamp's bank-1 index.</summary>
    public required int NudgeLamp { get; init; }

    /// <summary> The nudges-remaining display byte's RAM address.</summary>
    public required Mpu4RamCellProfile NudgesRemaining { get; init; }

    /// <summary> The feature-active flag's RAM address.</summary>
    public required Mpu4RamCellProfile FeatureActive { get; init; }

    /// <summary>The feature-code byte's RAM address, on games that keep one.</summary>
    public Mpu4RamCellProfile? FeatureCode { get; init; }

    /// <summary>The held-spin counter's ceiling.</summary>
    public required int MaxHeldSpins { get; init; }

    /// <summary>Build the rules the board runs.</summary>
    /// <exception cref="FormatException">A bad strip, payline or feature byte.</exception>
    public Mpu4PlayRules ToRules()
    {
        // ToArray forces every strip to parse now, so a bad hex entry fails when the rules are
        // built and not when a strip is first read.
        var strips = Strips.Select(Mpu4Profile.FromHex).ToArray();
        // Both the strip count and every strip's length must match, so a single short or long
        // strip fails the build rather than an out-of-range stop later. Every strip is parsed
        // before this check runs.
        if (strips.Length != Reels || strips.Any(s => s.Length != Stops))
        {
            // Invariant culture keeps the numbers unaffected by the host locale. With 3 reels and
            // 20 stops the message reads "The rules need 3 strips of 20 stops."
            throw new FormatException(string.Create(CultureInfo.InvariantCulture,
                $"The rules need {Reels} strips of {Stops} stops."));
        }

        // The feature mask must decode to exactly one byte: an empty string or two or more bytes
        // throws. The hold lamps are copied into a new collection, so later edits to the profile's
        // list don't reach the built rules. A missing FeatureCode stays null rather than failing.
        var profile = new Mpu4PlayRules
        {
            ReelCount = Reels,
            Stops = Stops,
            Rows = Rows,
            WinRow = WinRow,
            Strips = strips,
            StepsPerStop = StepsPerStop,
            PositionOffset = PositionOffset,
            PositionDirection = PositionDirection,
            NudgeStep = NudgeStep,
            LineWins = LineWins.Select(w => w.ToLineWin()).ToArray(),
            FeatureMask = Mpu4Profile.FromHex(FeatureMask) is [var mask]
                ? mask
                : throw new FormatException("featureMask must be one byte"),
            PairRanking = Mpu4Profile.FromHex(PairRanking),
            Roll = Mpu4Switch.Parse(Roll),
            StartLamp = StartLamp,
            RollLamp = RollLamp,
            HoldLamps = [.. HoldLamps],
            NudgeLamp = NudgeLamp,
            NudgesRemaining = NudgesRemaining.ToCell(),
            FeatureActive = FeatureActive.ToCell(),
            FeatureCode = FeatureCode?.ToCell(),
            MaxHeldSpins = MaxHeldSpins
        };

        return profile;
    }
}
