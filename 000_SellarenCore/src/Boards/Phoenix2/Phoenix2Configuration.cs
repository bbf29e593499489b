namespace Sellaren.Core.Boards.Phoenix2;

/// <summary>What a Phoenix 2 board is built with: its program and sample ROMs, its reels and switches.</summary>
public sealed record Phoenix2Configuration
{
    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;

    public required byte[] ProgramImage { get; init; }
    public byte[] SampleRom { get; init; }
    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; }

    public int? FontAddress { get; init; }
    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; }

    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }
}
