namespace Sellaren.Core.Devices.Fitment;

/// <summary>
/// The kind of a device a cabinet carries: what its settings are and which
/// shared reader and writer handle them.
/// </summary>
/// <remarks>
/// Each board's catalogue names its devices in its own words - a Scorpion 1
/// "coil port" and an MPU4 "reel" are both reels - so those words are kept
/// as other names of the kind they are.
/// </remarks>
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

    Reels = Reel,
    ReelStepper = Reel,
    ReelMachine = Reel,
    ReelMechanism = Reel,
    ReelController = Reel,
    ProgrammableReelController = Reel,
    ReelCoils = Reel,
    ReelOptics = Reel,
    CoilPort = Reel,
    ElectroMechanical = Reel,
    GenericIo = Reel,

    Hoppers = Hopper,
    Slide = Hopper,
    Motor = Hopper,
    Tube = Hopper,
    Autoplay = Hopper,
    Pia641 = Hopper,

    CoinMechanism = CoinMech,
    MuxedCoinMech = CoinMech,
    CoinMechBank = CoinMech,
    ParallelLines = CoinMech,
    Pia642 = CoinMech,

    LampBank = Lamps,
    LampDriver = Lamps,
    Games16LampBoard = Lamps,
    SerialPort = Lamps,

    SevenSegment = SegmentDisplay,
    Digits = SegmentDisplay,
    LedDigits = SegmentDisplay,
    LedDisplay = SegmentDisplay,
    DigitalDisplay = SegmentDisplay,
    Display = SegmentDisplay,
    DotMatrix = SegmentDisplay,
    Games16LedBoard = SegmentDisplay,
    Leds = SegmentDisplay,

    DipBanks = DipBank,
    Dips = DipBank,
    Dip = DipBank,
    Switches = DipBank,
}
