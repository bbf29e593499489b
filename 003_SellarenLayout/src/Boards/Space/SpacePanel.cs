using System.Globalization;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;

namespace Sellaren.Layout.Boards.Space;

/// <summary>
/// Helpers for the <c>space</c> translation: the mapping between a panel button and
/// its board input number, and the coin values of the hardware coin inputs.
/// </summary>
public static class SpacePanel
{
    /// <summary>The first hardware coin input (32..39).</summary>
    public const int FirstCoinInput = 32;

    /// <summary>
    /// Resolves a panel button to its input number under <paramref name="profile"/>:
    /// an explicit input below 40 if the button names one, otherwise the input for its
    /// cabinet button.
    /// </summary>
    public static int? Input(ButtonElement button, SpaceProfile? profile)
    {
        ArgumentNullException.ThrowIfNull(button);
        if (button.Input is { } explicitInput)
        {
            // NumberStyles.None rejects signs and spaces, so "-1" or " 8" gives null. A named
            // input that does not parse never falls back to the cabinet button. The limit of 40
            // lets coin inputs 32..39 through.
            return int.TryParse(explicitInput, NumberStyles.None,
                       CultureInfo.InvariantCulture, out var n) && n < 40
                ? n
                : null;
        }
        return Input(button.Button, profile);
    }

    /// <summary>See <see cref="Input(ButtonElement, SpaceProfile?)"/>.</summary>
    public static int? Input(CabinetButton button, SpaceProfile? profile) => button switch
    {
        CabinetButton.Start => profile?.StartInput is { } n && n >= 0 ? n : 8,
        CabinetButton.Hold1 => 11,
        CabinetButton.Hold2 => 12,
        CabinetButton.Hold3 => 13,
        CabinetButton.Collect => profile?.Autoplay?.Collect ?? 10,
        CabinetButton.NudgeDown => 14,
        CabinetButton.NudgeUp => 15,
        CabinetButton.NudgeExtra => 16,
        _ => null,
    };

    /// <summary>
    /// The coin value on a hardware coin input (32..39): the coin whose line in
    /// <see cref="SpaceKnownRamMaps.Coins"/> is that input's bit.
    /// </summary>
    public static int? CoinOnInput(int input)
    {
        // Eight inputs, one per bit of a coin line byte.
        if (input is < FirstCoinInput or >= 40) return null;
        // E.g. input 38 → 1 << 6 = 64 → 50p; input 35 → 8 → 20p.
        var line = 1 << (input - FirstCoinInput);
        return SpaceKnownRamMaps.Coins.FirstOrDefault(c => c.Line == line)?.Pence;
    }

    /// <summary>
    /// A pence figure as the project's usual coin label: 10 → "10p", 100 → "£1".
    /// </summary>
    public static string CoinLabel(int pence) => pence < 100
        ? pence.ToString(CultureInfo.InvariantCulture) + "p"
        : "£" + (pence / 100.0).ToString(pence % 100 == 0 ? "0" : "0.00",
            CultureInfo.InvariantCulture);

    /// <summary>
    /// The coin denomination for a pence value, or <see langword="null"/>
    /// for one that has none.
    /// </summary>
    public static CoinDenomination? Denomination(int pence) => pence switch
    {
        5 => CoinDenomination.FivePence,
        10 => CoinDenomination.TenPence,
        20 => CoinDenomination.TwentyPence,
        50 => CoinDenomination.FiftyPence,
        100 => CoinDenomination.Pound,
        200 => CoinDenomination.TwoPounds,
        _ => null,
    };

    /// <summary>The pence value of a coin denomination.</summary>
    public static int Pence(CoinDenomination coin) => coin switch
    {
        CoinDenomination.FivePence => 5,
        CoinDenomination.TenPence => 10,
        CoinDenomination.TwentyPence => 20,
        CoinDenomination.FiftyPence => 50,
        CoinDenomination.Pound => 100,
        CoinDenomination.TwoPounds => 200,
        _ => 0,
    };
}
