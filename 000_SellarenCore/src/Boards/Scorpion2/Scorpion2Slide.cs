namespace Sellaren.Core.Boards.Scorpion2;

/// <summary>One Scorpion 2 payout slide: its triac, what it pays a coin, and the input its coin sensor is read on (-1 for none).</summary>
public sealed record Scorpion2Slide(int Slide, int CoinPence, int SensorInput = -1);
