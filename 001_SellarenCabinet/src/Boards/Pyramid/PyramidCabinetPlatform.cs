/*
 * Adapts a Pyramid board set to the cabinet by implementing ICabinetPlatform directly. Boot checks
 * the saved battery and builds the board. Wire builds the wiring through WireBoard and then passes
 * it to CabinetMoney.Apply. Both methods cast the incoming set and board to the Pyramid types, so
 * any other board type throws InvalidCastException.
 */
using System.Collections.Frozen;
using System.Globalization;
using Sellaren.Core;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Pyramid;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Pyramid;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Pyramid;

public sealed class PyramidCabinetPlatform : ICabinetPlatform
{
    /// <summary>
    /// Input index reported for the cabinet Start button, the only cabinet button this platform
    /// maps.
    /// </summary>
    public const int StartInput = 15;

    /// <summary>
    /// A single empty set, returned by every call to Views.
    /// </summary>
    private static readonly IReadOnlySet<string> NoViews = FrozenSet.ToFrozenSet(Array.Empty<string>(), StringComparer.Ordinal);

    /// <summary>
    /// Display 0 is read raw: two digits from LED 0. Display 1 is the board's alpha text rendered
    /// through the alpha seven-segment font.
    /// </summary>
    public static DisplayMap Displays { get; } = new(new Dictionary<int, SegmentSource>
    {
        [0] = new SegmentSource(Offset: 0, Count: 2),
        [1] = new SegmentSource(Offset: 0, Count: 0, AlphaFont: text =>
            AlphaSevenSegmentFont.Text(text, 14))
    });

    public string Board => "pyramid";

    public IReadOnlySet<string> Views => NoViews;

    public string? SettingsPage => null;

    public CabinetBoot Boot(IBoardSet set, byte[]? battery, int sampleRate)
    {
        var pyramid = (PyramidBoardSet)set;
        string? init = null;
        // A battery of any size other than 8192 bytes is dropped and a message is kept in init, so
        // the board starts from the set's own image. A null battery passes through unchanged.
        if (battery is not null && battery.Length != 8192)
        {
            init = $"The saved battery is {battery.Length} bytes, not the board's {8192}; starting from the set's own.";
            battery = null;
        }

        // The flag is true when a saved battery survived the check or the set carries its own.
        return new CabinetBoot(pyramid.CreatePyramidBoard(true, battery, sampleRate),
            battery is not null || pyramid.Battery is not null,
            init);
    }

    public CabinetWiring Wire(IBoardSet set, IBoard board) =>
        CabinetMoney.Apply(WireBoard((PyramidBoardSet)set, (PyramidBoard)board), this, set, board);

    public static CabinetWiring WireBoard(PyramidBoardSet set, PyramidBoard board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);

        // Reel 0's count stands for all reels, and with no reels it is 400.
        var stepsPerTurn = board.Reels.Count > 0 ? board.Reels[0].PositionsPerRevolution : 400;
        // With 400 steps, placeholder bands are 400/16 = 25 steps; below 16 steps the division
        // gives 0, which is raised to 1. ControlInput accepts plain digits only, since
        // NumberStyles.None rejects signs and spaces, and only values under 64, so "12" gives 12
        // while "70" or "-1" give null. The Battery size matches the 8192 checked in Boot.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = ReelBands.Placeholder(Math.Max(3, board.Reels.Count),
                16,
                Math.Max(1, stepsPerTurn / 16)),
            StripBands = (theme, reelCount, reel) => ReelStripTheme.BandsFor(theme, reelCount, reel, 400),

            ControlInput = element => int.TryParse(element.Input, NumberStyles.None, CultureInfo.InvariantCulture, out var input) && input < 64 ? input : null,
            ButtonInput = button => button == CabinetButton.Start ? StartInput : null,
            CoinPence = coin => board.CoinMech?.ChannelForPence(CoinDenominations.Pence(coin))?.Pence,
            InsertCoin = board.InsertCoin,
            CoinMech = board.CoinMech,

            ReadAudio = buffer => board.Audio.ReadAudio(buffer),

            ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),

            Displays = _ => Displays,

            Battery = new RamBattery(board, 8192, board.LoadRam)
            {
                SetImage = set.Battery
            }
        };
    }
}
