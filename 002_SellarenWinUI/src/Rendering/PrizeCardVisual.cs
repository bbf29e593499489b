/*
 * Builds a non-interactive prize-table panel: a bordered, uniformly scaled stack holding an
 * optional caption and one horizontal line per prize row, each made of fixed-size symbol cells and
 * an award label. The constructor lays out the element's own rows. Update is given each cabinet
 * frame; for a live element it asks the live-rows callback for the current rows and rebuilds only
 * the row children when their content changes. Symbol bitmaps come from a caller-supplied lookup
 * keyed by the element's reel index and the symbol name, and a symbol with no bitmap shows its
 * name as text.
 */
using Sellaren.Cabinet;
using Sellaren.Layout;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// The prize card: a panel with a border, an optional heading, and one row per
/// entry in <see cref="PrizeCardElement.Rows"/>: three symbol cells followed by
/// the award amount. When the element is live, the rows are rebuilt from the
/// cabinet frame whenever they change.
/// </summary>
internal sealed class PrizeCardVisual : IBoardVisual
{
    /// <summary>
    /// Every symbol cell, image or fallback text, is forced to this size before Viewbox scaling, so
    /// cells line up across rows; 47.6 / 68 gives a height of 0.7 times the width.
    /// </summary>
    private const double CellWidth = 68.0;
    private const double CellHeight = 47.6;
    private const double CellGap = 6.0;
    private const double RowGap = 10.0;

    /// <summary>
    /// Passed as the second argument to HexColor.Brush alongside the matching element colour
    /// property.
    /// </summary>
    private static readonly Windows.UI.Color DefaultPaper = Windows.UI.Color.FromArgb(255, 243, 230, 196);
    private static readonly Windows.UI.Color DefaultEdge = Windows.UI.Color.FromArgb(255, 122, 90, 30);
    private static readonly Windows.UI.Color DefaultAward = Windows.UI.Color.FromArgb(255, 168, 31, 31);
    private static readonly Windows.UI.Color DefaultCaption = Windows.UI.Color.FromArgb(255, 58, 42, 15);

    private readonly PrizeCardElement _element;
    private readonly Func<int, string, BitmapImage?> _symbolImage;
    /// <summary>
    /// Null whenever the element is not live, which makes Update return at once.
    /// </summary>
    private readonly Func<CabinetFrame, IReadOnlyList<PrizeCardRow>>? _live;
    private readonly StackPanel _body;   // caption and rows
    /// <summary>
    /// The caption, when present, is child 0, so this is 0 or 1.
    /// </summary>
    private readonly int _firstRow;      // index where the rows begin — refresh removes from here
    /// <summary>
    /// Row signature from the last rebuild. It starts null, so the first frame that yields rows
    /// always rebuilds, even if those rows match the constructor's.
    /// </summary>
    private string? _lastLive;

    public PrizeCardVisual(
        PrizeCardElement element,
        Func<int, string, BitmapImage?> symbolImage,
        Func<CabinetFrame, IReadOnlyList<PrizeCardRow>>? liveRows = null)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(symbolImage);
        _element = element;
        _symbolImage = symbolImage;
        // A liveRows callback supplied for a non-live element is dropped here.
        _live = element.Live ? liveRows : null;

        // The content is scaled uniformly into the panel by the Viewbox below.
        var body = new StackPanel { Spacing = RowGap };
        _body = body;
        // The caption is added only when ShowCaption is set and the text is non-empty; otherwise
        // rows start at child 0.
        if (element.ShowCaption && element.Caption is { Length: > 0 } caption)
        {
            body.Children.Add(new TextBlock
            {
                Text = caption,
                FontSize = 20,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = HexColor.Brush(element.CaptionColour, DefaultCaption),
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            });
        }

