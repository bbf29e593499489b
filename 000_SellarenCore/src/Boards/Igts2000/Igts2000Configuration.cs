namespace Sellaren.Core.Boards.Igts2000;

/// <summary>What an IGT S2000 board is built with: its boot, game, video and display ROMs, its reels and memories.</summary>
public sealed record Igts2000Configuration
{
    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;

    public byte[] BootRom { get; init; }
    public required byte[] GameRom { get; init; }
    public byte[] VsRom { get; init; }
    public byte[] VfdRom { get; init; }
    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; }

    public IReadOnlyList<int> ReelSteps { get; init; } = [];
    public IReadOnlyList<int> ReelPositions { get; init; } = [];
    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; }

    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    public byte[] InitialEeprom { get; init; }
}
