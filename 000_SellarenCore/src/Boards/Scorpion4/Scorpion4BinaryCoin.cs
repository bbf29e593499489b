namespace Sellaren.Core.Boards.Scorpion4;

/// <summary>A coin a Scorpion 4 mech signals in binary: what it is worth and the coin lines it sets together.</summary>
public sealed record Scorpion4BinaryCoin(int Pence, byte Lines);
