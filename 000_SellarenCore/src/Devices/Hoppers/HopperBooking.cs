namespace Sellaren.Core.Devices.Hoppers;

/// <summary>When a hopper counts a coin as paid.</summary>
public enum HopperBooking
{
    /// <summary>When the coin leaves the exit beam.</summary>
    BeamExit,
    /// <summary>When the coin breaks the exit beam.</summary>
    BeamEntry,
    /// <summary>When the coin leaves the beam, and a coin still in flight when the motor stops.</summary>
    BeamExitPlusInFlight,
    /// <summary>When the motor starts for the coin.</summary>
    MotorStart,
}
