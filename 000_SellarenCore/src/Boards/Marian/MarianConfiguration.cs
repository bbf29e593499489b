namespace Sellaren.Core.Boards.Marian;

/// <summary>What a Marian board is built with: its program image, its reels, its switches and DIPs.</summary>
public sealed record MarianConfiguration
{
    public required byte[] Program { get; init; }
    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; }

    public IReadOnlyList<int> ReelStarts { get; init; } = [];
    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; }

    public byte Dips { get; init; }
    public int TokenPence { get; init; }
    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;
}
