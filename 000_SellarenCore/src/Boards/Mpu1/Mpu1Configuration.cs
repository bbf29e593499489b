namespace Sellaren.Core.Boards.Mpu1;

/// <summary>What an MPU1 board is built with: the cartridge assembled over its program, its wiring and its reels.</summary>
public sealed record Mpu1Configuration
{
    public required byte[] Cartridge { get; init; }
    public Mpu1Wiring Wiring { get; init; }
    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; }

    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte Switches { get; init; }

    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;
}
