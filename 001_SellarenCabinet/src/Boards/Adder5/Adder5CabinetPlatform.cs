using System.Collections.Frozen;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Adder5;
using Sellaren.Layout.Boards.Adder5;
using Sellaren.Layout.Bundles;

namespace Sellaren.Cabinet.Boards.Adder5;

/// <summary>
/// Adder 5-reel cabinet: a Scorpion5 main board wired as such, plus a video card whose two chips'
/// frames are the board state.
/// </summary>
public sealed class Adder5CabinetPlatform : ICabinetPlatform
{
    public string Board => "adder5";
    /// <summary>A 5-reel Adder has no board-specific browser pages.</summary>
    public IReadOnlySet<string> Views => NoViews;
    public string? SettingsPage => null;

    private static readonly FrozenSet<string> NoViews =
        FrozenSet.ToFrozenSet<string>(Array.Empty<string>(), StringComparer.Ordinal);

    /// <summary>64 KB of battery-backed RAM.</summary>
    private const int RamSize = 65536;

    public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
    {
        var adder = (Adder5BoardSet)set;
        string? replaced = null;
        // A saved image of the wrong size is dropped with a warning, and the board starts from the
        // set's own image. Restored stays true when either image exists.
        if (battery is not null && battery.Length != RamSize)
        {
            replaced = $"The saved battery is {battery.Length} bytes, not the board's {RamSize}; starting from the set's own.";
            battery = null;
        }

        return new CabinetBoot(
            adder.CreateAdder5Board(audio: true, battery, sampleRate),
            Restored: battery is not null || adder.Battery is not null,
            BatteryNotice: replaced);
    }

    public CabinetWiring Wire(IBoardSet set, IBoard board)
    {
        var adder = (Adder5BoardSet)set;
        var main = (Adder5Board)board;
        var card = main.Card;

        // The main board is wired as a Scorpion5. Only BoardState is replaced, with the two video
        // chips' frames.
        var wiring = Sellaren.Cabinet.Boards.Scorpion5.Scorpion5CabinetPlatform.WireBoard(
            adder.Name, adder.Profile.Scorpion5, main.Main, adder.Battery) with
        {
            BoardState = () => new[] { card.Chip1.Frame, card.Chip2.Frame },
        };
        // Money is applied last, to the finished wiring.
        return CabinetMoney.Apply(wiring, this, set, board);
    }

    public long MoneyRamBase => 0x0100_0000L;
}