        _firstRow = body.Children.Count;
        foreach (var row in element.Rows)
        {
            // Binds the element's reel index, so BuildRow and BuildCell look symbols up by name
            // alone.
            body.Children.Add(BuildRow(element, row, name => symbolImage(element.ReelIndex, name)));
        }

        var panel = new Border
        {
            Background = HexColor.Brush(element.PanelColour, DefaultPaper),
            BorderBrush = HexColor.Brush(element.BorderColour, DefaultEdge),
            BorderThickness = new Thickness(3),
            CornerRadius = new CornerRadius(element.CornerRadius),
            Padding = new Thickness(14, 12, 14, 12),
            IsHitTestVisible = false,
            Child = new Viewbox
            {
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                StretchDirection = StretchDirection.Both,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = body,
            },
        };
        // The accessible name is set only for a non-empty element name.
        if (element.Name is { Length: > 0 } cardName) AutomationProperties.SetName(panel, cardName);
        Visual = panel;
    }

    public FrameworkElement Visual { get; }

    public void Update(CabinetFrame frame)
    {
        // Static unless it is live; a live card is rebuilt only when its rows change.
        var rows = _live?.Invoke(frame);
        // Null when the card is static or the callback returned null; the current rows then stay
        // as they are.
        if (rows is null) return;
        // Example: rows [A,B,C] paying "50" and [A,A] with no award give "A,B,C=50|A,A=". A null
        // award and an empty award produce the same text, and neither is drawn.
        var signature = string.Join('|',
            rows.Select(row => string.Join(',', row.Symbols) + "=" + (row.Award ?? "")));
        if (string.Equals(signature, _lastLive, StringComparison.Ordinal)) return;
        _lastLive = signature;
        // Removes from the end down to _firstRow, so the caption survives every rebuild.
        while (_body.Children.Count > _firstRow)
        {
            _body.Children.RemoveAt(_body.Children.Count - 1);
        }
        foreach (var row in rows)
        {
            _body.Children.Add(BuildRow(_element, row, name => _symbolImage(_element.ReelIndex, name)));
        }
    }

    /// <summary>
    /// One prize row: the symbol cells followed by the award text, left to right.
    /// </summary>
    private static FrameworkElement BuildRow(
        PrizeCardElement element,
        PrizeCardRow row,
        Func<string, BitmapImage?> symbolImage)
    {
        var cells = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = CellGap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        foreach (var symbol in row.Symbols)
        {
            cells.Children.Add(BuildCell(element, symbol, symbolImage));
        }

        var line = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        line.Children.Add(cells);
        // A null or empty award leaves the line with the symbol cells only.
        if (row.Award is { Length: > 0 } award)
        {
            line.Children.Add(new TextBlock
            {
                Text = award,
                FontSize = 34,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = HexColor.Brush(element.AwardColour, DefaultAward),
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 80,
            });
        }
        return line;
    }

    private static FrameworkElement BuildCell(
        PrizeCardElement element,
        string symbolName,
        Func<string, BitmapImage?> symbolImage)
    {
        FrameworkElement inner;
        // A null result from the lookup falls through to the text cell below.
        var image = symbolImage(symbolName);
        if (image is not null)
        {
            var img = new Image
            {
                Width = CellWidth,
                Height = CellHeight,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill,
                Source = image,
            };
            // Gives screen readers the symbol name, since the image alone carries no text.
            AutomationProperties.SetName(img, $"{symbolName} symbol");
            inner = img;
        }
        else
        {
            // No bitmap for this symbol — show its name rather than a blank cell.
            inner = new TextBlock
            {
                Text = symbolName,
                Width = CellWidth,
                Height = CellHeight,
                FontSize = 13,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = HexColor.Brush(element.CaptionColour, DefaultCaption),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
        }

        // The cell border uses the panel's edge colour at 1 unit, thinner than the card's 3-unit
        // outline.
        return new Border
        {
            BorderBrush = HexColor.Brush(element.BorderColour, DefaultEdge),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Child = inner,
        };
    }
}
