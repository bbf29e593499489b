using Sellaren.Core.Cpu.Tms99xx;
using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Mps2;

/// <summary>What an MPS2 board is built with: its program, reels, DIPs, payout and coin inputs.</summary>
public sealed record Mps2Configuration
{
    /// <summary>The program ROM image.</summary>
    public required byte[] ProgramRom { get; init; }

    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; } = 3;

    /// <summary>Steps a turn of each of the eight reel channels.</summary>
    public IReadOnlyList<int> ReelSteps { get; init; } = [200, 200, 200, 200, 200, 200, 200, 200];

    public byte Dip1 { get; init; }
    public byte Dip2 { get; init; }

    /// <summary>The percentage rotary switch's position.</summary>
    public int Rotary { get; init; }

    /// <summary>Whether a hopper is fitted in place of the coin tubes.</summary>
    public bool Hopper { get; init; }

    /// <summary>What one hopper coin is worth.</summary>
    public int HopperPence { get; init; } = 100;

    /// <summary>The outputs that fire each coin tube; null for the standard four.</summary>
    public IReadOnlyList<int>? TubeOutputs { get; init; }

    /// <summary>The coin inputs and what each coin is worth.</summary>
    public IReadOnlyList<(int Input, int Pence)> Coins { get; init; } = [];

    /// <summary>The resting switch levels, four bytes.</summary>
    public byte[] Switches { get; init; } = new byte[4];

    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    public Tms99xxTiming CpuTiming { get; init; } = Tms99xxTiming.Stock;

    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    public int SampleRate { get; init; } = 48_000;

    /// <summary>The devices fitted; null for the board's defaults.</summary>
    public BoardFitment? Fitment { get; init; }
}
