namespace Sellaren.Core.Boards.Sys5.Binding;

/// <summary>The names of a System 5 board's connection points: reels, triacs and coin lines.</summary>
public static class Sys5Connections
{
    public static IReadOnlyList<string> ReelCoils { get; } = BoardDevices.Points("reel", 6);
    public static IReadOnlyList<string> ReelOptos { get; } = BoardDevices.Points("opto", 6);
    public static IReadOnlyList<string> Triacs { get; } = BoardDevices.Points("triac", 8, 0);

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
