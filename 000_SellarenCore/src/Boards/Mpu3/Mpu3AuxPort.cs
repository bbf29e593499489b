namespace Sellaren.Core.Boards.Mpu3;

/// <summary>What an MPU3 board's auxiliary port drives.</summary>
public enum Mpu3AuxPort
{
    /// <summary>Nothing is on the port.</summary>
    None,

    /// <summary>The port drives the electromechanical meters.</summary>
    Meters,

    /// <summary>The port drives extra lamps or LED digits.</summary>
    Lamps,
}
