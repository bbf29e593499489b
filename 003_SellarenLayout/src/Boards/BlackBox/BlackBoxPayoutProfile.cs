namespace Sellaren.Layout.Boards.BlackBox;

/// <summary>A payout slide of a BLACKBOX game: the triac that drives it and what it pays a coin.</summary>
public sealed record BlackBoxPayoutProfile(int Triac, int Pence);
