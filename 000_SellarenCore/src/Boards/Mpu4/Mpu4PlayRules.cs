namespace Sellaren.Core.Boards.Mpu4;

/// <summary>
/// How an MPU4 game plays, for a player that plays it well: its reel strips and how reel steps
/// read as stops, its wins, its feature, and the lamps and switches that offer holds, nudges and
/// the roll.
/// </summary>
public sealed record Mpu4PlayRules
{
    public int ReelCount { get; init; }
    public int Stops { get; init; }
    public int Rows { get; init; }
    public int WinRow { get; init; }

    /// <summary>Each reel's strip: a symbol byte a stop.</summary>
    public IReadOnlyList<byte[]> Strips { get; init; } = [];

    public int StepsPerStop { get; init; }
    public int PositionOffset { get; init; }
    public int PositionDirection { get; init; } = 1;
    public int NudgeStep { get; init; }
    public IReadOnlyList<Mpu4LineWin> LineWins { get; init; } = [];
    public byte FeatureMask { get; init; }
    public byte[] PairRanking { get; init; } = [];
    public Mpu4Switch Roll { get; init; }
    public int StartLamp { get; init; }
    public int RollLamp { get; init; }
    public IReadOnlyList<int> HoldLamps { get; init; } = [];
    public int NudgeLamp { get; init; }
    public Mpu4RamCell? NudgesRemaining { get; init; }
    public Mpu4RamCell? FeatureActive { get; init; }
    public Mpu4RamCell? FeatureCode { get; init; }
    public int MaxHeldSpins { get; init; }

    /// <summary>The stop a reel at <paramref name="steps"/> shows on the win row.</summary>
    public int StopAt(int steps)
    {
        if (Stops <= 0 || StepsPerStop <= 0) return 0;
        var stop = (steps / StepsPerStop * Math.Sign(PositionDirection == 0 ? 1 : PositionDirection) + PositionOffset + WinRow) % Stops;
        return stop < 0 ? stop + Stops : stop;
    }
}
