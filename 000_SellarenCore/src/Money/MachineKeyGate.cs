namespace Sellaren.Core.Money;

/// <summary>Whether a key press reaches the machine's buttons and coin keys, apart from the window's state.</summary>
public static class MachineKeyGate
{
    private const int ControlModifier = 0x1;
    private const int MenuModifier = 0x2;

    /// <summary>
    /// A key reaches the machine unless something else is reading the
    /// keyboard - a text box, an editor field, the machines overlay, the
    /// layout outline - or, while editing, it is a Ctrl or Alt chord, which
    /// belongs to the editor.
    /// </summary>
    public static bool Delivers(int key, int modifiers, bool editMode, bool textEntryFocused,
        bool editorFieldFocused, bool machinesOverlayOpen, bool outlineOpen)
    {
        if (textEntryFocused || editorFieldFocused || machinesOverlayOpen || outlineOpen)
        {
            return false;
        }
        return !editMode || (modifiers & (ControlModifier | MenuModifier)) == 0;
    }
}
