namespace Sellaren.Core.Boards.Proconn.Binding;

/// <summary>The names of a Proconn board's connection points: reel drives and optos, PIO 4 port A and the coin codes.</summary>
public static class ProconnConnections
{
    public static IReadOnlyList<string> ReelDrives { get; } = BoardDevices.Points("reel", 6);
    public static IReadOnlyList<string> ReelOptos { get; } = BoardDevices.Points("opto", 6);

    /// <summary>The eight lines of PIO 4 port A, which drive the payout motors.</summary>
    public static IReadOnlyList<string> Pio4PortA { get; } = BoardDevices.Points("pio4a", 8, 0);

    /// <summary>Coin code <paramref name="code"/>'s point.</summary>
    public static string CoinPoint(byte code) => "code" + code.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The coin code a point names; false for a point that is not one.</summary>
    public static bool TryParseCoin(string? point, out byte code)
    {
        code = 0;
        return point is { Length: 6 } && point.StartsWith("code", StringComparison.Ordinal)
            && byte.TryParse(point.AsSpan(4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out code);
    }
}
