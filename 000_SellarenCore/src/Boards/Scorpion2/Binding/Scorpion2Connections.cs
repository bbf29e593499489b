namespace Sellaren.Core.Boards.Scorpion2.Binding;

/// <summary>The names of a Scorpion 2 board's connection points: reels, slides, coin lines and inputs.</summary>
public static class Scorpion2Connections
{
    public static IReadOnlyList<string> ReelCoils { get; } = BoardDevices.Points("reel", 6);
    public static IReadOnlyList<string> ReelOptos { get; } = BoardDevices.Points("opto", 6);
    public static IReadOnlyList<string> Slides { get; } = BoardDevices.Points("slide", 8, 0);

    /// <summary>Coin line <paramref name="line"/>'s point.</summary>
    public static string CoinPoint(int line) => "coin" + line.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Input <paramref name="input"/>'s point.</summary>
    public static string InputPoint(int input) => "in" + input.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The coin line a point names; false for a point that is not one.</summary>
    public static bool TryParseCoin(string? point, out int line)
    {
        if (BoardDevices.TryParse(point, "coin", out line) && line is >= 0 and < 8) return true;
        line = -1;
        return false;
    }
}
