namespace Sellaren.Core.Boards.Scorpion4.Binding;

/// <summary>The names of a Scorpion 4 board's connection points: reel coils and optos and the coin lines of I/O $240.</summary>
public static class Scorpion4Connections
{
    public static IReadOnlyList<string> ReelCoils { get; } = BoardDevices.Points("reel", 6);
    public static IReadOnlyList<string> ReelOptos { get; } = BoardDevices.Points("opto", 6);

    /// <summary>Coin line <paramref name="line"/>'s point.</summary>
    public static string CoinPoint(int line) => "coin" + line.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The coin lines a point names, as a mask: <c>coinN</c> for line N alone, or <c>lines$XX</c>
    /// for the lines a binary coin sets together. False for a point that is neither.
    /// </summary>
    public static bool TryParseCoinLines(string? point, out byte lines)
    {
        lines = 0;
        if (BoardDevices.TryParse(point, "coin", out var line) && line is >= 0 and < 8)
        {
            lines = (byte)(1 << line);
            return true;
        }
        return point is not null && point.StartsWith("lines$", StringComparison.Ordinal)
            && byte.TryParse(point.AsSpan(6), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out lines)
            && lines != 0;
    }
}
