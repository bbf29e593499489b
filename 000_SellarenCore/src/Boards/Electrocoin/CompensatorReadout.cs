namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// What a game's compensator holds at one moment, read from its RAM: the win class it intends,
/// its mood (state), the countdowns to the next forced small win and jackpot, and its ledger of
/// spins and winnings paid.
/// </summary>
public sealed record CompensatorReadout
{
    /// <summary>The win class designated for the next spin; null where its cell is not known.</summary>
    public byte? WinClass { get; init; }
    public byte State { get; init; }
    public int? LowWinCountdown { get; init; }
    public int? JackpotCountdown { get; init; }
    /// <summary>Winnings paid, in units of <see cref="PaidUnitTenP"/> tens of pence.</summary>
    public int PaidRaw { get; init; }
    public int PaidUnitTenP { get; init; } = 1;
    public int Spins { get; init; }
}
