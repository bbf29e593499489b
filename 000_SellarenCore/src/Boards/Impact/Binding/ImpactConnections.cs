namespace Sellaren.Core.Boards.Impact.Binding;

/// <summary>The names of an Impact board's connection points: reels, hoppers and coin lines.</summary>
public static class ImpactConnections
{
    public static IReadOnlyList<string> ReelCoils { get; } = BoardDevices.Points("reel", 6);
    public static IReadOnlyList<string> ReelOptos { get; } = BoardDevices.Points("opto", 6);
    public static IReadOnlyList<string> HopperMotors { get; } = BoardDevices.Points("hopper", 2);
    public static IReadOnlyList<string> HopperOptos { get; } = BoardDevices.Points("hopperOpto", 2);

    /// <summary>The PPI port A bit each hopper motor is on.</summary>
    public static IReadOnlyList<int> MotorBits { get; } = [0, 1];

    /// <summary>The PPI port B bit each hopper opto is read on.</summary>
    public static IReadOnlyList<int> OptoBits { get; } = [6, 7];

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
