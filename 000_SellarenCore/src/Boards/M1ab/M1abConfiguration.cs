using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.M1ab;

/// <summary>What an M1A/B board is built with: its program, its reels, its switches and what is fitted to it.</summary>
public sealed record M1abConfiguration
{
    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;

    /// <summary>The devices fitted; null for the board's defaults.</summary>
    public BoardFitment? Fitment { get; init; }

    /// <summary>The program ROM image.</summary>
    public required IReadOnlyList<byte[]> ProgramRom { get; init; }

    public M1abSound Sound { get; init; }
    public byte[] SoundRom { get; init; }
    public int OkiSampleRateHz { get; init; }
    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; }

    public int ReelIndexStart { get; init; }
    public int ReelIndexEnd { get; init; }
    public bool OptoActiveHigh { get; init; }
    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; }

    public int CoinRow { get; init; }
    public IReadOnlyList<int> SlidePence { get; init; } = [];
    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    public byte[] DotMatrixRom { get; init; }
}
