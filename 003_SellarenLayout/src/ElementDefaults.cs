/*
 * Creates new layout elements with preset names, sizes and style values, and each call returns a
 * fresh instance. Only Reel looks at existing elements, to pick an index that is not yet used on
 * its board. MoneyReadout takes a source, which also chooses its name. The other factories take no
 * input.
 */
namespace Sellaren.Layout;

/// <summary>New-element factory with default names and sizes.</summary>
public static class ElementDefaults
{
    /// <summary>A new reel at the lowest free index on that board.</summary>
    public static ReelElement Reel(IEnumerable<LayoutElement> existing, int board)
    {
        ArgumentNullException.ThrowIfNull(existing);
        // Gathers the reel indices already used on this board only, so reels on other boards never
        // block an index, and repeated indices collapse into the set.
        var taken = existing.OfType<ReelElement>().Where(reel => reel.BoardIndex == board).Select(reel => reel.ReelIndex).ToHashSet();
        // Counts up from zero to the first gap: with taken {0, 1, 3} the result is 2, and an empty
        // board gives 0.
        var index = 0;
        while (taken.Contains(index)) index++;
        // The name follows the chosen index, so index 2 gives "Reel 2".
        return new ReelElement
        {
            Name = $"Reel {index}",
            Width = 96, Height = 264,
            ReelIndex = index, BoardIndex = board,
        };
    }

    public static AlphaDisplayElement AlphaDisplay() => new()
    {
        Name = "Alpha display",
        Width = 720, Height = 54,
        Cells = 16, FontSize = 22, CharacterSpacing = 90, CornerRadius = 4,
    };

    /// <summary>
    /// Select builds a separate LampSegmentDigit for each of the four digits, so no two digits
    /// share an instance.
    /// </summary>
    public static LampSegmentDisplayElement LampSegmentDisplay() => new()
    {
        Name = "LED display",
        Width = 300, Height = 70,
        Digits = Enumerable.Range(0, 4).Select(_ => new LampSegmentDigit()).ToArray(),
        CornerRadius = 4,
    };

    /// <summary>
    /// Any source other than Bank gets the credit name.
    /// </summary>
    public static MoneyReadoutElement MoneyReadout(MoneyReadoutSource source) => new()
    {
        Name = source == MoneyReadoutSource.Bank ? "Bank readout" : "Credit readout",
        Width = 220, Height = 48,
        Source = source,
        BorderThickness = 1, CornerRadius = 4,
    };

    public static MeterElement Meter() => new()
    {
        Name = "Meter",
        Width = 150, Height = 44,
        Meter = 0, CornerRadius = 3,
    };

    /// <summary>
    /// Three rows, each built by its own BlankRow call.
    /// </summary>
    public static PrizeCardElement PrizeCard() => new()
    {
        Name = "Prize card",
        Width = 420, Height = 260,
        ReelIndex = 0, Caption = "WIN PLAN",
        ShowCaption = true, CornerRadius = 10,
        Rows = Enumerable.Range(0, 3).Select(_ => BlankRow()).ToArray(),
    };

    public static VideoScreenElement VideoScreen() => new()
    {
        Name = "Video screen",
        Width = 640, Height = 480,
    };

    public static LampElement RgbLed() => new()
    {
        Name = "RGB LED",
        Width = 24, Height = 24,
        Lamp = LampBinding.Named(string.Empty),
        Shape = LampShape.Bulb,
        NoOutline = true,
    };

    /// <summary>
    /// Each call makes a new symbols array, so rows never share one.
    /// </summary>
    private static PrizeCardRow BlankRow() => new() { Symbols = ["", "", ""], Award = "£0" };
}
