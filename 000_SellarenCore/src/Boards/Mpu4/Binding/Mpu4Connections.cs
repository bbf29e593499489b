using System.Globalization;

namespace Sellaren.Core.Boards.Mpu4.Binding;

/// <summary>The names of an MPU4 board's connection points: reel coils and optos, switch inputs and the AUX2 coin lines.</summary>
public static class Mpu4Connections
{
    public static IReadOnlyList<string> ReelCoils { get; } = BoardDevices.Points("reel", 6);
    public static IReadOnlyList<string> ReelOptos { get; } = BoardDevices.Points("opto", 6);

    /// <summary>Switch input <paramref name="input"/>'s point.</summary>
    public static string SwitchPoint(int input) => "sw" + input.ToString(CultureInfo.InvariantCulture);

    /// <summary>The switch input a point names; false for a point that is not one.</summary>
    public static bool TryParseSwitch(string? point, out int input)
    {
        if (BoardDevices.TryParse(point, "sw", out input) && input is >= 0 and < 64) return true;
        input = -1;
        return false;
    }

    /// <summary>The point of the AUX2 lines <paramref name="lines"/> sets.</summary>
    public static string Aux2Point(byte lines) => "aux2:0x" + lines.ToString("X2", CultureInfo.InvariantCulture);

    /// <summary>The AUX2 lines a point names, as a mask; false for a point that is not one.</summary>
    public static bool TryParseAux2(string? point, out byte lines)
    {
        lines = 0;
        return point is { Length: 9 } && point.StartsWith("aux2:0x", StringComparison.Ordinal)
            && byte.TryParse(point.AsSpan(7), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out lines) && lines != 0;
    }
}
