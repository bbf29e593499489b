using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace Sellaren.WinUI.Controls;

/// <summary>
/// A control button that says, by its pointer, what pressing it will do (§12.4). A
/// change, per §6.1: where the cursor is the whole of a control's payload it belongs on
/// the button itself.
/// </summary>
public sealed class PlayButton : Button
{
    /// <summary>
    /// ProtectedCursor can only be set from a derived class, which is why this button exists as its
    /// own type.
    /// </summary>
    public PlayButton() =>
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
}
