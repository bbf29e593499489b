using System.Text.Json;

namespace Sellaren.Layout.Library;

/// <summary>One row of <c>play-checks.json</c>: what the rehearsal proved about a ROM, as of when it did.</summary>
/// <remarks>
/// <para>A record, not a dictionary entry, for the same reason <see cref="LibraryReport"/> is one: this is the
/// value's own equality and its own name for each of its fields. The by-path map in the file is keyed exactly as
/// <c>reports.json</c> is keyed, and for the same reason.</para>
///
/// <para><see cref="FileModifiedUtc"/> is what stops a verdict outliving the file it proved. The rehearsal still
/// opens the file it was handed, so nothing about that is trusted against a replacement; what a check must never
/// do is keep vouching for a file that is one it has not watched.</para>
/// </remarks>
public sealed record LibraryPlayCheck(
    string Path,
    PlayCheckStage Stage,

    /// <summary>The one pin that decided it, already phrased for a person; <c>""</c> otherwise.</summary>
    /// <remarks>
    /// Phrased once, where the decision is made, so the shelf and the columns never each carry a second copy of
    /// what a stage means — and so what was checked and what is shown cannot drift apart.
    /// </remarks>
    string Detail,
    string BoardKey,
    System.DateTime FileModifiedUtc,
    System.DateTime CheckedUtc,

    /// <summary>The tally unit the emulation placed and whose slot credits ran, or <see cref="LinkedUnit.None"/>.</summary>
    LinkedUnit Linked = LinkedUnit.None)
{
    /// <summary>Whether this verdict was reached against exactly the file there is now.</summary>
    /// <remarks>
    /// Against the modification time the row carried, not against <c>library.db</c>'s verified stamp: a check
    /// that was <i>defeated</i> never verified anything and has no stamp, and it was still true while it ran.
    /// <para>
    /// Two seconds, not ticks. A Windows modification time that round-trips through JSON can land on two
    /// instants a tick apart.
    /// </para></remarks>
    public bool Describes(LibraryEntry entry)
    {
        // A null entry is refused here rather than read as a file that no longer matches.
        ArgumentNullException.ThrowIfNull(entry);
        // Duration() makes the window two-sided: the file may be older or newer than the recorded
        // time. Recorded 10:00:00 with file now 10:00:01.5 differs by 1.5 s and still matches. A
        // file now 10:00:03 differs by 3 s, so this verdict no longer applies and the ROM counts
        // as unchecked.
        return (entry.ModifiedUtc - FileModifiedUtc).Duration() <= SameTime;
    }

    /// <summary>
    /// The stage's one spelling on this file and in the saved record — ASCII, lower-case, hyphenated.
    /// </summary>
    /// <remarks>
    /// Hyphens, where the stage names are two words. A stage this build does not know is refused outright.
    /// </remarks>
    public static string StageName(PlayCheckStage stage) => stage switch
    {
        PlayCheckStage.Skipped => "skipped",
        PlayCheckStage.NoBoard => "no-board",
        PlayCheckStage.RomMissing => "rom-missing",
        PlayCheckStage.NoProfile => "no-profile",
        PlayCheckStage.ImportFailed => "import-failed",
        PlayCheckStage.BootFailed => "boot-failed",
        PlayCheckStage.Booted => "booted",
        PlayCheckStage.Credited => "credited",
        PlayCheckStage.ReelsMoved => "reels-moved",
        _ => throw new ArgumentOutOfRangeException(nameof(stage), stage, null),
    };

    /// <summary>A stage by the name it goes by, or null for one this build does not know.</summary>
    /// <remarks>Ordinal, because a stage name is ASCII and what it spells is decided by where it was written, not
    /// by whose desk reads it.</remarks>
    public static PlayCheckStage? ParseStage(string name)
        => Enum.GetValues<PlayCheckStage>()
            .Cast<PlayCheckStage?>()
            .FirstOrDefault(s => string.Equals(StageName(s!.Value), name, StringComparison.OrdinalIgnoreCase));

    // Two seconds, not one: a modification time that passes through the JSON a second time can come back to a
    // tick, and a change made on the previous second is the next one the scan sees.
    private static readonly TimeSpan SameTime = TimeSpan.FromSeconds(2);
}
