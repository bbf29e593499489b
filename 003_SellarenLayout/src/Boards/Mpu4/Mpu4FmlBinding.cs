using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellaren.Core.Money;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu4;

/// <summary>
/// The FML record binding for MPU4 boards: lamps, digits, buttons and
/// coin lines, reel stops and reel opto terms.
/// </summary>
public sealed class Mpu4FmlBinding : IFmlBoardBinding
{
    /// <summary>
    /// Whether a record's reel opto follows its tab; when set, such a
    /// record reads term 2.
    /// </summary>
    public bool OptoFollowsTab { get; init; }

    public Mpu4FmlBinding()
    {
    }

    /// <param name="coinMech">
    /// The dump's coin mechanism, which identifies the aux2 coin lines
    /// (inputs 40-47); "parallel" disables them.
    /// </param>
    public Mpu4FmlBinding(string coinMech)
    {
        _coinMech = coinMech;
    }

    /// <summary>
    /// A coin mechanism together with a dump's saved reel positions,
    /// keyed by record source.
    /// </summary>
    public Mpu4FmlBinding(
        string coinMech,
        IReadOnlyDictionary<int, int> savedReels)
    {
        _coinMech = coinMech;
        _savedReels = savedReels;
    }

    private readonly string _coinMech;
    private readonly IReadOnlyDictionary<int, int>? _savedReels;

    public string BoardKey => "mpu4";

    /// <summary>
    /// First throws if the player buttons have no "start".
    /// </summary>
    public int? StartInput => Mpu4Panel.PlayerButtons
        .First(b => b.Id == "start").Input;

    /// <summary>256 lamps, eight to a bank.</summary>
    private const int LampCount = 256;

    /// <summary>
    /// Lamp 19 is bank 2, bit 3.
    /// </summary>
    public LampBinding? Lamp(int number) =>
        number < 0 || number >= LampCount
            ? null
            : new LampBinding(number / 8, number % 8);

    /// <summary>
    /// Binds a button to its coin or panel input.  A pulse on an aux2
    /// coin line, or a coin given in pence, is bound to the coin
    /// mechanism's denomination (pence the mechanism doesn't know stay
    /// plain pence); any other input takes the panel button's name and
    /// latching.
    /// </summary>
    public ButtonElement BindButton(
        ButtonElement button,
        int? input,
        int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        int canonicalInput;
        // An aux2 line's pence replace any coinPence passed in, but only if the mechanism has a
        // pattern with that pence.
        if (input is { } lineInput
            && CoinLine(lineInput) is { } line
            && Mpu4CoinMechs.Patterns(_coinMech).Any(p => p.Pence == line))
        {
            coinPence = line;
        }
        if (coinPence is { } pence)
        {
            var denomination = Mpu4CoinMechs.Denomination(_coinMech, pence);
            // CoinPence keeps the raw pence only when the mechanism has no denomination for them.
            return button with
                { Coin = denomination, CoinPence = denomination.HasValue ? null : pence };
        }
        if (input is { } sampledInput)
        {
            canonicalInput = sampledInput;
        }
        else
        {
            return button;
        }

        // A pulse on a coin line's own input is bound as that line's coin.
        if (CoinLine(canonicalInput) is { } lineToSample)
        {
            // Passing a null input ends the recursion at the pence branch.
            return BindButton(button, null, lineToSample);
        }

        var panelButton = Mpu4Panel.PlayerButtons
            .Concat(Mpu4Panel.ServiceButtons)
            .FirstOrDefault(b => b.Input == canonicalInput);
        return button with
        {
            Input = canonicalInput.ToString(CultureInfo.InvariantCulture),
            Button = panelButton?.Button ?? button.Button,
            Toggle = button.Toggle || (panelButton?.Latched ?? false),
        };
    }

    /// <summary>The first of the eight aux2 coin inputs.</summary>
    private const int FirstAux2Input = 40;

