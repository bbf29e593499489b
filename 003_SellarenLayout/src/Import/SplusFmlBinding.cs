using Sellaren.Core.Boards.Splus.Binding;
using Sellaren.Core.Money;
using Sellaren.Layout.Boards.Splus;

namespace Sellaren.Layout.Import;

/// <summary>The S-Plus's place in an FML <c>[Board]</c> section: 24 lamps in banks of eight,
/// 48 digits on one channel, and reels of 400 steps a turn.</summary>
public sealed class SplusFmlBinding(int mechPence, int? spinInput = null) : IFmlBoardBinding
{
    /// <summary>The display the digits sit on: the normal display, all 48 digits.</summary>
    public const int DigitChannel = 0;

    public const int ReelStepsPerTurn = 400;
    public const int DrawLead = 28;

    public string BoardKey => SplusBoardSet.BoardKey;

    public int? StartInput => spinInput;

    /// <summary>
    /// Lamp n sits in bank n/8 at bit n%8, so lamp 19 is bank 2 bit 3. Numbers outside 0 to 23 have
    /// no lamp.
    /// </summary>
    public LampBinding? Lamp(int number) => number is < 0 or >= 24 ? null : new LampBinding(number / 8, number % 8);

    public ButtonElement BindButton(ButtonElement button, int? input, int? coinPence)
    {
        ArgumentNullException.ThrowIfNull(button);
        // The coin switch (input 0) carries the mech's denomination when the button names none.
        if (input == 0 && coinPence is null && mechPence > 0) coinPence = mechPence;
        if (coinPence is { } p)
            return button with { Coin = SplusPanel.Denomination(p), CoinPence = SplusPanel.Denomination(p) is null ? p : null, Input = null };
        if (input is not { } i) return button;
        // Inputs from 32 on have no line on the board.
        return i >= 32 ? button with { Input = null, Key = null } : button with { Input = i.ToString(System.Globalization.CultureInfo.InvariantCulture) };
    }

    /// <summary>
    /// All 48 digits share channel 0, with the bit equal to the digit number.
    /// </summary>
    public (int, int)? Digit(int number) => number is < 0 or >= 48 ? null : (DigitChannel, number);

    public int? ReelStopKey(int reel, int stop) => ReelStripTheme.StopKey(reel, stop);

    public int StepsPerStop(int stops) => ReelStripTheme.StepsPerStop(stops, ReelStepsPerTurn);

    public int ReelOffset(FmlRecord record, bool reversed) => FmlReelOffset.Of(record, reversed, DrawLead);
}
