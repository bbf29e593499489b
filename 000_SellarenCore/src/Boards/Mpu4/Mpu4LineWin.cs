namespace Sellaren.Core.Boards.Mpu4;

/// <summary>One win on the line: the symbols each reel must show, as a mask a reel, and what it pays.</summary>
public sealed record Mpu4LineWin(byte[] ReelMasks, int Pence)
{
    /// <summary>Whether <paramref name="symbols"/> (one a reel) make this win.</summary>
    public bool Matches(IReadOnlyList<byte> symbols)
        => symbols.Count >= ReelMasks.Length && ReelMasks.Select((mask, reel) => (symbols[reel] & mask) != 0).All(hit => hit);
}
