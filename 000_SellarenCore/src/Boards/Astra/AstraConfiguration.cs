using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Astra;

/// <summary>What an Astra board is built with: its program, its FPGA and I/O, its reels, keys and security meters.</summary>
public sealed record AstraConfiguration
{
    public required byte[] ProgramRom { get; init; }
    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    public int FpgaType { get; init; }
    public int IoType { get; init; }
    public int HopperType { get; init; }
    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; }

    public int Reel56Optos { get; init; }
    public int ReelIndexStart { get; init; }
    public int ReelIndexEnd { get; init; }
    public IReadOnlyList<(int Start, int End)> ReelIndexWindows { get; init; } = [];
    public int ReelOptoInvertMask { get; init; }
    public IReadOnlyList<int> ReelPositions { get; init; } = [];
    public IReadOnlyList<int> ReelSteps { get; init; } = [];
    public byte Dip1 { get; init; }
    public byte Dip2 { get; init; }
    public byte PercentageKey { get; init; }
    public byte JackpotKey { get; init; }
    public byte StakeKey { get; init; }
    public int LinkType { get; init; }
    public int IdDetect { get; init; }
    public IReadOnlyList<(string Label, uint Value)> SecMeters { get; init; } = [];
    public bool DataLogger { get; init; }
    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; }

    public bool CodedCoins { get; init; }
    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;

    /// <summary>The devices fitted; null for the board's defaults.</summary>
    public BoardFitment? Fitment { get; init; }

    public byte[]? SoundRom { get; init; }
}
