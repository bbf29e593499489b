namespace Sellaren.Core.Boards.Mmm;

/// <summary>What an MMM board is built with: its program, its reels, its switches and DIP.</summary>
public sealed record MmmConfiguration
{
    public required byte[] ProgramRom { get; init; }
    public int EpromSize { get; init; }
    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; }

    public byte Dip1 { get; init; }
    public IReadOnlyList<int> ReelPositions { get; init; } = [];
    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; }

    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;
}
