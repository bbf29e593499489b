using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace Sellaren.WinUI;

/// <summary>
/// The look and the opening of SELLAREN's windows: the Mica backdrop, dark caption buttons over the
/// dark chrome, one instance of each secondary window brought to the front rather than opened twice,
/// and the always-on-top preference carried to the secondary windows.
/// </summary>
internal static class SellarenWindowChrome
{
    /// <summary>The secondary windows open now, so the always-on-top preference can reach them.</summary>
    private static readonly HashSet<Window> Secondary = new();
    private static bool _alwaysOnTop;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>Gives the window the Mica backdrop where the system supports it.</summary>
    public static bool TryApplyMica(Window window)
    {
        if (!MicaController.IsSupported()) return false;
        window.SystemBackdrop = new MicaBackdrop();
        return true;
    }

    /// <summary>
    /// Brings the window held by <paramref name="get"/> to the front, or makes one with
    /// <paramref name="create"/>, lets <paramref name="configure"/> wire it, keeps it through
    /// <paramref name="set"/> until it closes, and shows it.
    /// </summary>
    public static void OpenOrFocus<T>(Func<T?> get, Action<T?> set, Func<T> create, Action<T>? configure = null)
        where T : Window
    {
        if (get() is { } open)
        {
            ActivateAndRaise(open);
            return;
        }

        T window = create();
        configure?.Invoke(window);
        set(window);
        // Only the window this field still holds is cleared, so a successor opened meanwhile stays.
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(get(), window)) set(null);
        };
        ActivateAndRaise(window);
    }

    /// <summary>Shows a secondary window, restored if minimised, in front of the others.</summary>
    public static void ActivateAndRaise(Window window)
    {
        if (Secondary.Add(window))
        {
            window.Closed += (_, _) => Secondary.Remove(window);
        }
        if (window.AppWindow.Presenter is OverlappedPresenter presenter)
        {
            if (presenter.State == OverlappedPresenterState.Minimized) presenter.Restore();
            presenter.IsAlwaysOnTop = _alwaysOnTop;
        }
        window.Activate();
        window.AppWindow.MoveInZOrderAtTop();
        SetForegroundWindow(WindowNative.GetWindowHandle(window));
    }

    /// <summary>Light caption glyphs on a transparent caption strip, for content drawn under the title bar.</summary>
    public static void ApplyDarkCaptionButtons(Window window)
    {
        if (!AppWindowTitleBar.IsCustomizationSupported()) return;
        AppWindowTitleBar bar = window.AppWindow.TitleBar;
        bar.ButtonBackgroundColor = Colors.Transparent;
        bar.ButtonInactiveBackgroundColor = Colors.Transparent;
        bar.ButtonForegroundColor = Colors.White;
        bar.ButtonHoverForegroundColor = Colors.White;
        bar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF);
        bar.ButtonPressedForegroundColor = Colors.White;
        bar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF);
        bar.ButtonInactiveForegroundColor = Colors.Gray;
    }

    /// <summary>No border and no title bar: the window is only its content.</summary>
    public static void MakeBorderless(Window window)
    {
        if (window.AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.SetBorderAndTitleBar(false, false);
        }
    }

    /// <summary>Carries the main window's always-on-top preference to every secondary window, now and later.</summary>
    public static void SetSecondaryWindowsAlwaysOnTop(bool on)
    {
        _alwaysOnTop = on;
        foreach (Window window in Secondary)
        {
            if (window.AppWindow.Presenter is OverlappedPresenter presenter) presenter.IsAlwaysOnTop = on;
        }
    }
}
