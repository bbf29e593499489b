namespace Sellaren.Core.Boards.Mps2.Binding;

/// <summary>The names of an MPS2 board's connection points: reel units and inputs.</summary>
public static class Mps2Connections
{
    public static IReadOnlyList<string> ReelUnits { get; } = BoardDevices.Points("reel", 8);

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
