using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Core.Boards.Mpu2;

/// <summary>What an MPU2 board is built with: its program, its reels, its switches and what is fitted to it.</summary>
public sealed record Mpu2Configuration
{
    /// <summary>The program ROM image.</summary>
    public required IReadOnlyList<byte[]> ProgramRom { get; init; }

    /// <summary>How many reels the cabinet has.</summary>
    public int Reels { get; init; }

    public IReadOnlyList<(int Start, int End)> ReelOptoWindows { get; init; } = [];
    /// <summary>Steps a turn of each reel.</summary>
    public IReadOnlyList<int> ReelSteps { get; init; } = [];

    public IReadOnlyList<int> ReelPositions { get; init; } = [];
    public IReadOnlyList<int> SlidePence { get; init; } = [];
    /// <summary>The coin lines and what each coin is worth.</summary>
    public IReadOnlyList<(int Line, int Pence)> Coins { get; init; } = [];

    /// <summary>The devices fitted; null for the board's defaults.</summary>
    public BoardFitment? Fitment { get; init; }

    /// <summary>The sample rate sound is rendered at.</summary>
    public int SampleRate { get; init; } = 48_000;

    public IReadOnlyList<bool> ReelOptoInverted { get; init; } = [];
    public int LampRelayTriac { get; init; }
    /// <summary>The resting switch levels, one byte a column.</summary>
    public byte[] Switches { get; init; }

    public IReadOnlyList<(int Triac, int UnitsIn, int UnitsOut)> TriacMeters { get; init; } = [];
    /// <summary>The RAM the board powers up with; null for a cold start.</summary>
    public byte[]? InitialRam { get; init; }
}
