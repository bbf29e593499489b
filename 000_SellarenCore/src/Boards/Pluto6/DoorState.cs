namespace Sellaren.Core.Boards.Pluto6;

/// <summary>Where a cabinet door's switch stands.</summary>
public enum DoorState
{
    /// <summary>The door is shut and locked: its switch reads closed.</summary>
    Locked,

    /// <summary>The door is open: its switch reads open.</summary>
    Open,
}
