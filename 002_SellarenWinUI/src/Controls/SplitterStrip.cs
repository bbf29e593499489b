using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace Sellaren.WinUI.Controls;

/// <summary>
/// The draggable edge between two columns. <c>IsTabStop</c> off keeps it out of the
/// keyboard order.
/// </summary>
public sealed class SplitterStrip : ContentControl
{
    /// <summary>
    /// ProtectedCursor can only be set from a derived class, which is why this strip exists as its
    /// own type.
    /// </summary>
    public SplitterStrip()
    {
        // A resize cursor is the payload here (§6.1).
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
        IsTabStop = false;
    }
}
