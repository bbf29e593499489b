namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>The font families a layout's elements are lettered in.</summary>
public static class LayoutFontFamilies
{
    /// <summary>Every family an element names, once each (ignoring case), in the order first met.</summary>
    public static IReadOnlyList<string> Used(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return [.. manifest.Elements
            .Select(element => element switch
            {
                TextLabelElement text => text.FontFamily,
                VfdDisplayElement vfd => vfd.FontFamily,
                LedDisplayElement led => led.FontFamily,
                MoneyReadoutElement readout => readout.FontFamily,
                _ => null,
            })
            .OfType<string>()
            .Where(family => !string.IsNullOrWhiteSpace(family))
            .Distinct(StringComparer.OrdinalIgnoreCase)];
    }
}
