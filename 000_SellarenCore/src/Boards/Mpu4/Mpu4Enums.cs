namespace Sellaren.Core.Boards.Mpu4;

/// <summary>Which line drives an MPU4 cassette's hopper motor.</summary>
public enum Mpu4HopperMotor
{
    /// <summary>Meter output 5.</summary>
    Meter5,

    /// <summary>Triac 1.</summary>
    Triac1,

    /// <summary>IC4's CB2 line.</summary>
    Ic4Cb2,

    /// <summary>Meter output 7.</summary>
    Meter7,
}

/// <summary>Which line, if any, tests an MPU4 cassette's hopper.</summary>
public enum Mpu4HopperTestLine
{
    None,

    /// <summary>Triac 3.</summary>
    Triac3,
}

/// <summary>The lamp extender card an MPU4 cassette drives, numbered as the profile codes it.</summary>
public enum Mpu4LampExtender
{
    None = 0,

    /// <summary>A per-cassette 74LS595 aux card.</summary>
    Aux4Card = 1,

    /// <summary>Lamps on the DUART's one-wire pin.</summary>
    DuartOneWire = 2,
}

/// <summary>The reel-strip multiplexer an MPU4 cassette reads, numbered as the profile codes it.</summary>
public enum Mpu4ReelMux
{
    None = 0,

    /// <summary>The multiplexer on CB1 and CB2 together.</summary>
    Cb1Cb2 = 3,
}
