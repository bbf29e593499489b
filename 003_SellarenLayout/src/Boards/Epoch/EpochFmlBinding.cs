using System.Globalization;
using Sellaren.Core.Boards.Epoch;
using Sellaren.Core.Money;
using Sellaren.Layout.Import;
namespace Sellaren.Layout.Boards.Epoch;

/// <summary>The Epoch board's FML binding: lamps, buttons, coins, displays and reels.</summary>
public sealed class EpochFmlBinding : IFmlBoardBinding
{
    /// <summary>The Epoch board's LED channel.</summary>
    public const int LedChannel = 0;

    /// <summary>The Epoch board's dot matrix display type in a .gam file.</summary>
    public const int EpochMatrixType = 34;

    /// <summary>The Epoch board's alphanumeric LED type.</summary>
    public const int DotAlphaType = 22;

    /// <summary>The Maygay board's dot matrix display type, rendered like the Epoch one.</summary>
    public const int MaygayMatrixType = 46;

    private readonly int? _startSwitch;

    /// <summary>The Epoch binding with no start switch.</summary>
    public EpochFmlBinding() { }

    /// <summary>The Epoch binding given its own start switch.</summary>
    public EpochFmlBinding(int? startSwitch) => _startSwitch = startSwitch;

    /// <summary>The board's key.</summary>
    public string BoardKey => EpochBoardSet.BoardKey;

    /// <summary>The switch whose first closure starts the machine, or null for none.</summary>
    public int? StartInput => _startSwitch;

    /// <summary>The Epoch row and column of a lamp number, or null when out of range.</summary>
    public LampBinding? Lamp(int number) => number is < 0 or >= 512 ? null : new LampBinding(number / 8, number % 8);

    /// <summary>The button bound to its switch number; a switch out of range unbinds it, no switch leaves it as it is.</summary>
    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        // With no switch the button is returned untouched, and coinPence plays no part.
        if (input is not { } number)
            return button;
        // Switches run 0-63. Out of range, both the input and the key binding are cleared.
        if (number is < 0 or >= 64)
            return button with { Input = null, Key = null };
        // The number is formatted with the invariant culture so the input id is the same on every
        // locale.
        return button with { Input = number.ToString(CultureInfo.InvariantCulture) };
    }

    /// <summary>The fully-bound button: a record on a money line with a coin channel becomes a coin button on that channel; any other stays the switch-bound button.</summary>
    public ButtonElement BindButton(FmlRecord record, ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(record);
        // The switch binding is done first. A coin binding below then replaces its Input with the
        // coin channel.
        ButtonElement single = BindButton(button, input, coinPence);
        // Money line 7 is a credit key, never a coin.
        if (FmlMoney.Index(record) is { } index && FmlMoney.Kind(record) != 7
                                                && CoinCode(index) is { } code)
        {
            // Each arm matches only that exact pence value. Any other amount, null included,
            // leaves the denomination null.
            CoinDenomination? denomination = coinPence switch
            {
                > 0 and 5 => CoinDenomination.FivePence,
                > 0 and 10 => CoinDenomination.TenPence,
                > 0 and 20 => CoinDenomination.TwentyPence,
                > 0 and 50 => CoinDenomination.FiftyPence,
                > 0 and 100 => CoinDenomination.Pound,
                > 0 and 200 => CoinDenomination.TwoPounds,
                _ => null
            };
            return single with { Input = null, CoinChannel = code, Coin = denomination, CoinPence = denomination is null ? coinPence : null }; // A denomination is recorded from its own code; the pence rides only where none matches.
        }
        return single;
    }

    /// <summary>The coin channel code behind a money index: 15-22 one bit each, the rest from the board's money table; null where it lists none.</summary>
    public static int? CoinCode(int index)
    {
        // Indices 15-22 give single bits, from 15 → 1 up to 22 → 128.
        if (index is >= 15 and <= 22)
            return 1 << (index - 15);
        // For an index the table does not list, Array.Find returns the default tuple, whose Code
        // of 0 maps to null. For example, 24 → 50 and 30 → null.
        int code = Array.Find(EpochMoney, m => m.Index == index).Code;
        return code > 0 ? code : null;
    }

    /// <summary>The pence a coin switch means to the board: the money table's own where it lists the index, otherwise the legend's.</summary>
    public int? CoinPence(FmlRecord record, int? legendPence)
    {
        ArgumentNullException.ThrowIfNull(record);
        // A listed row wins even when its pence is null. Index 26 therefore yields null and
        // ignores the legend's value.
        return FmlMoney.Index(record) is { } index && Array.Find(EpochMoney, m => m.Index == index) is { Code: > 0 } row
            ? row.Pence
            : legendPence;
    }

    /// <summary>The seven-segment plane and 0-15 segment code behind a board digit number.</summary>
    public (int, int)? Digit(int number) => number is >= 0 and < 16 ? (0, number) : null;

    /// <summary>The display element a .set display block renders with, or null for a type the board has none for.</summary>
    public LayoutElement? BoardElement(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Types 22, 34 and 46 have elements. The Epoch and Maygay matrix types share the same 35 ×
        // 42 grid and four-colour palette.
        return record.Type switch
        {
            DotAlphaType => new DotAlphaDisplayElement { Name = "Dot alpha display" },
            EpochMatrixType or MaygayMatrixType => new DotGridDisplayElement
            {
                Name = "Dot matrix display",
                Columns = 35, Rows = 42,
                NaturalWidth = 249, NaturalHeight = 298,
                RoundDots = true, // The LEDs are round, not squares.
                Palette =
                [
                    "#FF000000", "#FFFF3020", "#FF30FF30", "#FFFFB020"
                ]
            },
            _ => null
        };
    }

    /// <summary>The sprite frame shown at a reel position.</summary>
    public int? ReelStopKey(int reel, int stop) => ReelStripTheme.StopKey(reel, stop);

    /// <summary>Steps per stop on an Epoch strip of 96 steps.</summary>
    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops, 96);

    /// <summary>The steps from the frame the reel is stopped on back to that stop's key.</summary>
    public int ReelOffset(FmlRecord record, bool reversed) => FmlReelOffset.Of(record, reversed, -1);

    /// <summary>The board's money table: a money index, the coin channel code it drives, and the pence it stands for (null: none of its own).</summary>
    private static readonly (int Index, int Code, int? Pence)[] EpochMoney =
    [
        (23, 32, 5), (24, 50, 10), (25, 44, 20), (26, 56, null),
        (27, 38, 50), (28, 42, 100), (29, 62, 200), (68, 52, 50)
    ];
}
