namespace Sellaren.Layout.Fonts;

/// <summary>The font families a layout's elements are lettered in.</summary>
public static class UsedFontFamilies
{
    /// <summary>Every family an element of the layout or of its skins names, once each (ignoring case), in the order first met.</summary>
    public static IReadOnlyList<string> Used(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return [.. manifest.Elements.Concat(manifest.Skins.SelectMany(skin => skin.Elements ?? []))
            .Select(element => element switch
            {
                TextLabelElement text => text.FontFamily,
                ButtonElement button => button.FontFamily,
                LampElement lamp => lamp.FontFamily,
                AlphaDisplayElement alpha => alpha.FontFamily,
                SegmentDisplayElement segments => segments.FontFamily,
                MoneyReadoutElement readout => readout.FontFamily,
                PriceOfPlayElement price => price.FontFamily,
                MeterElement meter => meter.FontFamily,
                _ => null,
            })
            .OfType<string>()
            .Where(family => !string.IsNullOrWhiteSpace(family))
            .Distinct(StringComparer.OrdinalIgnoreCase)];
    }
}
