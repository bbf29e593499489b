using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media;
using Sellaren.Layout;
using Sellaren.WinUI.Rendering;
using Windows.UI;

namespace Sellaren.WinUI;

/// <summary>
/// One 7-segment readout rendered as seven brushes - bit6=segment A .. bit0=G.
/// Lit segments use a per-instance colour; the caller may name it.
/// </summary>
public sealed class SegmentDigitViewModel
{
    private readonly Brush _lit;
    private readonly Brush _unlit;

    /// <summary>
    /// Only bits 6..0 are read, so bit 7 never lights anything. For example, 0b0111_1110 lights A
    /// through F and leaves G unlit.
    /// </summary>
    private SegmentDigitViewModel(byte value, bool decimalPoint, SegmentLedStyle style,
                                  string? litOverride = null, string? unlitOverride = null, int glowIntensity = 0)
    {
        // Colour follows the chosen style unless the caller overrides it.
        (string style_lit, string style_unlit) = style.Colours();

        // An override supersedes the style's colour; a string that cannot be parsed
        // falls back to a fixed default colour.
        LitColor = HexColor.Parse(litOverride ?? style_lit, Color.FromArgb(255, 255, 59, 30));
        // The lit brush is built from LitColor itself, so LitColor is exactly the colour lit
        // segments show. The unlit brush has no matching colour property.
        _lit = new SolidColorBrush(LitColor);
        _unlit = HexColor.Brush(unlitOverride ?? style_unlit, Color.FromArgb(255, 0x3A, 0x14, 0x10));
        // Out-of-range glow is clamped rather than rejected, e.g. 150 becomes 100 and -5 becomes
        // 0.
        GlowIntensity = System.Math.Clamp(glowIntensity, 0, 100);
        A = BrushFor(value, bit: 6);
        B = BrushFor(value, bit: 5);
        C = BrushFor(value, bit: 4);
        D = BrushFor(value, bit: 3);
        E = BrushFor(value, bit: 2);
        F = BrushFor(value, bit: 1);
        G = BrushFor(value, bit: 0);
        // The decimal point uses the same two brushes as the segments, so it always matches their
        // colours.
        Dp = decimalPoint ? _lit : _unlit;

        // The same seven bits and decimal point the brushes represent, exposed as data, so a
        // view can tell an unlit segment from a lit one without comparing brushes.
        SegmentsLit = [Bit(value, bit: 6), Bit(value, bit: 5), Bit(value, bit: 4), Bit(value, bit: 3), Bit(value, bit: 2), Bit(value, bit: 1), Bit(value, bit: 0)];
        DpLit = decimalPoint;
    }

    public Brush A { get; }
    public Brush B { get; }
    public Brush C { get; }
    public Brush D { get; }
    public Brush E { get; }
    public Brush F { get; }
    public Brush G { get; }
    public Brush Dp { get; }

    /// <summary>This instance's lit colour - the precise value <see cref="A"/>..<see cref="Dp"/>
    /// are painted with when a segment is lit.</summary>
    public Windows.UI.Color LitColor { get; }

    /// <summary>The seven segments as data, in <see cref="A"/>..<see cref="G"/> order
    /// (bit0=G .. bit6=A).</summary>
    public bool[] SegmentsLit { get; }

    /// <summary>The decimal point as data (see <see cref="SegmentsLit"/>).</summary>
    public bool DpLit { get; }

    /// <summary>
    /// Uses the default style value, no decimal point, no overrides and no glow.
    /// </summary>
    public static SegmentDigitViewModel From(byte value) => new(value, false, default);

    public static SegmentDigitViewModel From(byte value, SegmentLedStyle style) => new(value, false, style);

    /// <summary>
    /// Explicit colours rather than a style's. A <c>null</c> colour falls back to the style colour.
    /// </summary>
    public static SegmentDigitViewModel From(byte value, bool decimalPoint, SegmentLedStyle style,
                                             string? litOverride, string? unlitOverride, int glowIntensity = 0)
        => new(value, decimalPoint, style, litOverride, unlitOverride, glowIntensity);

    /// <summary>No colour override, explicit glow radius.</summary>
    public static SegmentDigitViewModel From(byte value, int glowIntensity) => new(value, false, default, glowIntensity: glowIntensity);

    /// <summary>No colour override, with decimal point and glow radius.</summary>
    public static SegmentDigitViewModel From(byte value, bool decimalPoint, int glowIntensity)
        => new(value, decimalPoint, default, glowIntensity: glowIntensity);

    /// <summary>The default style's colours for this digit.</summary>
    public static SegmentDigitViewModel From(byte value, bool decimalPoint) =>
        new(value, decimalPoint, default);

    /// <summary>This instance's neon glow radius, clamped to 0..100. <c>0</c> means no glow.</summary>
    public int GlowIntensity { get; }

    private Brush BrushFor(byte value, int bit) => Bit(value, bit) ? _lit : _unlit;

    /// <summary>
    /// The mask for bit n is 1 &lt;&lt; n, e.g. bit 6 tests 0x40 (segment A).
    /// </summary>
    private static bool Bit(byte value, int bit) => (value & (1 << bit)) != 0;
}
