namespace Sellaren.Core;

/// <summary>What the Esc key does at a given moment.</summary>
public enum EscapeKeyAction
{
    /// <summary>Nothing: the focused control keeps it, or nothing wants it.</summary>
    None,
    /// <summary>Closes the machines overlay.</summary>
    CloseMachinesOverlay,
    /// <summary>Goes to the machine, whose layout binds a button to it.</summary>
    Board,
    /// <summary>Leaves full screen.</summary>
    LeaveFullscreen,
    /// <summary>Leaves the desktop machine view.</summary>
    LeaveDesktopMachine,
}
