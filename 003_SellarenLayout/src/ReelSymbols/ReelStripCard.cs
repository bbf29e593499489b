namespace Sellaren.Layout.ReelSymbols;

/// <summary>One reel's state read out for display: its slots, the machine's own stop count, the choices, the added icons not used
/// on any stop, and whether the reel can be reset.</summary>
public sealed record ReelStripCard(
    int Reel,
    ReelStripOrigin Origin,
    IReadOnlyList<string> Slots,
    int MachineStops,
    IReadOnlyList<string> Choices,
    IReadOnlyList<string> AddedUnused,
    bool CanReset)
{
    /// <summary>Whether the hand-filled slots and the machine's stop count disagree. <b>Only</b> for a hand-entered grid.</summary>
    public bool LengthDisagrees => Origin is ReelStripOrigin.HandEntered && Slots.Count != MachineStops;
}
