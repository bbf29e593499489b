namespace Sellaren.Layout.Library;

/// <summary>How far a play-check got. <see cref="None"/> is <see cref="Skipped"/>: nothing was proved;
/// <see cref="Started"/> is <see cref="Credited"/>.</summary>
public enum PlayCheckStage
{
    Skipped,
    NoBoard,
    RomMissing,
    NoProfile,
    ImportFailed,
    BootFailed,
    Booted,
    Credited,
    ReelsMoved,
    None = Skipped,
    Started = Credited,
}
