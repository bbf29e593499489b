namespace Sellaren.Core.Boards.Sru.Binding;

/// <summary>The names of an SRU board's connection points: reel coils and optos, and inputs.</summary>
public static class SruConnections
{
    public static IReadOnlyList<string> ReelCoils { get; } = BoardDevices.Points("reel", 3);
    public static IReadOnlyList<string> ReelOptos { get; } = BoardDevices.Points("opto", 3);

    /// <summary>Input <paramref name="input"/>'s point.</summary>
    public static string InputPoint(int input) => "in" + input.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The input a point names; false for a point that is not one.</summary>
    public static bool TryParseInput(string? point, out int input)
    {
        if (BoardDevices.TryParse(point, "in", out input) && input is >= 0 and < 24) return true;
        input = -1;
        return false;
    }
}
