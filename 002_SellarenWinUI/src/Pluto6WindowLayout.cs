/*
 * Creates the text blocks, panels, stacks and scroll root that the cabinet windows build their
 * content from, plus a Prepare step that sizes and places a window. Each factory returns a new
 * element whose colours come from the application's resources by key, so the windows share one
 * palette. The side panel and soak test windows call Prepare at the end of their constructors,
 * once their content is set.
 */
namespace Sellaren.WinUI;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

/// <summary>Building blocks for the cabinet's own windows.</summary>
internal static class Pluto6WindowLayout
{
    public static TextBlock Title(string text) => new()
    {
        Text = text,
        FontSize = 20,
        FontWeight = FontWeights.SemiBold,
        Foreground = Brush("TextPrimaryBrush"),
    };

    public static TextBlock Header(string text) => new()
    {
        Text = text,
        FontSize = 13,
        FontWeight = FontWeights.SemiBold,
        CharacterSpacing = 60,
        Foreground = Brush("AccentBrush"),
    };

    public static TextBlock Caption(string text) => new()
    {
        Text = text,
        FontSize = 11,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brush("TextSecondaryBrush"),
    };

    public static TextBlock Body(string text) => new()
    {
        Text = text,
        FontSize = 13,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brush("TextPrimaryBrush"),
    };

    public static TextBlock Mono(string text) => new()
    {
        Text = text,
        FontFamily = new FontFamily("Consolas"),
        FontSize = 12,
        IsTextSelectionEnabled = true,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brush("TextPrimaryBrush"),
    };

    public static Border Panel(UIElement content) => new()
    {
        Background = Brush("PanelBackgroundBrush"),
        BorderBrush = Brush("PanelBorderBrush"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(16),
        Child = content,
    };

    /// <summary>
    /// Adds children in argument order, so the order of the arguments is the top-to-bottom order on
    /// screen.
    /// </summary>
    public static StackPanel Stack(double spacing, params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        foreach (UIElement child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    /// <summary>
    /// Horizontal scrolling is disabled so the content gets the window's width, and wrapping text
    /// blocks wrap instead of widening the page. The vertical bar appears only when the content is
    /// taller than the window.
    /// </summary>
    public static FrameworkElement Root(UIElement content) => new ScrollViewer
    {
        Padding = new Thickness(20),
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Content = content,
    };

    /// <summary>Mica, a starting size, resizable, and the centring and the
    /// remembered placement the rest of the app uses.</summary>
    public static void Prepare(Window window, int width, int height)
    {
        // The starting size is applied first. Size tracking and centring on the main window
        // follow.
        SellarenWindowChrome.TryApplyMica(window);
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
        if (window.AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
        {
            // Makes the window resizable and maximizable, but only when its presenter is an
            // overlapped one; any other presenter is left as it is.
            presenter.IsResizable = true;
            presenter.IsMaximizable = true;
        }

        WindowPlacement.TrackSize(window);
        WindowPlacement.CenterOnOwner(window, MainWindow.Instance);
    }

    /// <summary>
    /// Looks the key up in the application's resources on every call and casts the result to
    /// SolidColorBrush, so each key used here must name a solid-colour brush.
    /// </summary>
    private static SolidColorBrush Brush(string key) =>
        (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
