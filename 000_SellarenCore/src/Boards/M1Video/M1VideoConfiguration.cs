namespace Sellaren.Core.Boards.M1Video;

/// <summary>What an M1 video board is built with: its program, reel and sound ROMs, its reels and DIPs.</summary>
public sealed record M1VideoConfiguration
{
    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;

    public required byte[] ProgramImage { get; init; }
    public byte[] ReelRom { get; init; }
    public byte[] SoundRom { get; init; }
    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; }

    public byte Dip1 { get; init; }
    public int ReelDips { get; init; }
    public IReadOnlyList<int> ReelPositions { get; init; } = [];
    public bool TimerInterrupt { get; init; }
    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; }
}
