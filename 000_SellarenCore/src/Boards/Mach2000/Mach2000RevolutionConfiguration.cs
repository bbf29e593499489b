namespace Sellaren.Core.Boards.Mach2000;

/// <summary>What a Mach 2000 Revolution board is built with: its master and slave programs, its reels, slides and coins.</summary>
public sealed record Mach2000RevolutionConfiguration
{
    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;

    public required byte[] MasterRom { get; init; }
    public byte[] SlaveRom { get; init; }
    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; }

    public IReadOnlyList<int> ReelSteps { get; init; } = [];
    public IReadOnlyList<int> SlidePence { get; init; } = [];
    public IReadOnlyList<(byte Line, int Pence)> Coins { get; init; } = [];
    public byte Dip1 { get; init; }
    public byte Dip2 { get; init; }
    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; }

    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }
}
