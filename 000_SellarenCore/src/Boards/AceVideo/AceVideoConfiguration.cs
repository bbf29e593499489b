using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.AceVideo;

/// <summary>What an ACE video board is built with: its program, its reels, its switches and what is fitted to it.</summary>
public sealed record AceVideoConfiguration
{
    /// <summary>The devices fitted; null for the board's defaults.</summary>
    public BoardFitment? Fitment { get; init; }

    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;

    /// <summary>The program ROM image.</summary>
    public required byte[] ProgramRom { get; init; }

    public byte[] GraphicsRom { get; init; }
    /// <summary>The coin lines and what each coin is worth.</summary>
    public IReadOnlyList<(byte Line, int Pence)> Coins { get; init; } = [];

    public IReadOnlyList<int> TubePence { get; init; } = [];
    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; }

    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }
}
