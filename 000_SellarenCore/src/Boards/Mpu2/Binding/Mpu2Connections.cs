namespace Sellaren.Core.Boards.Mpu2.Binding;

/// <summary>The names of an MPU2 board's connection points: reel lines and optos, triacs and coin lines.</summary>
public static class Mpu2Connections
{
    /// <summary>Each reel's four drive lines, reels one to six.</summary>
    public static IReadOnlyList<string> ReelLines { get; } = BoardDevices.Points("reel", 6);

    /// <summary>Each reel's index opto, reels one to six.</summary>
    public static IReadOnlyList<string> ReelOptos { get; } = BoardDevices.Points("opto", 6);

    /// <summary>The four coin lines.</summary>
    public static IReadOnlyList<string> CoinLinePoints { get; } = BoardDevices.Points("coin", 4, 0);

    /// <summary>Triac <paramref name="triac"/>'s point, 0 to 13.</summary>
    public static string TriacPoint(int triac) => "triac" + triac.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The coin line a point names, or -1 for a point that is not one.</summary>
    public static int CoinLine(string point)
        => BoardDevices.TryParse(point, "coin", out var line) && line is >= 0 and < 4 ? line : -1;
}
