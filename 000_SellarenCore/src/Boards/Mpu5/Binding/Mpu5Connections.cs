namespace Sellaren.Core.Boards.Mpu5.Binding;

/// <summary>The names of an MPU5 board's connection points: the door-input codes its coin mech sets.</summary>
public static class Mpu5Connections
{
    /// <summary>Door-input code <paramref name="code"/>'s point.</summary>
    public static string DoorPoint(byte code) => "door$" + code.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The door-input code a point names; false for a point that is not one.</summary>
    public static bool TryParseDoor(string? point, out byte code)
    {
        code = 0;
        return point is { Length: 7 } && point.StartsWith("door$", StringComparison.Ordinal)
            && byte.TryParse(point.AsSpan(5), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out code)
            && code != 0;
    }
}
