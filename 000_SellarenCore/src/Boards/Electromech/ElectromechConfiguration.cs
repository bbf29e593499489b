namespace Sellaren.Core.Boards.Electromech;

/// <summary>What an electromech is built with: its circuit, its coins and payouts, its start switch and reel stops.</summary>
public sealed record ElectromechConfiguration
{
    /// <summary>The circuit's netlist.</summary>
    public required byte[] Netlist { get; init; }

    public IReadOnlyList<ElectromechCoin> Coins { get; init; } = [];
    public IReadOnlyList<ElectromechPayout> Payouts { get; init; } = [];

    /// <summary>The switch the start button trips, or null.</summary>
    public int? StartSwitch { get; init; }

    /// <summary>Each reel's resting stop.</summary>
    public IReadOnlyList<int> ReelStops { get; init; } = [];

    /// <summary>Whether the machine's sound is rendered.</summary>
    public bool Audio { get; init; }

    public int SampleRate { get; init; } = 48_000;
}
