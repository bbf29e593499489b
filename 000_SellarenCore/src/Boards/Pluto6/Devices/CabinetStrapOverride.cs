namespace Sellaren.Core.Boards.Pluto6.Devices;

/// <summary>How a fitted controller's cabinet-type strap is wired, where it does not spell the game's own.</summary>
public enum CabinetStrapOverride
{
    /// <summary>As the program's fitment has it.</summary>
    None,

    /// <summary>Soldered low.</summary>
    Low,

    /// <summary>Soldered high.</summary>
    High,

    /// <summary>Left undriven, floating.</summary>
    Undriven,
}
