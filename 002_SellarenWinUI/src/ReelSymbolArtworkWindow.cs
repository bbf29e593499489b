using Microsoft.UI.Xaml;

namespace Sellaren.WinUI;

/// <summary>
/// Separate window for the reel-symbol artwork and reel-strip grids.
/// </summary>
public sealed class ReelSymbolArtworkWindow : Window
{
    public ReelSymbolArtworkWindow(FrameworkElement content)
    {
        ArgumentNullException.ThrowIfNull(content);
        Title = "Reel symbols and strips";
        Content = content;

        SellarenWindowChrome.TryApplyMica(this);
        // Initial size in physical pixels; afterwards the user can resize or maximise it freely.
        AppWindow.Resize(new Windows.Graphics.SizeInt32(900, 700));
        // Free to be resized and maximised from its initial size.
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
        {
            presenter.IsResizable = true;
            presenter.IsMaximizable = true;
        }

        WindowPlacement.TrackSize(this);
        WindowPlacement.CenterOnOwner(this, MainWindow.Instance);
    }

    /// <summary>
    /// Native window handle, for interop calls that need an HWND.
    /// </summary>
    public nint Handle => WinRT.Interop.WindowNative.GetWindowHandle(this);
}