    /// <summary>
    /// The pence of the coin line on that input, or null for an input
    /// that isn't an aux2 coin line (inputs 40-47) or when the
    /// mechanism is "parallel".
    /// </summary>
    public int? CoinLine(int input)
    {
        if (input < FirstAux2Input || input >= FirstAux2Input + 8
            || _coinMech == "parallel")
        {
            return null;
        }
        // Each aux2 input is one bit of the pattern, so input 43 tests bit 1 << 3 = 8.
        var bit = 1 << (input - FirstAux2Input);
        foreach (var pattern in Mpu4CoinMechs.Patterns(_coinMech))
        {
            if (pattern.Aux2 == bit)
            {
                return pattern.Pence;
            }
        }
        return null;
    }

    public bool LampDigits => true;

    /// <summary>Digit n is lamp bank 1, bit n.</summary>
    public (int, int)? Digit(int number) =>
        number is < 0 or >= 8 ? null : (1, number);

    /// <summary>
    /// Stops run 0-99, and anything outside that has no key.
    /// </summary>
    public int? ReelStopKey(int reel, int stop) =>
        reel < 0 || stop is < 0 or >= 100
            ? null
            : ReelStripTheme.ThemeKey(reel, stop);

    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops);

    /// <summary>
    /// The reel offset of a record from its opto term; with saved reel
    /// positions for the record's source, the offset comes from the
    /// saved band.
    /// </summary>
    public int ReelOffset(FmlRecord record, bool reversed)
    {
        ArgumentNullException.ThrowIfNull(record);
        // When the opto follows the tab, term 2 wins. Otherwise the tab always comes from specific
        // field 1, whatever the record's type.
        int opto = OptoFollowsTab && Mpu4OptoTabs.FollowsTab(record)
            ? 2
            : OptoTerm(
                (int) record.SpecificInt(1, 0),
                record.Int(60, 0) != 0);
        // Saved positions are looked up by the record's field 5. A binding built without them
        // always takes the plain opto offset.
        if (_savedReels is null
            || !_savedReels.TryGetValue(
                (int) record.Int(5, 0), out var stop))
        {
            return FmlReelOffset.Of(record, reversed, opto);
        }

        int start = FmlReelOffset.SavedBand(
            record, reversed,
            (int) record.SpecificInt(5, 96),
            (int) record.SpecificInt(4, 16), stop);

        return FmlReelOffset.Of(reversed, opto, start);
    }

    /// <summary>
    /// The MPU4 opto table: each tab's chain start position; the term
    /// is taken relative to chain position 94.
    /// </summary>
    private static readonly int[] OptoStarts =
    [
        92, 4, 92, 93, 95, 0, 94,
    ];

    /// <summary>
    /// The opto term a record's reel is drawn on: term 2 when the opto
    /// follows the tab, otherwise the term of the record's opto tab.
    /// </summary>
    public int ReelDrawTerm(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (OptoFollowsTab && Mpu4OptoTabs.FollowsTab(record))
        {
            return 2;
        }
        // Type 8 records keep their opto tab in specific field 14, and every other type keeps it
        // in field 1.
        int opto = OptoTerm(
            (int) record.SpecificInt(
                record.Type == 8
                    ? 14
                    : 1,
                0),
            record.Int(60, 0) != 0);
        return opto;
    }

    public static int OptoTerm(int optoTab) => OptoTerm(optoTab, false);

    public static int OptoTerm(int optoTab, bool inverted)
    {
        // An uninverted tab 3 skips the table and reads as term 4. Inverted, it uses start 93 and
        // gives term 1.
        if (optoTab == 3 && !inverted)
        {
            return 4;
        }
        // Unknown tabs read as tab 0.
        int start = optoTab >= 0 && optoTab < OptoStarts.Length
            ? OptoStarts[optoTab]
            : OptoStarts[0];
        // Signed term mod 96 relative to chain position 94.
        int term = (94 - start + 96) % 96;
        // Maps the term into -48..47. Tab 0 starts at 92, giving (94 - 92 + 96) % 96 = 2; tab 1
        // starts at 4, giving 186 % 96 = 90, which becomes -6.
        return term < 48 ? term : term - 96;
    }
}
