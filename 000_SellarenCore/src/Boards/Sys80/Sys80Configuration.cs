using Sellaren.Core.Cpu.Tms99xx;
using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Sys80;

/// <summary>What a System 80 board is built with: its program, its reels, its switches and what is fitted to it.</summary>
public sealed record Sys80Configuration
{
    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;

    /// <summary>The devices fitted; null for the board's defaults.</summary>
    public BoardFitment? Fitment { get; init; }

    public required byte[] ProgramImage { get; init; }
    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; }

    public int ReelHalfSteps { get; init; }
    /// <summary>Steps a turn of each reel.</summary>
    public IReadOnlyList<int> ReelSteps { get; init; } = [];

    public IReadOnlyList<(int First, int Last)> ReelIndexWindows { get; init; } = [];
    public IReadOnlyList<int> ReelPositions { get; init; } = [];
    /// <summary>The coin lines and what each coin is worth.</summary>
    public IReadOnlyList<(int Input, int Pence)> Coins { get; init; } = [];

    public IReadOnlyList<Sys80Io> Outputs { get; init; } = [];
    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; }

    public IReadOnlyDictionary<int, int> PayoutTriacs { get; init; }
    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    public Tms99xxTiming CpuTiming { get; init; }
}
