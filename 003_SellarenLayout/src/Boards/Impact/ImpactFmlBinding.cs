using Sellaren.Layout.Boards.Mpu5;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Impact;

/// <summary>
/// How <c>.fml</c> files are bound on the IMPACT board: 256 lamps, six coin
/// lines, sixteen digits and the board's reels.
/// </summary>
public sealed class ImpactFmlBinding : IFmlBoardBinding
{
    /// <summary>The lamp channel.</summary>
    public const int LedChannel = 0;

    /// <summary>The first coin input: input row 9.</summary>
    public const int FirstCoinInput = 9 * 8;

    /// <summary>The coin index that is not taken as a coin.</summary>
    public const int OwnSwitchCoinIndex = 5 * 12 + 11;

    /// <summary>The lead the reel offsets are reckoned with.</summary>
    public const int DrawLead = 7;

    /// <summary>
    /// Pairs keep their wiring order, and PenceOf takes the first pair for a line.
    /// </summary>
    private readonly IReadOnlyList<(int Line, int Pence)> coins;

    /// <param name="coins">
    /// The cabinet's coin lines, as (line, pence) pairs in the order the
    /// mech was wired.
    /// </param>
    public ImpactFmlBinding(IReadOnlyList<(int Line, int Pence)> coins) => this.coins = coins;

    public string BoardKey => "impact";

    /// <summary>The extra common numbers this board reads.</summary>
    public IReadOnlyCollection<int> ExtraCommonU32 => ExtraCommon;

    /// <summary>
    /// Eight lamps to a strobe, so lamp 77 is strobe 9, bit 5. Numbers outside 0 to 255 have no
    /// lamp.
    /// </summary>
    public LampBinding? Lamp(int number) => number is >= 0 and < 256
        ? new(number / 8, number % 8)
        : null;

    /// <summary>
    /// The coin line the MPU5 coin index names, if it names exactly one of
    /// the six lines.
    /// </summary>
    public static int? LineOfIndex(int index)
    {
        if (index < 0 || index >= Mpu5FmlBinding.CoinMasks.Count) { return null; }
        int mask = Mpu5FmlBinding.CoinMasks[index];
        if (mask <= 0 || mask >= 64 || (mask & (mask - 1)) != 0) { return null; }
        return System.Numerics.BitOperations.TrailingZeroCount(mask);
    }

    /// <summary>
    /// Takes the pence from the coin line the record's index names rather
    /// than from the legend.
    ///
    /// Index 71 is not taken as a coin.
    /// </summary>
    public int? CoinPence(FmlRecord record, int? legendPence)
    {
        ArgumentNullException.ThrowIfNull(record);
        // The index is only used when common 25 is 1. Any other value keeps the legend.
        if (record.Int(25, 0) != 1) { return legendPence; }

        // Common 73, when present, is used in place of common 26.
        long index = record.Common.ContainsKey(73) ? record.Int(73, -1) : record.Int(26, -1);
        if (index == OwnSwitchCoinIndex) { return legendPence; }
        // An index outside the int range is refused before the cast.
        if (index is < 0 or >= int.MaxValue || LineOfIndex((int)index) is not { } line) { return legendPence; }

        // A line the cabinet has no coin on keeps the legend pence.
        return PenceOf(line) is { } pence ? pence : legendPence;
    }

    /// <summary>
    /// A button on a coin input or with pence becomes a coin; a button with
    /// an input becomes that input. Pence that are not a standard
    /// denomination are kept as pence.
    /// </summary>
    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);

        if (input is { } i && i - FirstCoinInput is >= 0 and < 6)
        {
            coinPence = PenceOf(i - FirstCoinInput) is { } mapped ? mapped : coinPence;
            input = null;
        }

        if (coinPence is { } pence)
        {
            // A standard denomination sets Coin and its key. Other pence go in CoinPence and keep
            // the button's own key.
            return button with
            {
                Coin = ImpactPanel.Denomination(pence),
                CoinPence = ImpactPanel.Denomination(pence) is null ? pence : null,
                Input = null,
                Key = ImpactPanel.Denomination(pence) is { } standard
                    ? new KeyChord(StandardCoinKeys.For(standard)) : button.Key,
            };
        }

        if (input is not { } number) { return button; }
        // Inputs outside 0 to 79 lose both input and key.
        if (number is < 0 or >= 80)
        {
            return button with { Input = null, Key = null };
        }

        // Player buttons are searched before service buttons. The button becomes a toggle if
        // either it or the matched source is latched.
        var source = ImpactPanel.PlayerButtons.Concat(ImpactPanel.ServiceButtons).FirstOrDefault(b => b.Input == number);
        return button with
        {
            Input = number.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Button = source?.Button ?? button.Button,
            Toggle = button.Toggle || (source?.Latched ?? false),
        };
    }

    /// <summary>
    /// All sixteen digits sit on port 0, one bit per digit.
    /// </summary>
    public (int, int)? Digit(int number) =>
        number is >= 0 and < 16 ? (0, number) : null;

    /// <summary>The theme element the given stop of a reel is painted as.</summary>
    public int? ReelStopKey(int reel, int stop) =>
        reel >= 0 && stop is >= 0 and < 100
            ? ReelStripTheme.ThemeKey(reel, stop)
            : null;

    /// <summary>The steps per stop for a reel of the given stops.</summary>
    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops);

    /// <summary>The reel field's offset, by direction.</summary>
    public int ReelOffset(FmlRecord record, bool reversed) => FmlReelOffset.Of(record, reversed, DrawLead);

    private int? PenceOf(int line) =>
        coins.Where(c => c.Line == line).Select(c => (int?)c.Pence).FirstOrDefault();

    /// <summary>Common 26.</summary>
    public static IReadOnlyCollection<int> ExtraCommon { get; } = [26];
}
