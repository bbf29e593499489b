namespace Sellaren.Core.Boards.Pluto6.Programs;

/// <summary>Where a record's reels are aligned: the hand-set alignment where there is one, else the program's own.</summary>
public static class ProgramReelAlignmentEdit
{
    /// <summary>The stop on the payline when the reel sits at its home step.</summary>
    public static int HomeOffsetOf(ProgramRecord? record, int romReelIndex)
        => HandSet(record, romReelIndex)?.HomeOffset ?? Reel(record, romReelIndex)?.HomeOffset ?? 0;

    /// <summary>The step within a stop the reel rests on; null where not known.</summary>
    public static int? RestingStepOf(ProgramRecord? record, int romReelIndex)
        => HandSet(record, romReelIndex) is { } handSet ? handSet.RestingStep : Reel(record, romReelIndex)?.RestingStep;

    /// <summary>The motor steps from one stop to the next, or <paramref name="fallback"/> where the record does not say.</summary>
    public static int StepsPerSymbolOf(ProgramRecord? record, int romReelIndex, int fallback)
        => Reel(record, romReelIndex)?.StepsPerSymbol ?? fallback;

    /// <summary>The record with a reel's alignment set by hand, replacing an earlier hand-set one.</summary>
    public static ProgramRecord SetAlignment(ProgramRecord record, int romReelIndex, int homeOffset, int? restingStep)
    {
        ArgumentNullException.ThrowIfNull(record);
        return record with
        {
            HandSetAlignments =
            [
                .. (record.HandSetAlignments ?? []).Where(alignment => alignment.RomReelIndex != romReelIndex),
                new ProgramReelAlignment(romReelIndex, homeOffset, restingStep),
            ],
        };
    }

    internal static ProgramReelAlignment? HandSet(ProgramRecord? record, int romReelIndex)
        => record?.HandSetAlignments?.FirstOrDefault(alignment => alignment.RomReelIndex == romReelIndex);

    private static ProgramReel? Reel(ProgramRecord? record, int romReelIndex)
        => record?.Reels?.FirstOrDefault(reel => reel.RomReelIndex == romReelIndex);
}

/// <summary>What an operator laid over a record by hand.</summary>
public static class ProgramRecordOverlay
{
    /// <summary>Whether a reel's alignment was set by hand.</summary>
    public static bool HasHandSetAlignment(ProgramRecord? record, int romReelIndex)
        => ProgramReelAlignmentEdit.HandSet(record, romReelIndex) is not null;
}
