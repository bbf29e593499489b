namespace Sellaren.Core.Boards.Mpu3.Binding;

/// <summary>The names of an MPU3 board's connection points: reel lines and optos, triacs and inputs.</summary>
public static class Mpu3Connections
{
    public static IReadOnlyList<string> ReelLines { get; } = BoardDevices.Points("reel", 4);
    public static IReadOnlyList<string> ReelOptos { get; } = BoardDevices.Points("opto", 4);
    public static IReadOnlyList<string> Triacs { get; } = BoardDevices.Points("triac", 8, 0);

    /// <summary>Input <paramref name="input"/>'s point.</summary>
    public static string InputPoint(int input) => "in" + input.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The input a point names; false for a point that is not one.</summary>
    public static bool TryParseInput(string? point, out int input)
    {
        if (BoardDevices.TryParse(point, "in", out input) && input is >= 0 and < 48) return true;
        input = -1;
        return false;
    }
}
