using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Proconn;

/// <summary>What a Proconn board is built with: its program, its reels, its switches and what is fitted to it.</summary>
public sealed record ProconnConfiguration
{
    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;

    /// <summary>The devices fitted; null for the board's defaults.</summary>
    public BoardFitment? Fitment { get; init; }

    public byte Dip1 { get; init; }
    /// <summary>The program ROM image.</summary>
    public required byte[] ProgramRom { get; init; }

    public byte[] SoundRom { get; init; }
    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; }

    public int ReelHalfSteps { get; init; }
    /// <summary>Steps a turn of each reel.</summary>
    public IReadOnlyList<int> ReelSteps { get; init; } = [];

    public int ReelOptoInvertMask { get; init; }
    public int ReelIndexStart { get; init; }
    public int ReelIndexEnd { get; init; }
    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; }

    /// <summary>The coin lines and what each coin is worth.</summary>
    public IReadOnlyList<(byte Code, int Pence)> Coins { get; init; } = [];

    public bool DataLogger { get; init; }
    public bool TwoWireReels { get; init; }
    public IReadOnlyList<byte> PortKey { get; init; } = [];
    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }
}
