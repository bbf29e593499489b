using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Splus;

/// <summary>What an S+ board is built with: its program, its reels, its switches and what is fitted to it.</summary>
public sealed record SplusConfiguration
{
    public byte Dip { get; init; }
    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;

    /// <summary>The devices fitted; null for the board's defaults.</summary>
    public BoardFitment? Fitment { get; init; }

    /// <summary>The program ROM image.</summary>
    public required byte[] ProgramRom { get; init; }

    public byte[] SlaveRom { get; init; }
    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; }

    /// <summary>Steps a turn of each reel.</summary>
    public IReadOnlyList<int> ReelSteps { get; init; } = [];

    public IReadOnlyList<int> ReelPositions { get; init; } = [];
    public int CoinPence { get; init; }
    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; }

    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    public byte[] InitialEeprom { get; init; }
}
