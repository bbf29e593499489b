namespace Sellaren.Core.Boards.Astra.Binding;

/// <summary>The names of an Astra board's connection points: reel coils and optos and the muxed coin lines.</summary>
public static class AstraConnections
{
    public static IReadOnlyList<string> ReelCoils { get; } = BoardDevices.Points("reel", 6);
    public static IReadOnlyList<string> ReelOptos { get; } = BoardDevices.Points("opto", 6);

    /// <summary>The point of the coin lines <paramref name="lines"/> sets, 1 to 31.</summary>
    public static string CoinPoint(byte lines) => "lines$" + lines.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The coin lines a point names, as a mask; false for a point that is not one.</summary>
    public static bool TryParseCoin(string? point, out byte lines)
    {
        lines = 0;
        return point is { Length: 8 } && point.StartsWith("lines$", StringComparison.Ordinal)
            && byte.TryParse(point.AsSpan(6), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out lines)
            && lines is > 0 and < 32;
    }
}
