using Sellaren.Core.Cpu.Tms99xx;
using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Sru;

/// <summary>What an SRU board is built with: its program, its reels, its switches and what is fitted to it.</summary>
public sealed record SruConfiguration
{
    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;

    /// <summary>The devices fitted; null for the board's defaults.</summary>
    public BoardFitment? Fitment { get; init; }

    public required byte[] ProgramImage { get; init; }
    /// <summary>The coin lines and what each coin is worth.</summary>
    public IReadOnlyList<(int Input, int Pence)> Coins { get; init; } = [];

    public SruOutputMap Outputs { get; init; }
    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; }

    public int CardKilobytes { get; init; }
    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; }

    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    public Tms99xxTiming CpuTiming { get; init; }
}
