namespace Sellaren.Core.Boards.Splus.Binding;

/// <summary>The names of an S+ board's connection points: the reel step lines and the digit strobes.</summary>
public static class SplusConnections
{
    public static IReadOnlyList<string> ReelLines { get; } = BoardDevices.Points("reel", 5);
    public static IReadOnlyList<string> DigitBanks { get; } = BoardDevices.Points("digits", 4, 0);
}
