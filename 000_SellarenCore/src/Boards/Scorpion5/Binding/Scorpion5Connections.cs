namespace Sellaren.Core.Boards.Scorpion5.Binding;

/// <summary>The names of a Scorpion 5 board's connection points: the reel coils and optos.</summary>
public static class Scorpion5Connections
{
    public static IReadOnlyList<string> ReelCoils { get; } = BoardDevices.Points("reel", 4);
    public static IReadOnlyList<string> ReelOptos { get; } = BoardDevices.Points("opto", 4);
}
