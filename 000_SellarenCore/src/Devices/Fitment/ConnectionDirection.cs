namespace Sellaren.Core.Devices.Fitment;

/// <summary>Which way a connection point's circuit runs, seen from the board.</summary>
public enum ConnectionDirection
{
    /// <summary>The board reads it (an opto, a coin line, a switch).</summary>
    Input,
    /// <summary>The board drives it (a coil, a lamp, a motor).</summary>
    Output,
    /// <summary>Both ways (a data bus).</summary>
    Bidirectional,
}
