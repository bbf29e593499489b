namespace Sellaren.Core;

/// <summary>Who gets the Esc key: the rule the main window follows, apart from its state.</summary>
public static class EscapeKeyRoute
{
    /// <summary>
    /// A text box keeps Esc; an open overlay closes first; a machine whose
    /// layout binds Esc gets it while it is being played; otherwise Esc leaves
    /// full screen or the desktop machine view - except in kiosk mode, which
    /// cannot be left from the keyboard.
    /// </summary>
    public static EscapeKeyAction Decide(bool boardOwnsEscape, bool editMode, bool textEntryFocused,
        bool kioskMode, bool fullscreen, bool desktopMachine, bool machinesOverlayOpen)
    {
        if (textEntryFocused)
        {
            return EscapeKeyAction.None;
        }
        if (machinesOverlayOpen)
        {
            return EscapeKeyAction.CloseMachinesOverlay;
        }
        if (boardOwnsEscape && !editMode)
        {
            return EscapeKeyAction.Board;
        }
        if (kioskMode)
        {
            return EscapeKeyAction.None;
        }
        if (fullscreen)
        {
            return EscapeKeyAction.LeaveFullscreen;
        }
        return desktopMachine ? EscapeKeyAction.LeaveDesktopMachine : EscapeKeyAction.None;
    }
}
