using Sellaren.Core.Boards.Mpu4Video;

namespace Sellaren.Layout.Boards.Mpu4Video;

/// <summary>
/// How a dump set's autoplay is driven: where the game keeps its credit and what a unit of it is
/// worth, what a game costs, the coins it drops and the switches it presses, each as
/// <c>page.bit</c>.
/// </summary>
public sealed record Mpu4VideoAutoplayProfile
{
    /// <summary>The main board RAM byte that holds the credit.</summary>
    public int CreditAddress { get; init; }

    public int CreditUnitPence { get; init; } = 1;
    public int PriceOfPlayPence { get; init; }
    public IReadOnlyList<Mpu4VideoCoinProfile> Coins { get; init; } = [];

    /// <summary>The switches to press, as <c>page.bit</c>; the first starts a game.</summary>
    public IReadOnlyList<string> Buttons { get; init; } = [];

    /// <summary>The profile as the runtime map; a button that is not <c>page.bit</c> throws <see cref="FormatException"/>.</summary>
    public Mpu4VideoAutoplayMap ToMap() => new()
    {
        CreditAddress = CreditAddress,
        CreditUnitPence = CreditUnitPence,
        PriceOfPlayPence = PriceOfPlayPence,
        Coins = [.. Coins.Select(c => (c.Bit, c.Pence))],
        Buttons = [.. Buttons.Select(Switch)],
    };

    private static (int Page, int Bit) Switch(string text)
    {
        var dot = text.IndexOf('.');
        return dot > 0
            && int.TryParse(text.AsSpan(0, dot), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var page)
            && int.TryParse(text.AsSpan(dot + 1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var bit)
            && bit < 8
                ? (page, bit)
                : throw new FormatException($"'{text}' is not a switch (page.bit, as 3.2).");
    }
}
