namespace Sellaren.Core.Boards.PclMaxi.Binding;

/// <summary>The names of a PCL Maxi board's connection points: the ports of its reel controller.</summary>
public static class PclMaxiConnections
{
    public static IReadOnlyList<string> ReelPorts { get; } = BoardDevices.Points("reel", 4);
}
