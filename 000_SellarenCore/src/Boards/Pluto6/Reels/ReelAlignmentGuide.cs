using System.Globalization;
using Sellaren.Core.Boards.Pluto6.Programs;

namespace Sellaren.Core.Boards.Pluto6.Reels;

/// <summary>Where a running reel stands, as the snapshot reports it.</summary>
public sealed record ReelAlignmentSample(int Position, int SymbolCount, int StepsPerSymbol);

/// <summary>What the alignment window shows for one reel: what the cabinet draws, what the machine says, and whether they agree (null where it cannot tell).</summary>
public sealed record ReelAlignmentReading(string Drawing, string Machine, bool? Agrees);

/// <summary>
/// The rules of aligning a reel's drawing to its mechanism: the home offset names the stop on the
/// win line at home; the rest step places the stops within a cell, and names nothing.
/// </summary>
public static class ReelAlignmentGuide
{
    /// <summary>
    /// The alignment one press of a stepper leads to: home moved by <paramref name="homeDelta"/>
    /// stops, round the band, and the rest step by <paramref name="restDelta"/> steps, round a
    /// stop. Null where the press would change nothing.
    /// </summary>
    public static (int Home, int? RestingStep)? Nudge(ProgramRecord record, int romReelIndex, int homeDelta, int restDelta)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (homeDelta == 0 && restDelta == 0)
        {
            return null;
        }

        var stops = record.Reels?.FirstOrDefault(reel => reel.RomReelIndex == romReelIndex)?.Symbols
            ?? ProgramReelStripEdit.EffectiveSymbols(record, romReelIndex).Count;
        var home = ProgramReelAlignmentEdit.HomeOffsetOf(record, romReelIndex) + homeDelta;
        home = stops > 0 ? ((home % stops) + stops) % stops : home;
        var rest = ProgramReelAlignmentEdit.RestingStepOf(record, romReelIndex);
        if (restDelta != 0)
        {
            var steps = ProgramReelAlignmentEdit.StepsPerSymbolOf(record, romReelIndex, 0);
            var moved = (rest ?? 0) + restDelta;
            rest = steps > 0 ? ((moved % steps) + steps) % steps : Math.Max(0, moved);
        }

        return (home, rest);
    }

    /// <summary>A rest step as the window reads it.</summary>
    public static string Describe(int? restingStep)
        => restingStep is { } step ? step.ToString(CultureInfo.InvariantCulture) : "not set";

    /// <summary>The reel's rest step as the window reads it.</summary>
    public static string RestStepText(ProgramRecord? record, int romReelIndex)
        => Describe(ProgramReelAlignmentEdit.RestingStepOf(record, romReelIndex));

    /// <summary>
    /// A warning where the rest step was set by hand away from the program's shipped one: some
    /// games rest a reel off the line on purpose, and a rest step set to match that is wrong in
    /// play. Null where there is nothing to warn of.
    /// </summary>
    public static string? HandSetRestWarning(ProgramRecord? record, ProgramRecord? shipped, int romReelIndex)
    {
        if (!ProgramRecordOverlay.HasHandSetAlignment(record, romReelIndex))
        {
            return null;
        }

        var own = ProgramReelAlignmentEdit.RestingStepOf(shipped, romReelIndex);
        var set = ProgramReelAlignmentEdit.RestingStepOf(record, romReelIndex);
        return shipped is null || own == set
            ? null
            : $"The rest step is set by hand to {Describe(set)}; the program's own is {Describe(own)}. " +
              "Check the reel in play, not only standing still.";
    }

    /// <summary>
    /// What the cabinet draws on the win line at the reel's position, what the machine's display
    /// says, and whether the display names the drawn stop.
    /// </summary>
    public static ReelAlignmentReading Read(ReelStripCatalog catalogue, int romReelIndex, bool attached,
        ReelAlignmentSample? running, string? display, int? restingStep)
    {
        ArgumentNullException.ThrowIfNull(catalogue);
        if (!attached || running is not { SymbolCount: > 0, StepsPerSymbol: > 0 } sample
            || !catalogue.TryGetReel(romReelIndex, out var strip) || strip is not { SymbolCount: > 0 })
        {
            return new ReelAlignmentReading(
                "The reel is not running, so nothing is drawn from it.",
                attached ? "The machine reports no position for this reel." : "The machine is not running.",
                null);
        }

        var tour = sample.SymbolCount * sample.StepsPerSymbol;
        var window = strip.SymbolCount == sample.SymbolCount
            ? catalogue.MapPosition(romReelIndex, ((sample.Position % tour) + tour) % tour, sample.SymbolCount, sample.StepsPerSymbol, 0)
            : catalogue.MapPositionOnto(romReelIndex, sample.Position, sample.SymbolCount, sample.StepsPerSymbol, 0);
        var drawn = catalogue.SymbolNameAt(romReelIndex, window.PaintIndex);
        var said = display?.Trim();
        return new ReelAlignmentReading(
            $"Drawn on the win line: {drawn} (step {sample.Position}, rest step {Describe(restingStep)}).",
            string.IsNullOrEmpty(said) ? "The machine's display says nothing." : $"The machine's display reads \"{said}\".",
            string.IsNullOrEmpty(said) ? null : said.Contains(drawn, StringComparison.OrdinalIgnoreCase));
    }
}
