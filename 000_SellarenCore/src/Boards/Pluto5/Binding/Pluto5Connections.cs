namespace Sellaren.Core.Boards.Pluto5.Binding;

/// <summary>The names of a Pluto 5 board's connection points: the reel coils and optos.</summary>
public static class Pluto5Connections
{
    public static IReadOnlyList<string> ReelCoils { get; } = BoardDevices.Points("reel", 6);
    public static IReadOnlyList<string> ReelOptos { get; } = BoardDevices.Points("opto", 6);
}
