using Sellaren.Core.Money;

namespace Sellaren.Layout.Editing;

/// <summary>What an element is, as the editor names it — the word its headings, banners and tooltips carry.</summary>
/// <remarks>
/// <para>
/// Pure: an element in, a word out, so the vocabulary every on-screen label draws from is
/// testable without standing up a form.
/// </para>
/// <para>
/// A disc-style reel reads "Disc reel", a horizontal one "Band". A lamp with a gradient
/// blend reads as "RGB lamp".
/// </para>
/// <para>
/// Order is load-bearing where kinds overlap: <c>ButtonElement</c> derives from
/// <c>LampElement</c>, so the button pattern must be tried first or every button would read "Lamp".
/// </para>
/// </remarks>
public static class ElementDescription
{
    /// <summary>The kind an element is — "Coin slot", "Band", "Win plan".</summary>
    public static string Kind(LayoutElement element) => element switch
    {
        BackgroundElement => "Background",
        ButtonElement { Coin: not null } => "Coin slot",
        ButtonElement => "Button",
        LampElement { Blend: { Count: > 0 } } => "RGB lamp",
        LampElement => "Lamp",
        ReelElement { Style: ReelStyle.Disc } => "Disc reel",
        ReelElement { Orientation: ReelOrientation.Horizontal } => "Band",
        ReelElement => "Reel",
        SegmentDisplayElement => "Display",
        HopperIndicatorElement => "Hopper",
        PayoutChuteElement => "Payout tray",
        StaticImageElement => "Image",
        TextLabelElement => "Text",
        PriceOfPlayElement => "Price of play",
        AlphaDisplayElement => "Alpha display",
        LampSegmentDisplayElement => "Lamp display",
        VideoScreenElement => "Video screen",
        MoneyReadoutElement => "Money readout",
        MeterElement => "Meter",
        PrizeCardElement => "Prize card",
        DotMatrixDisplayElement => "Dot-matrix display",
        DotAlphaDisplayElement => "Dot alpha display",
        DotGridDisplayElement => "Dot grid display",
        StatsPanelElement { Kind: var panel } => panel switch
        {
            StatsPanelKind.WinPlan => "Win plan",
            StatsPanelKind.CreditMeter => "Credit meter",
            StatsPanelKind.WinBank => "Win bank",
            // A value outside the known kinds still gets a name.
            _ => "Stats panel"
        },
        _ => "Element"
    };
}
