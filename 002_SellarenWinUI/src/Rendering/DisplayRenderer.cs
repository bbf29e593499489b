namespace Sellaren.WinUI.Rendering;

/// <summary>Puts a display's text on its visual, halo and all.</summary>
internal static class DisplayRenderer
{
    public static void Paint(DisplayVisual display, string text) => display.SetText(text);
}
