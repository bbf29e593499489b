namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// Where a game keeps what the autoplayer (George) and the cabinet read back: its credit, bank and
/// win line, its hold and nudge offers, and the flags that tell them apart. An address of 0 means
/// the game keeps no such cell.
/// </summary>
public sealed record GeorgeRamMap
{
    /// <summary>The cell that reads 0xFF while the reels spin.</summary>
    public ushort SpinTrigger { get; init; }
    public ushort HoldsOffered { get; init; }
    /// <summary>The value <see cref="HoldsOffered"/> holds while holds are offered.</summary>
    public byte HoldsOfferedValue { get; init; }
    /// <summary>Holds are offered whenever the cell is non-zero, not only at <see cref="HoldsOfferedValue"/>.</summary>
    public bool HoldsOfferedIsNonZeroCount { get; init; }
    public ushort Bank { get; init; }
    /// <summary>The bank is two cells, low byte first.</summary>
    public bool BankIs16Bit { get; init; }
    public ushort? BankDisplayCell { get; init; }
    public ushort CreditLo { get; init; }
    /// <summary>The credit's high byte; 0 where the credit is one byte.</summary>
    public ushort CreditHi { get; init; }
    /// <summary>Credit units a penny, or 0 where the credit counts plays at the stake.</summary>
    public int CreditUnitsPerPenny { get; init; }
    public ushort WinLine { get; init; }
    /// <summary>The value <see cref="WinLine"/> holds after a losing spin.</summary>
    public byte WinLineNoWin { get; init; }
    /// <summary>The win is worked out from the centre-line symbols, not read from the win line.</summary>
    public bool WinFromSymbols { get; init; }
    public ushort NudgeState { get; init; }
    public ushort NudgesRemaining { get; init; }
    public ushort HoldNudgeReelMask { get; init; }
    public bool ConfirmHoldsViaReelMask { get; init; }
    public ushort LastDisplayed { get; init; }
    public ushort AutoplayFlag { get; init; }
    public bool NudgeOfferFromLamp { get; init; }
    public bool HoldOfferFromLamp { get; init; }
    public bool NudgesViaLampOnly { get; init; }
    public ushort? NudgeTakeCell { get; init; }
    public byte NudgeTakeValue { get; init; }
    public bool MachineAutoHoldsNoHoldOffer { get; init; }
    public bool DeclineHoldsWithCancel { get; init; }
    public ushort? HoldPromptCell { get; init; }
}
