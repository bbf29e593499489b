namespace Sellaren.Layout;

/// <summary>The named LED colour schemes as a (lit, unlit) pair of '#RRGGBB' colours.</summary>
public static class SegmentLedStyleExtensions
{
    /// <summary>The lit and unlit colours the style names, as '#RRGGBB'.</summary>
    public static (string Lit, string Unlit) Colours(this SegmentLedStyle style) => style switch
    {
        SegmentLedStyle.Amber => ("#FFB000", "#3A2A08"),
        SegmentLedStyle.Green => ("#39FF14", "#103A0C"),
        SegmentLedStyle.Blue => ("#32A8FF", "#0C243A"),
        SegmentLedStyle.White => ("#FFF4E0", "#3A3834"),
        _ => ("#FF3B1E", "#3A1410"),
    };
}
