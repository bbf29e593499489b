using System.Globalization;
using Sellaren.Core.Boards.Mpu2;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu2;

/// <summary>
/// FML bindings for the MPU2.
///
/// Lamps are numbered 0 to 95, eight to a byte. Buttons are panel inputs:
/// each input is its own switch, so there is nothing to decode, and a coin
/// button is bound to its denomination. Reel stops follow the strip theme.
/// </summary>
public sealed class Mpu2FmlBinding : IFmlBoardBinding
{
    /// <summary>The set's profile, for the coins its lines take.</summary>
    private Mpu2Profile? profile;

    public Mpu2FmlBinding(Mpu2Profile profile) => this.profile = profile;

    public string BoardKey => "mpu2";

    public bool LampDigits => true;

    public LampBinding? Lamp(int number)
    {
        // 96 lamps fill bytes 0 to 11. Lamp 29, for example, is byte 3, bit 5.
        if (number < 0 || number >= 96) return null;
        return new LampBinding(Port: number / 8, Bit: number % 8);
    }

    /// <summary>
    /// A bound button: a panel input its own switch, or a coin on the line
    /// that carries it.
    /// </summary>
    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);

        // Pulsed means the input number maps to a real switch on the board.
        var pulsed = input is { } i && Mpu2Board.InputSwitch(i).Byte >= 0;
        // A coin comes from the given pence or, failing that, from a coin-line input. A standard
        // denomination gets its coin key, and other values keep their pence and the button's own
        // key.
        if (pulsed is false && (coinPence ?? (input is { } t ? CoinOnInput(t) : null)) is { } line)
            return button with
            {
                Coin = Mpu2Panel.Denomination(line),
                CoinPence = Mpu2Panel.Denomination(line) is null ? line : null,
                Input = null,
                Key = Mpu2Panel.Denomination(line) is { } agd ? new KeyChord(Sellaren.Layout.Import.StandardCoinKeys.For(agd)) : button.Key,
            };

        // An input with no switch is dropped together with its key. A button with no input is
        // returned unchanged.
        if (!pulsed) return input is null ? button : button with { Input = null, Key = null };

        // Written in the invariant culture so that Mpu2Panel.Input can parse it back.
        return button with { Input = input.Value.ToString(CultureInfo.InvariantCulture) };
    }

    public (int, int)? Digit(int number) => null;

    public int? ReelStopKey(int reel, int stop) => ReelStripTheme.StopKey(reel, stop);

    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops);

    public int ReelOffset(FmlRecord record, bool reversed) => FmlReelOffset.Band(record);

    /// <summary>
    /// Inputs 16 to 19 are the coin lines, so the profile's first coin on
    /// that line is its price.
    /// </summary>
    private int? CoinOnInput(int input)
    {
        if (input is < 16 or >= 20) return null;
        if (this.profile is not { } profile) return null;
        // Null when the profile puts no coin on that line.
        return profile.CoinLines().Where(c => c.Line == input - 16).Select(c => (int?)c.Pence).FirstOrDefault();
    }
}
