/*
 * Builds the alphanumeric readout as a Grid of four TextBlocks inside a Border: three scaled,
 * faint glow copies beneath one crisp copy. Update runs once per frame and touches only what
 * changed. When the sliced text differs, the inlines of all four layers are rebuilt. When the duty
 * value changes, the Border's opacity is recomputed. The readout and the glow blocks with their
 * opacities are handed to DisplayVisual, and Update fills the block that DisplayVisual exposes as
 * Text.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Sellaren.Cabinet;
using Sellaren.Layout;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// The alphanumeric display: the element's slice of the game's alpha text as a crisp
/// readout over three slightly larger, fainter glow layers, inside a glass border whose
/// opacity follows the display's duty-cycle brightness.
/// </summary>
internal sealed class AlphaDisplayVisual : IBoardVisual
{
    private static readonly Windows.UI.Color DefaultGlass = ColorHelper.FromArgb(255, 11, 16, 12);
    private static readonly Windows.UI.Color DefaultBorder = ColorHelper.FromArgb(255, 42, 51, 44);
    private static readonly Windows.UI.Color DefaultGlow = ColorHelper.FromArgb(255, 85, 242, 199);

    private const int MonoAdvance = 600;

    private readonly AlphaDisplayElement _element;
    private readonly DisplayVisual _display;
    /// <summary>
    /// The glow blocks are kept here so that Update can refill their text. The tuple list below
    /// carries their opacities to DisplayVisual instead.
    /// </summary>
    private readonly List<TextBlock> _glowLayers = [];

    private string? _lastText;
    private int? _lastDuty;

    public AlphaDisplayVisual(AlphaDisplayElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        _element = element;

        var glow = HexColor.Brush(element.GlowColour, DefaultGlow);
        var weight = FontWeights.SemiBold;

        // Every layer shares the same font, size, spacing and brush and is centred. Each is scaled
        // about its own middle, so the larger glow copies spread evenly around the readout.
        TextBlock CreateLayer(double scale) => new()
        {
            Text = string.Empty,
            FontFamily = LayoutFont.Family(element.FontFamily ?? "Cascadia Mono"),
            FontSize = element.FontSize,
            FontWeight = weight,
            CharacterSpacing = element.CharacterSpacing,
            Foreground = glow,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            IsHitTestVisible = false,
            RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
            RenderTransform = new ScaleTransform { ScaleX = scale, ScaleY = scale },
        };

        var root = new Grid();

        var glowLayers = new List<(TextBlock Block, double Opacity)>();
        // Each pair is a scale and an opacity, and the larger layers are fainter. The glow layers
        // are added first so that they sit beneath the readout in the Grid.
        foreach (var (scale, opacity) in (ReadOnlySpan<(double Scale, double Opacity)>)
                 [(1.04, 0.32), (1.10, 0.16), (1.18, 0.07)])
        {
            var block = CreateLayer(scale);
            block.Opacity = opacity;
            root.Children.Add(block);
            glowLayers.Add((block, opacity));
            _glowLayers.Add(block);
        }

        // the crisp readout, on top of the glow
        var readout = CreateLayer(1);
        // The readout is added last, so it draws above all three glow layers.
        root.Children.Add(readout);

        _display = new DisplayVisual(readout, glowLayers);

        // The accessible name goes on the crisp readout and defaults when the element has none.
        AutomationProperties.SetName(readout, element.Name ?? "Cabinet readout");

        // Update drives this Border's opacity, which dims the glass, the border and all the text
        // together.
        Visual = new Border
        {
            CornerRadius = new CornerRadius(element.CornerRadius),
            Background = HexColor.Brush(element.GlassColour, DefaultGlass),
            BorderBrush = HexColor.Brush(element.BorderColour, DefaultBorder),
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
            Child = root,
        };
    }

    public FrameworkElement Visual { get; }

    public void Update(CabinetFrame frame)
    {
        // An ordinal comparison against the cached slice avoids rebuilding inlines on every frame.
        // Because _lastText starts null, the first non-null slice always fills.
        var text = AlphaCells.Slice(frame.AlphaText, _element.CellOffset, _element.Cells);
        if (!string.Equals(text, _lastText, StringComparison.Ordinal))
        {
            _lastText = text;
            Fill(_display.Text, text, _element.CharacterSpacing);
            foreach (var block in _glowLayers)
            {
                Fill(block, text, _element.CharacterSpacing);
            }
        }

        // A null duty means full opacity.
        int? duty = frame.AlphaDuty;
        if (duty != _lastDuty)
        {
            // For example, duty 0 gives 0.25, duty 31 gives 1.0, and duty 15 gives 0.25 + 0.75 ×
            // 15/31, about 0.61. Values outside 0–31 are clamped first.
            _lastDuty = duty;

            // the duty cycle's 32 steps mapped onto a legible 25%–100% sweep
            Visual.Opacity = duty is { } steps
                ? 0.25 + 0.75 * Math.Clamp(steps, 0, 31) / 31.0
                : 1;
        }
    }

    /// <summary>
    /// Writes one run per character. A character followed by a decimal point has its spacing
    /// tightened and the point is written as its own run, so the point shares its cell.
    /// </summary>
    private static void Fill(TextBlock block, string text, int spacing)
    {
        // The block is cleared because Fill replaces the text rather than appending to it.
        block.Inlines.Clear();
        for (var i = 0; i < text.Length; i++)
        {
            // AlphaCells.IsPoint on the next character decides whether this character and the
            // following point share a cell.
            var dot = i + 1 < text.Length && AlphaCells.IsPoint(text, i + 1);
            // CharacterSpacing is in thousandths of an em, so subtracting 300 pulls the following
            // point 0.3 em closer.
            block.Inlines.Add(new Run { Text = text[i].ToString(), CharacterSpacing = dot ? spacing - 300 : spacing });
            if (dot)
            {
                // The pre-increment consumes the point, so the loop does not write it a second
                // time. For example, "1.5" becomes the runs "1" (spacing − 300), "." (−300) and
                // "5" (spacing).
                block.Inlines.Add(new Run { Text = text[++i].ToString(), CharacterSpacing = -300 });
            }
        }
    }
}
