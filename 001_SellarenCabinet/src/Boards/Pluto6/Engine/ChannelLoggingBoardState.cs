namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

// The slot-local state channel logging holds alongside the engine's own per-slot action state:
// the session counters and seeds, so each column in the channel logs is each slot's own figure.
internal sealed class ChannelLoggingBoardState
{
    internal bool GameSeeded;
    internal int GamesPlayed;
    internal int CreditPence;
    internal int BankPence;
    internal long WinningsPence;
    internal long ValidatorExchangeCount;
    internal long HopperExchangeCount;
    internal int DeviceErrorCount;
    internal int CommissioningActionCount;
    internal int StartPresses;
    internal int NudgePresses;
    internal int NudgeWinPresses;
    internal int NudgePartialPresses;
    internal int NudgeUnaimedPresses;
    internal int HoldOffersTaken;
    internal int HoldOffersDeclined;
    internal int HoldPresses;
    internal int HoldsConfirmed;
    internal int HoldRetries;
    internal int HoldsAbandoned;
    internal int HoldOffersAbandonedOnMovement;
    internal int CollectPresses;
    internal long CoinsFed;
    internal string LastReadout = string.Empty;
    /// <summary>
    /// The reel arrays start empty rather than null, so a slot that has never reported reels reads
    /// as having zero reels. Indexing into them before they are given a length throws.
    /// </summary>
    internal long[] ReelStepCounts = [];
    internal long[] ReelLastMoveCycles = [];
    internal bool[] ReelMoving = [];
    internal int[] ReelPositions = [];
}
