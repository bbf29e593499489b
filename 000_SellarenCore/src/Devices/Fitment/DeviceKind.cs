namespace Sellaren.Core.Devices.Fitment;

/// <summary>
/// The kind of a device a cabinet carries: what its settings are and which
/// shared reader and writer handle them.
/// </summary>
public enum DeviceKind
{
    /// <summary>A stepper reel: its coils and its index opto.</summary>
    Reel,
    /// <summary>A coin hopper, payout slide or tube.</summary>
    Hopper,
    /// <summary>A coin mech: one line (or line pattern) per coin.</summary>
    CoinMech,
    /// <summary>A lamp bank.</summary>
    Lamps,
    /// <summary>A segment, digit or dot display.</summary>
    SegmentDisplay,
    /// <summary>A bank of DIP switches.</summary>
    DipBank,
    /// <summary>A Scorpion 5 mini underfloor unit.</summary>
    MiniUnderfloor,
    /// <summary>A Scorpion 5 mimic dual reel.</summary>
    MimicDualReel,
    /// <summary>A Scorpion 5 mimic reel.</summary>
    MimicReel,
    /// <summary>A Scorpion 5 mechanics board.</summary>
    Mechanics,
    /// <summary>A Scorpion 5 wheel unit.</summary>
    Wheels,
    /// <summary>A Scorpion 5 mimic wheel unit.</summary>
    MimicWheels,
}
