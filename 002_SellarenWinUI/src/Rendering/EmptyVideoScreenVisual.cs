namespace Sellaren.WinUI.Rendering;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Cabinet;
using Sellaren.Layout;

/// <summary>A black screen with its bezel, for a machine screen that nothing draws.</summary>
/// <remarks>
/// <see cref="Frame"/> also frames other pictures in the same background and bezel.
/// </remarks>
internal sealed class EmptyVideoScreenVisual : IBoardVisual
{
    private static readonly Windows.UI.Color DefaultScreen = Windows.UI.Color.FromArgb(255, 5, 6, 8);
    private static readonly Windows.UI.Color DefaultBezel = Windows.UI.Color.FromArgb(255, 42, 42, 46);

    /// <summary>Builds the empty panel for <paramref name="element"/>.</summary>
    /// <param name="element">The screen. Must not be <see langword="null"/>.</param>
    public EmptyVideoScreenVisual(VideoScreenElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // An empty grid leaves only the screen colour showing inside the bezel.
        this.Visual = Frame(element, new Grid());
    }

    /// <summary>Gets the visual to place under the screen glass.</summary>
    public FrameworkElement Visual { get; }

    /// <summary>Does nothing; the panel never changes.</summary>
    /// <param name="frame">Ignored.</param>
    public void Update(CabinetFrame frame)
    {
    }

    /// <summary>Wraps <paramref name="picture"/> in the screen's background and bezel.</summary>
    /// <param name="element">Supplies the colours and bezel. Must not be <see langword="null"/>.</param>
    /// <param name="picture">The surface to fill the panel. Must not be <see langword="null"/>.</param>
    /// <returns>The framed picture, without hit-testing.</returns>
    public static FrameworkElement Frame(VideoScreenElement element, UIElement picture)
    {
        // Both arguments are checked here as well, because Frame is public and is called apart
        // from the constructor.
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(picture);

        // The background lies under the picture, so any part the picture leaves transparent shows
        // the screen colour; one thickness sets all four bezel sides.
        Border frame = new()
        {
            Background = HexColor.Brush(element.ScreenColour, DefaultScreen),
            BorderBrush = HexColor.Brush(element.BezelColour, DefaultBezel),
            BorderThickness = new Thickness(element.BezelThickness),
            CornerRadius = new CornerRadius(element.CornerRadius),
            IsHitTestVisible = false,
            Child = picture,
        };
        // Screen readers get the layout's name, or this fallback when the element has none.
        AutomationProperties.SetName(frame, element.Name ?? "Machine screen");
        return frame;
    }
}
