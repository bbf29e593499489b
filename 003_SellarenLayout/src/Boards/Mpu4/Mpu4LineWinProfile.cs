using Sellaren.Core.Boards.Mpu4;

namespace Sellaren.Layout.Boards.Mpu4;

/// <summary>One hexadecimal reel-mask pattern and its worth in pence.</summary>
public sealed record Mpu4LineWinProfile(string ReelMasks, int Pence)
{
    /// <summary>
    /// The hex text is parsed again on every call; the record keeps only the string form.
    /// </summary>
    public Mpu4LineWin ToLineWin() => new(Mpu4Profile.FromHex(ReelMasks), Pence);
}
