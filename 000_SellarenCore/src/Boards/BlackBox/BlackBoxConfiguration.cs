namespace Sellaren.Core.Boards.BlackBox;

/// <summary>What a Black Box board is built with: its program, its reels, its coins and its payouts.</summary>
public sealed record BlackBoxConfiguration
{
    public required byte[] ProgramImage { get; init; }
    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; } = 3;

    /// <summary>Steps a turn of each reel.</summary>
    public int ReelSteps { get; init; } = 200;

    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }

    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; } = new byte[6];

    /// <summary>Whether battery-backed RAM is fitted.</summary>
    public bool NvramFitted { get; init; } = true;
    public int ToneMode { get; init; }
    /// <summary>The coins the board takes and the inputs they arrive on.</summary>
    public IReadOnlyList<(int Pence, int Input)> Coins { get; init; } = [];
    /// <summary>The payout slides: the triac each is on and what it pays.</summary>
    public IReadOnlyList<(int Triac, int Pence)> Payouts { get; init; } = [];
    /// <summary>Whether the board's sound is rendered.</summary>
    public bool Audio { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;

    /// <summary>Whether the board's reels and slides move in real time, rather than as fast as the program drives them.</summary>
    public bool Realtime { get; init; }
}
