using Sellaren.Core.Boards.Mpu5.Binding;
using Sellaren.Core.Money;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu5;

/// <summary>How an FML's indices map onto an MPU5 board.</summary>
public sealed class Mpu5FmlBinding : IFmlBoardBinding
{
    /// <summary>The ASIC's LED channel.</summary>
    public const int AsicLedChannel = 1;

    /// <summary>The count of the switches the binder takes its input numbers from.</summary>
    public const int Switches = 128;

    /// <summary>The switch byte the NONE of a hopper row counts, and so a button with an answer must not.</summary>
    private const int HopperNoneByte = 13;

    /// <inheritdoc />
    public string BoardKey => "mpu5";

    /// <inheritdoc />
    /// <remarks>The lamps are the binder's numbers unchanged, eight to a byte.</remarks>
    public LampBinding? Lamp(int number)
    {
        // 592 lamps fill 74 bytes of eight. For example, lamp 17 is byte 2, bit 1.
        if (number is < 0 or >= 592)
        {
            return null;
        }

        return new LampBinding(number / 8, number % 8);
    }

    /// <inheritdoc />
    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);

        if (coinPence is { } pence)
        {
            // The denomination is set when the pence match one. Raw pence are kept only when they
            // match none, so 25 gives no Coin and CoinPence 25.
            return button with { Coin = Denomination(pence), CoinPence = Denomination(pence) is null ? pence : null };
        }

        // NONE on every hopper row is not one of the switches.
        if (input is { } number && number >= 0 && number < Switches && number / 8 != HopperNoneByte)
        {
            // Switch byte 13 is numbers 104 to 111, which are left unbound. So are numbers outside
            // 0 to 127.
            return button with { Input = number.ToString(System.Globalization.CultureInfo.InvariantCulture) };
        }

        // An input that could not be bound clears the key. No input at all leaves the button as it
        // was.
        return input is null ? button : button with { Key = null };
    }

    /// <inheritdoc />
    /// <remarks>
    /// The door input written in the databank is read through the coin masks; the legend number is the
    /// fallback.
    /// </remarks>
    public int? CoinPence(FmlRecord record, int? legendPence)
    {
        ArgumentNullException.ThrowIfNull(record);

        // The door code is read only when field 25 is 1. Otherwise the legend number stands.
        if (record.Int(25, 0) != 1)
        {
            return legendPence;
        }

        // Field 73 takes precedence over field 26 whenever it is present.
        long code = record.Common.ContainsKey(73)
            ? record.Int(73, -1)
            : record.Int(26, -1);

        // The code indexes CoinMasks. An index out of range, or a mask no coin uses, falls back to
        // the legend.
        if (code >= 0 && code < CoinMasks.Count && PenceOfCode(CoinMasks[(int)code]) is { } pence)
        {
            return pence;
        }

        return legendPence;
    }

    /// <summary>The pence the mech code enables, by the code's equipped bits.</summary>
    public static int? PenceOfCode(int code)
    {
        // The first matching coin wins. A mask listed twice in CoinMasks still maps to one pence
        // value.
        foreach ((int pence, byte mask) in Mpu5Fitment.CoinCodes)
        {
            if (mask == code)
            {
                return pence;
            }
        }

        return null;
    }

    /// <inheritdoc />
    public (int, int)? Digit(int number) => number switch
    {
        >= 0 and < 8 => (1, number),
        >= 8 => (2 + (number - 8) / 8, (number - 8) % 8),
        _ => null,
    };

    /// <summary>The strip theme one stop of a reel shows.</summary>
    public int? ReelStopKey(int reel, int stop) =>
        reel >= 0 && stop is >= 0 and < 100
            ? Sellaren.Layout.Boards.Mpu6.Mpu6ReelStrips.ThemeKey(reel, stop)
            : null;

    /// <inheritdoc />
    public int StepsPerStop(int stops) => Sellaren.Layout.Boards.Mpu6.Mpu6ReelStrips.StepsPerStop(stops);

    /// <inheritdoc />
    public int ReelOffset(FmlRecord record, bool reversed) => FmlReelOffset.Of(record, reversed, -1);

    /// <summary>The pence the denomination the FML key asks for.</summary>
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

    /// <summary>The pence a denomination is.</summary>
    public static int? Pence(CoinDenomination coin) => coin switch
    {
        CoinDenomination.FivePence => 5,
        CoinDenomination.TenPence => 10,
        CoinDenomination.TwentyPence => 20,
        CoinDenomination.FiftyPence => 50,
        CoinDenomination.Pound => 100,
        CoinDenomination.TwoPounds => 200,
        _ => null,
    };

    /// <summary>The door-input codes, by the index a record's coin code gives.</summary>
    public static IReadOnlyList<int> CoinMasks { get; } =
        [0x08, 0x0C, 0x0B, 0x0E, 0x0D, 0x1A, 0x1F, 0x10, 0x38, 0xD0, 0xB0, 0x58, 0xF8, 0x58, 0xF8,
            0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80];
}
