namespace Sellaren.Core.Boards.Mach2000.Binding;

/// <summary>The names of a Mach 2000 board's connection points: reel units, slides and coin lines.</summary>
public static class Mach2000Connections
{
    public static IReadOnlyList<string> ReelUnits { get; } = BoardDevices.Points("reel", 4);
    public static IReadOnlyList<string> Slides { get; } = BoardDevices.Points("slide", 4, 0);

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
