using Sellaren.Layout;

namespace Sellaren.Core.Layout;

/// <summary>The font families a layout draws its text in.</summary>
public static class LayoutFontFamilies
{
    /// <summary>
    /// Every family a layout's elements name, each once (compared ignoring
    /// case), in the order they first appear.
    /// </summary>
    public static IReadOnlyList<string> Used(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return manifest.Elements
            .Select(Family)
            .Where(family => !string.IsNullOrWhiteSpace(family))
            .Select(family => family!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string? Family(LayoutElement element) => element switch
    {
        ButtonElement button => button.FontFamily,
        LampElement lamp => lamp.FontFamily,
        SegmentDisplayElement segments => segments.FontFamily,
        AlphaDisplayElement alpha => alpha.FontFamily,
        TextLabelElement label => label.FontFamily,
        MoneyReadoutElement readout => readout.FontFamily,
        PriceOfPlayElement price => price.FontFamily,
        MeterElement meter => meter.FontFamily,
        _ => null,
    };
}
