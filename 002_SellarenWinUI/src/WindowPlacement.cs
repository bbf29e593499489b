using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;

namespace Sellaren.WinUI;

/// <summary>
/// Where the secondary windows sit and how big they are: centred on, or docked beside, the main
/// window, kept on a display, and reopened at the size they last closed at.
/// </summary>
internal static class WindowPlacement
{
    /// <summary>
    /// Reopens the window at the size it last closed at, and remembers its size when it closes. The
    /// size is kept in the settings under the window's type name.
    /// </summary>
    public static void TrackSize(Window window)
    {
        string key = window.GetType().Name;
        if (MainWindow.Instance?.GetSecondaryWindowSize(key) is { } saved)
        {
            window.AppWindow.Resize(new SizeInt32(saved.Width, saved.Height));
        }
        window.Closed += (_, _) =>
        {
            SizeInt32 size = window.AppWindow.Size;
            MainWindow.Instance?.SaveSecondaryWindowSize(key, size.Width, size.Height);
        };
    }

    /// <summary>Centres the window on its owner; without an owner the window stays where it is.</summary>
    public static void CenterOnOwner(Window window, Window? owner)
    {
        if (owner is null) return;
        RectInt32 host = Bounds(owner.AppWindow);
        SizeInt32 size = window.AppWindow.Size;
        window.AppWindow.Move(new PointInt32(
            host.X + (host.Width - size.Width) / 2,
            host.Y + (host.Height - size.Height) / 2));
        EnsureOnScreen(window.AppWindow);
    }

    /// <summary>
    /// Puts the window beside its owner, top edges level: on the right where the owner's display has
    /// room, else on the left, else centred on the owner.
    /// </summary>
    public static void DockBeside(Window window, Window? owner)
    {
        if (owner is null) return;
        RectInt32 host = Bounds(owner.AppWindow);
        RectInt32 work = DisplayArea.GetFromWindowId(owner.AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        SizeInt32 size = window.AppWindow.Size;
        if (host.X + host.Width + size.Width <= work.X + work.Width)
            window.AppWindow.Move(new PointInt32(host.X + host.Width, host.Y));
        else if (host.X - size.Width >= work.X)
            window.AppWindow.Move(new PointInt32(host.X - size.Width, host.Y));
        else
            CenterOnOwner(window, owner);
        EnsureOnScreen(window.AppWindow);
    }

    /// <summary>
    /// Pulls a window back onto the nearest display's work area when any part of it lies off it,
    /// shrinking it to the work area when it is larger.
    /// </summary>
    public static void EnsureOnScreen(AppWindow appWindow)
    {
        RectInt32 work = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        RectInt32 bounds = Bounds(appWindow);
        RectInt32 fitted = FitInside(bounds, work);
        if (!fitted.Equals(bounds)) appWindow.MoveAndResize(fitted);
    }

    /// <summary>The rectangle moved (and shrunk where needed) so it lies inside <paramref name="work"/>.</summary>
    internal static RectInt32 FitInside(RectInt32 bounds, RectInt32 work)
    {
        int width = Math.Min(bounds.Width, work.Width);
        int height = Math.Min(bounds.Height, work.Height);
        int x = Math.Clamp(bounds.X, work.X, work.X + work.Width - width);
        int y = Math.Clamp(bounds.Y, work.Y, work.Y + work.Height - height);
        return new RectInt32(x, y, width, height);
    }

    private static RectInt32 Bounds(AppWindow appWindow)
    {
        PointInt32 position = appWindow.Position;
        SizeInt32 size = appWindow.Size;
        return new RectInt32(position.X, position.Y, size.Width, size.Height);
    }
}
