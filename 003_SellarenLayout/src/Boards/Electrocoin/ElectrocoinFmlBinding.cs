using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Electrocoin;

/// <summary>
/// Binds FML elements to an Electrocoin cabinet. Every lamp, button, coin, digit and reel is
/// resolved from the selected <see cref="RomProfile"/>'s switch and coin lines, so the same code
/// reads FMLs for any profiled game.
/// </summary>
public sealed class ElectrocoinFmlBinding : IFmlBoardBinding
{
    public const int DrawTerm = -1;

    /// <summary>Motor steps per reel revolution: the profile's own, or 400 when it names none.</summary>
    int Turn => Profile.StepsPerRevolution <= 0 ? 400 : Profile.StepsPerRevolution;

    const int LampCount = 192;   // 24 ports x 8 bits
    const int InputCount = 64;   // 8 ports x 8 bits

    // The display channels the bank and credit digits are written to.
    public const int BankChannel = 15;
    public const int CreditChannel = 13;

    // The cabinet buttons an input number may resolve to, in the order they are tried.
    static readonly CabinetButton[] NamedButtons =
    {
        CabinetButton.Credit1, CabinetButton.Award, CabinetButton.Card,
        CabinetButton.Light, CabinetButton.Hold, CabinetButton.Nudge,
        CabinetButton.Gamble,
    };

    /// <summary>The profile this binding was built from - the harness map every resolver below reads.</summary>
    public RomProfile Profile { get; }

    public ElectrocoinFmlBinding(RomProfile profile)
    {
        Profile = profile ?? throw new ArgumentNullException(nameof(profile));
    }

    public string BoardKey => "electrocoin";

    /// <summary>
    /// The start input is wherever the profile wires the Credit1 button.
    /// </summary>
    public int? StartInput => Number(SwitchMatrix.LineFor(CabinetButton.Credit1, Profile));

    public LampBinding? Lamp(int number)
    {
        if (number is < 0 or >= LampCount) return null;
        // Lamp numbers map to eight bits per output byte, so lamp 61 is byte 7, bit 5; numbers 0
        // to 191 cover the 24 bytes.
        return new LampBinding(number / 8, number % 8);       // ADDROUT byte + bit within it
    }

    public CabinetButton? ButtonFor(int input)
    {
        if (input is < 0 or >= InputCount) return null;

        // The first button in NamedButtons whose line matches wins, so two buttons sharing a line
        // always resolve to the earlier one.
        foreach (var button in NamedButtons)
            if (Number(SwitchMatrix.LineFor(button, Profile)) == input)
                return button;
        return null;                                          // a value, a coin, or not wired
    }

    public CoinDenomination? CoinFor(int input)
    {
        if (input is < 0 or >= InputCount) return null;

        foreach (var coin in CoinsByValue)
        {
            var line = Profile.Coins.For(coin);
            // An input number is port * 8 plus the lowest set bit of the mask: port 3 with mask
            // 0x10 gives 28.
            if (line is { } l && l.Port * 8 + Bit(l.BitMask) == input)
                return coin;
        }
        return null;
    }

    /// <summary>The coin denominations an input number or a recorded coin value may resolve to, in the order they are tried.</summary>
    static readonly CoinDenomination[] CoinsByValue =
    {
        CoinDenomination.TenPence, CoinDenomination.TwentyPence, CoinDenomination.OnePenny, CoinDenomination.TwoPence,
        CoinDenomination.Pound, CoinDenomination.FivePence, CoinDenomination.Pound, CoinDenomination.TenPence,
        CoinDenomination.TwoPounds, CoinDenomination.TwentyPence,
    };

    /// <summary>
    /// Resolves a recorded input number to a coin, a named button or a raw input. With no input,
    /// the recorded coin value picks the coin; with neither, the button is returned unchanged.
    /// </summary>
    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);

        if (input is { } value)
        {
            // Coins are tried before buttons, so an input wired as both binds as a coin.
            if (CoinFor(value) is { } coin) return Coin(button, coin);
            if (ButtonFor(value) is { } named) return button with { Button = named, Input = null };
            return button with { Input = value.ToString(CultureInfo.InvariantCulture) };
        }

        // A denomination matches when its numeric value equals the recorded pence; no match leaves
        // the default, which the next line treats as no coin.
        var denomination = coinPence is { } pence ? CoinsByValue.FirstOrDefault(c => (int)c == pence) : default;
        return denomination is var d && d != 0 ? Coin(button, d) : button;
    }

    /// <summary>
    /// Clearing CoinPence and Input leaves the element bound by its coin alone.
    /// </summary>
    static ButtonElement Coin(ButtonElement button, CoinDenomination coin) => button with
    {
        Coin = coin,
        CoinPence = null,
        Input = null,
        Key = StandardCoinKeys.Chord(coin),
    };

    static int Number(SwitchMatrix.SwitchLine line) => line.Port * 8 + Bit(line.BitMask);

    static int Bit(byte mask) => BitOperations.TrailingZeroCount(mask);

    /// <summary>
    /// Seven-segment digits: 0-3 on the bank channel, 4-5 on the credit channel.
    /// </summary>
    public (int, int)? Digit(int number)
    {
        // Digit 4 is credit digit 0 and digit 5 is credit digit 1; any other number has no
        // display.
        return number switch
        {
            >= 0 and <= 3 => (BankChannel, number),
            4 or 5 => (CreditChannel, number - 4),
            _ => null,
        };
    }

    public int? ReelStopKey(int reel, int stop)
    {
        // Stops are limited to 0-99; the reel index has no upper bound here.
        if (reel < 0 || stop < 0 || stop >= 100) return null;
        return ReelStripTheme.ThemeKey(reel, stop);
    }

    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops, Turn);

    /// <summary>
    /// The record is not read; every reel uses the profile's steps per revolution.
    /// </summary>
    public int ReelTurn(FmlRecord record) => Turn;

    public bool ReelPositionsRunBackwards => true;

    public int ReelOffset(FmlRecord record, bool reversed)
        => FmlReelOffset.Of(record, reversed, DrawTerm);
}
