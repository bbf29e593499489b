namespace Sellaren.Core.Boards.SummitVideo;

/// <summary>What a Summit video board is built with: its program and graphics ROMs, its frame rate and its scroll.</summary>
public sealed record SummitVideoConfiguration
{
    public required byte[] ProgramRom { get; init; }
    public byte[] GraphicsRom { get; init; }
    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; }

    public int FrameHz { get; init; }
    public SummitVideoScroll Scroll { get; init; }
    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;
}
