using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Sys5;

/// <summary>What a System 5 board is built with: its program, its reels, its switches and what is fitted to it.</summary>
public sealed record Sys5Configuration
{
    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;

    /// <summary>The devices fitted; null for the board's defaults.</summary>
    public BoardFitment? Fitment { get; init; }

    public byte Dip1 { get; init; }
    public byte Dip2 { get; init; }
    /// <summary>The program ROM image.</summary>
    public required byte[] ProgramRom { get; init; }

    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; }

    public int ReelHalfSteps { get; init; }
    public int ReelIndexStart { get; init; }
    public int ReelIndexEnd { get; init; }
    public IReadOnlyList<(int Start, int End)> ReelIndexWindows { get; init; } = [];
    /// <summary>Steps a turn of each reel.</summary>
    public IReadOnlyList<int> ReelSteps { get; init; } = [];

    public byte[] SoundRom { get; init; }
    public int ReelOptoInvertMask { get; init; }
    public byte Rotary { get; init; }
    public byte ExtensionPort { get; init; }
    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; }

    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    public Sys5SoundChip SoundChip { get; init; }
}
