/*
 * Maps an imported FML layout onto MPU3 hardware: lamps become strobe and bit, digits sit on row
 * 0, and reel maths is handed to ReelStripTheme and FmlReelOffset. Bind rewrites each button and
 * records coin inputs in a sorted set, so CoinInputs reflects only the buttons bound so far.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellaren.Core.Boards.Mpu3;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Money;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu3;

public sealed class Mpu3FmlBinding : IFmlBoardBinding
{
    private Mpu3Profile? _profile;

    public Mpu3FmlBinding(Mpu3Profile profile)
    {
        _profile = profile;
    }

    public string BoardKey => "mpu3";

    /// <summary>
    /// The set keeps inputs sorted and unique, so at most the eight lowest are returned; {30, 5,
    /// 12} gives [5, 12, 30].
    /// </summary>
    public IReadOnlyList<int> CoinInputs => _coinInputs.Take(8).ToArray();
    private readonly SortedSet<int> _coinInputs = [];

    public const int LedChannel = 0;

    /// <summary>
    /// Eight lamps per strobe, so lamp 19 binds to strobe 2, bit 3, and lamp 64 or above gets no
    /// binding.
    /// </summary>
    public LampBinding? Lamp(int number) =>
        number is >= 0 and < 64 ? new LampBinding(number / 8, number % 8) : null;

    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence) =>
        Bind(button, input, coinPence, coin: coinPence is not null);

    public ButtonElement BindButton(FmlRecord record, ButtonElement button, int? input,
        int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(record);
        // A record also marks a coin when its field 41 is nonzero or its common data holds key 73.
        var coin = coinPence is not null || record.Int(41) != 0 || record.Common.ContainsKey(73);
        return Bind(button, input, coinPence, coin);
    }

    public (int, int)? Digit(int number) =>
        number is >= 0 and < 8 ? (0, number) : null;

    public int? ReelStopKey(int reel, int stop) => ReelStripTheme.StopKey(reel, stop);

    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops);

    public int ReelOffset(FmlRecord record, bool reversed) => FmlReelOffset.Band(record);

    private ButtonElement Bind(ButtonElement button, int? input, int? coinPence, bool coin)
    {
        ArgumentNullException.ThrowIfNull(button);
        var known = input is not null && Mpu3Board.InputSwitch(input.Value).Input >= 0;
        if (coin && known) _coinInputs.Add(input.Value);

        // Pence comes from the caller, or from the profile's first coin on a known input. A
        // standard denomination takes its coin key and drops CoinPence; any other value keeps the
        // pence and the existing key.
        var pence = coinPence ?? (coin && known ? KnownPence(input!.Value) : null);
        if (coin && pence is not null)
        {
            var denomination = Mpu3Panel.Denomination(pence.Value);
            return button with
            {
                Coin = Mpu3Panel.Denomination(pence.Value),
                CoinPence = denomination is null ? pence.Value : null,
                Input = null,
                Key = denomination is { } d
                    ? new KeyChord(StandardCoinKeys.For(d))
                    : button.Key,
            };
        }
        // An input with no switch is removed along with its key.
        if (!known) return input is null ? button : button with { Input = null, Key = null };

        return button with { Input = input.Value.ToString(CultureInfo.InvariantCulture) };
    }

    private int? KnownPence(int input) => _profile?.Coins().Where(c => c.Input == input).Select(c => (int?)c.Pence).FirstOrDefault();
}
