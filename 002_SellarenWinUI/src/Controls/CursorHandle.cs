using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace Sellaren.WinUI.Controls;

/// <summary>
/// Exposes `UIElement.ProtectedCursor`, which only a subclass can set, so a
/// host can change the cursor shown over this control via
/// <see cref="SetCursor"/>.
/// </summary>
public sealed class CursorHandle : ContentControl
{
    /// <summary>
    /// A new cursor is created on every call, and it shows only over this control.
    /// </summary>
    public void SetCursor(InputSystemCursorShape shape)
        => ProtectedCursor = InputSystemCursor.Create(shape);
}
