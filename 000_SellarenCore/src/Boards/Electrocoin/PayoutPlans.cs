namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>A game that pays from coin tubes rather than a hopper: the token tube's coin and the third tube, where fitted.</summary>
public sealed record PayoutTubePlan
{
    /// <summary>The cash tube's coin, in pence.</summary>
    public int CashCoinPence { get; init; } = 100;

    /// <summary>The token tube's coin, in pence.</summary>
    public int TokenCoinPence { get; init; } = 20;

    /// <summary>The output line of the third tube's solenoid; null where there is no third tube.</summary>
    public int? ThirdTube { get; init; }

    /// <summary>The third tube's coin, in pence.</summary>
    public int ThirdTubeCoinPence { get; init; }
}

/// <summary>A second (token) hopper: its coin, and the lines its motor and opto sit on.</summary>
public sealed record SecondHopperPlan
{
    public int CoinValuePence { get; init; } = 20;
    /// <summary>The output port driving the motor.</summary>
    public int MotorPort { get; init; }
    /// <summary>The motor's bit within its port, as a mask.</summary>
    public byte MotorBit { get; init; }
    /// <summary>The input port the exit opto reads on.</summary>
    public int OptoPort { get; init; }
    /// <summary>The opto's bit within its port, as a mask.</summary>
    public byte OptoBit { get; init; }
}

/// <summary>A game's SEC (security) meter receiver.</summary>
public sealed record ElectrocoinSecMeter
{
    /// <summary>Whether the receiver keeps the increments it is sent, so they stand in for missing audit meters.</summary>
    public bool CapturesIncrements { get; init; }
}

/// <summary>A game with electromechanical meters.</summary>
public sealed record MechanicalMeterPlan
{
    /// <summary>Whether the audit RAM also holds the meters' readings.</summary>
    public bool ReadingsFromAuditRam { get; init; }
}

/// <summary>Where a game raises its "P" (payout) alarm, for the alarm dumper.</summary>
/// <param name="EntryPc">The alarm routine's entry.</param>
/// <param name="BypassPc">The address that bypasses it; 0 where none is known.</param>
public sealed record PpAlarmPlan(ushort EntryPc, ushort BypassPc);
