/*
 * Turns a layout font name into a XAML FontFamily by resolving aliases and trimming; for weighty
 * text in a non-stock font, it picks an installed "<name> Bold" family when one exists.
 */
using Microsoft.UI.Xaml.Media;
using Sellaren.Layout.Fonts;

namespace Sellaren.WinUI.Rendering;

internal static class LayoutFont
{
    public static FontFamily Family(string family, bool weighty = false)
    {
        var name = (FontAliases.Resolve(family) ?? family).Trim();

        // For example, "Foo" with weighty set becomes "Foo Bold" if that face is installed; stock
        // Windows fonts keep their plain name.
        if (weighty && name.Length > 0 && !StockWindowsFonts.Contains(name))
        {
            var face = name + " Bold";
            if (InstalledFontFamilies.HasFace(name, face))
                return new FontFamily(face);
        }

        return new FontFamily(name);
    }
}
