namespace Sellaren.Core.Boards.BlackBox;

/// <summary>What a Black Box board is built with: its program, its reels, its coins and its payouts.</summary>
public sealed record BlackBoxConfiguration
{
    public required byte[] ProgramImage { get; init; }
    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; }

    public int ReelSteps { get; init; }
    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; }

    public bool NvramFitted { get; init; }
    public int ToneMode { get; init; }
    public IReadOnlyList<(int Pence, int Input)> Coins { get; init; } = [];
    public IReadOnlyList<(int Triac, int Pence)> Payouts { get; init; } = [];
    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;
}
