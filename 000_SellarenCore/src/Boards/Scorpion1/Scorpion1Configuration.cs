using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Scorpion1;

/// <summary>What a Scorpion 1 board is built with: its program and sound ROMs, its reels, its switches and what is fitted to it.</summary>
public sealed record Scorpion1Configuration
{
    /// <summary>The program ROM files, in order.</summary>
    public required IReadOnlyList<byte[]> ProgramRom { get; init; }

    /// <summary>The sound ROM, where the game has one.</summary>
    public byte[]? SoundRom { get; init; }

    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; } = 4;

    /// <summary>The first and last reel steps the index opto sees.</summary>
    public int ReelIndexStart { get; init; } = 1;
    public int ReelIndexEnd { get; init; } = 3;

    /// <summary>What each payout slide pays a coin, in pence.</summary>
    public IReadOnlyList<int>? SlidePence { get; init; }

    /// <summary>The coin lines and what each coin is worth.</summary>
    public IReadOnlyList<(int Line, int Pence)> Coins { get; init; } = [];

    /// <summary>The switch strobe the coin lines are read on.</summary>
    public int CoinStrobe { get; init; } = 3;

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
