using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Sellaren.WinUI;

/// <summary>
/// Takes keyboard focus out of a panel that is about to be cleared, so it lands on a neighbour
/// instead of being lost with the control that held it.
/// </summary>
internal static class PanelFocus
{
    /// <summary>
    /// When focus is inside <paramref name="panel"/>, hands it to <paramref name="first"/>, else to
    /// <paramref name="second"/>; focus elsewhere is left alone. <paramref name="reason"/> names the
    /// move in the focus log.
    /// </summary>
    public static void MoveOutOf(FrameworkElement panel, Control? first, Control? second, string reason)
    {
        if (panel.XamlRoot is null || FocusManager.GetFocusedElement(panel.XamlRoot) is not DependencyObject focused)
            return;
        // Walks up from the focused element; only focus inside the panel moves.
        var inside = false;
        for (var d = focused; d is not null && !inside; d = VisualTreeHelper.GetParent(d))
            inside = ReferenceEquals(d, panel);
        if (!inside) return;
        foreach (var target in new[] { first, second })
        {
            if (target is null || !target.Focus(FocusState.Programmatic)) continue;
            if (FocusLog.Recording) FocusLog.Write($"{reason}: focus moved out of the panel to {target.GetType().Name}");
            return;
        }
    }
}
