namespace Sellaren.Core.Boards.Sys80.Binding;

/// <summary>The names of a System 80 board's connection points: reel coils and optos, and inputs.</summary>
public static class Sys80Connections
{
    public static IReadOnlyList<string> ReelCoils { get; } = BoardDevices.Points("reel", 4);
    public static IReadOnlyList<string> ReelOptos { get; } = BoardDevices.Points("opto", 4);

    /// <summary>Input <paramref name="input"/>'s point.</summary>
    public static string InputPoint(int input) => "in" + input.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The input a point names; false for a point that is not one.</summary>
    public static bool TryParseInput(string? point, out int input)
    {
        if (BoardDevices.TryParse(point, "in", out input) && input is >= 0 and < 32) return true;
        input = -1;
        return false;
    }
}
