namespace Sellaren.Core.Boards.Epoch;

/// <summary>What an Epoch board is built with: its program and sound ROMs, its clock, reels, DIPs and keys.</summary>
public sealed record EpochConfiguration
{
    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;

    public DateTime ClockStart { get; init; }
    public required byte[] ProgramImage { get; init; }
    public byte[] SoundRom { get; init; }
    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; }

    public bool SixReelBoard { get; init; }
    public byte Dip1 { get; init; }
    public byte Dip2 { get; init; }
    public int StakeKey { get; init; }
    public int JackpotKey { get; init; }
    public int PercentageKey { get; init; }
    public IReadOnlyList<int> ReelPositions { get; init; } = [];
    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; }

    public int? CoinEnableOutput { get; init; }
}
