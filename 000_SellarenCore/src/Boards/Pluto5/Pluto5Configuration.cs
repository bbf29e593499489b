using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Pluto5;

/// <summary>What a Pluto 5 board is built with: its program, its reels, its switches and what is fitted to it.</summary>
public sealed record Pluto5Configuration
{
    /// <summary>The program ROM image.</summary>
    public required byte[] ProgramRom { get; init; }

    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; }

    public IReadOnlyList<int> ReelPositions { get; init; } = [];
    public IReadOnlyList<(int Start, int End)> ReelIndexWindows { get; init; } = [];
    public int ReelOptoInvertMask { get; init; }
    public byte Dip1 { get; init; }
    public byte Dip2 { get; init; }
    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; }

    public bool SecMeter { get; init; }
    public IReadOnlyList<(string Label, long Value)> SecMeters { get; init; } = [];
    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    /// <summary>The devices fitted; null for the board's defaults.</summary>
    public BoardFitment? Fitment { get; init; }

    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;
}
