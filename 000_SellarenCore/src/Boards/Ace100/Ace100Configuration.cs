namespace Sellaren.Core.Boards.Ace100;

/// <summary>What an ACE 100 board is built with: its program, its wiring, its percentage and its reels.</summary>
public sealed record Ace100Configuration
{
    public required byte[] ProgramRom { get; init; }
    public Ace100Wiring Wiring { get; init; }
    public int Percentage { get; init; }
    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    public IReadOnlyList<int> ReelStops { get; init; } = [];
    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;
}
