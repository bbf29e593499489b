namespace Sellaren.Core.Boards.Scorpion4;

/// <summary>One reading of a Scorpion 4 game's books.</summary>
/// <param name="LastStakePence">What the last game staked: the rise in the wagered total since the reading before.</param>
public sealed record Scorpion4AccountingReading(long CreditPence, long WageredPence, long WinningsPence, long LastStakePence, int? GamePercent);
