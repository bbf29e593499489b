namespace Sellaren.Core.Devices.Switches;

/// <summary>How a panel switch behaves when pressed.</summary>
public enum SwitchKind
{
    /// <summary>Closed while held.</summary>
    Normal,
    /// <summary>Stays as last set, like a door or key switch.</summary>
    Latched,
}
