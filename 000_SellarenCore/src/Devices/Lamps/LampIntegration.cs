namespace Sellaren.Core.Devices.Lamps;

/// <summary>How a lamp's brightness is taken from what the board drives it with.</summary>
public enum LampIntegration
{
    /// <summary>On or off as last driven.</summary>
    Latched,
    /// <summary>The share of the strobe cycle it is driven for.</summary>
    DutyCycle,
}
