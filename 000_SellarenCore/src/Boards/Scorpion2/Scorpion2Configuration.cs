using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Scorpion2;

/// <summary>What a Scorpion 2 board is built with: its program, sound and dot-matrix ROMs, its reels, slides and coins.</summary>
public sealed record Scorpion2Configuration
{
    /// <summary>The program ROM files, in address order, before any descrambling.</summary>
    public required IReadOnlyList<byte[]> ProgramRom { get; init; }

    /// <summary>Whether the program must be descrambled before it runs.</summary>
    public bool Scrambled { get; init; }

    public byte[]? SoundRom { get; init; }
    public byte[]? DotMatrixRom { get; init; }

    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; } = 4;

    public int ReelIndexStart { get; init; } = 1;
    public int ReelIndexEnd { get; init; } = 3;

    /// <summary>The payout slides.</summary>
    public IReadOnlyList<Scorpion2Slide> PayoutSlides { get; init; } = [];

    /// <summary>What each coin the mech takes is worth.</summary>
    public IReadOnlyList<int> CoinsPence { get; init; } = [];

    /// <summary>The resting switch levels, one byte a strobe.</summary>
    public byte[] Switches { get; init; } = new byte[8];

    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    public int SampleRate { get; init; } = 48_000;

    /// <summary>The devices fitted; null for the board's defaults.</summary>
    public BoardFitment? Fitment { get; init; }
}
