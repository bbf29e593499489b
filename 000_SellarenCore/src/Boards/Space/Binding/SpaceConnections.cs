namespace Sellaren.Core.Boards.Space.Binding;

/// <summary>The names of a Space board's connection points: reel units, tubes and coin lines.</summary>
public static class SpaceConnections
{
    public static IReadOnlyList<string> ReelUnits { get; } = BoardDevices.Points("reel", 4);
    public static IReadOnlyList<string> Tubes { get; } = BoardDevices.Points("tube", 4, 0);

    /// <summary>Coin line <paramref name="line"/>'s point.</summary>
    public static string CoinPoint(int line) => "coin" + line.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The coin line a point names; false for a point that is not one.</summary>
    public static bool TryParseCoin(string? point, out int line)
    {
        if (BoardDevices.TryParse(point, "coin", out line) && line is >= 0 and < 8) return true;
        line = -1;
        return false;
    }
}
