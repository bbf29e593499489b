using System;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Pluto6;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Soak;
using Sellaren.Core.Buttons;
using Sellaren.Core.Devices;
using Sellaren.Core.Devices.Lamps;
using Sellaren.Core.Devices.SegmentDisplays;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Cabinet.Boards.Pluto6.Engine;

namespace Sellaren.Cabinet.Boards.Pluto6;

/// <summary>
/// The cabinet wiring for the Pluto 6 cabinet engine. Coin acceptance and
/// control presses go through the machine's named inputs; the generic button
/// and switch-matrix hooks therefore report nothing.
/// </summary>
public static class Pluto6EngineWiring
{
    // Pluto 6 keyboard presses stay down for a beat so the game sees the press.
    private const int ReleaseDelayMs = 50;

    // Placeholder reel geometry, kept non-zero so the layout has reels to show.
    private const int ReelCount = 6;
    private const int PlaceholderSymbols = 16;
    private const int PlaceholderSteps = 6;

    /// <summary>
    /// Every closure captures this one engine. Frames are cached per published snapshot, so
    /// repeated BuildFrame calls between slices share one frame.
    /// </summary>
    public static CabinetWiring Create(Pluto6CabinetEngine engine)
    {
        ArgumentNullException.ThrowIfNull(engine);

        var frames = new FrameCache(engine);
        return new CabinetWiring
        {
            RomName = engine.MachineName,
            ModelName = engine.MachineName,
            ReelBands = ReelBands.Placeholder(ReelCount, PlaceholderSymbols, PlaceholderSteps),
            // Pluto 6's controls go through the machine's named inputs rather
            // than switch matrices, so the generic switch-matrix pressing has
            // no meaning here.
            ControlInput = _ => null,
            ButtonInput = _ => null,
            PressButtonInput = _ => false,
            ReleaseButtonInput = _ => false,
            PressControlInput = element => SetInput(engine, element, true),
            ReleaseControlInput = element => SetInput(engine, element, false),
            InsertMoneyInput = element => InsertMoney(engine, element),
            CoinPence = coin => CoinDenominations.Pence(coin),
            InsertCoin = pence =>
            {
                // Always reports success. No board is given here, unlike InsertMoney.
                engine.InjectCoinWorth(pence);
                return true;
            },
            InsertCoinInput = coin =>
            {
                engine.InjectCoinWorth(CoinDenominations.Pence(coin));
                return true;
            },
            InsertNoteInput = note =>
            {
                engine.InjectNoteWorth(NoteDenominations.Pence(note));
                return true;
            },
            Autoplay = new Pluto6EngineAutoplay(engine),
            AutoplayCertified = true,
            BuildFrame = _ => frames.Current(),
            Battery = new Pluto6EngineBattery(engine),
            States = new Pluto6EngineStates(engine),
            Stepper = new Pluto6EngineStepper(engine),
            Pacing = Pluto6CabinetEngine.PaceRules with
            {
                // Run uncapped until the boot completes.
                RunUncapped = () => !engine.BootComplete,
            },
        };
    }

    private static bool SetInput(Pluto6CabinetEngine engine, ButtonElement element, bool down)
    {
        var id = element.Input;
        // An element with no named input is not a machine control, so it is reported as unhandled.
        if (id is null || id.Length == 0)
            return false;
        // RAM-clear is not tied to a single board.
        int board = string.Equals(id, "ram-clear", StringComparison.Ordinal) ? -1 : element.BoardIndex;
        // Presses take effect at once. Releases wait ReleaseDelayMs (50 ms) so even a brief tap is
        // held long enough for the game to see it.
        engine.SetInputState(id, down, down ? 0 : ReleaseDelayMs, board);
        return true;
    }

    private static bool InsertMoney(Pluto6CabinetEngine engine, ButtonElement element)
    {
        int board = element.BoardIndex;
        // Precedence: coin channel first, then coin value (CoinPence over Coin), then note value
        // (NotePence over Note). An element with a channel never inserts by value.
        if (element.CoinChannel is { } channel)
        {
            // The cast keeps only the low 8 bits, so a channel of 256 arrives as 0.
            engine.InjectCoin((byte)channel, board);
            return true;
        }
        int? coinPence = element.CoinPence;
        if (coinPence is null && element.Coin is { } coin)
            coinPence = CoinDenominations.Pence(coin);
        if (coinPence is { } pence)
        {
            engine.InjectCoinWorth(pence, board);
            return true;
        }
        int? notePence = element.NotePence;
        if (notePence is null && element.Note is { } note)
            notePence = NoteDenominations.Pence(note);
        if (notePence is { } noteWorth)
        {
            engine.InjectNoteWorth(noteWorth, board);
            return true;
        }
        // A control button that inserts nothing.
        return false;
    }

    private sealed class FrameCache(Pluto6CabinetEngine engine)
    {
        /// <summary>
        /// Pairs each frame with the snapshot instance that built it.
        /// </summary>
        private (Pluto6CabinetSnapshot Snapshot, CabinetFrame Frame)? _last;

        public CabinetFrame Current()
        {
            engine.TryGetSnapshot(out var snapshot);
            // Staleness is decided by reference, not content. The cached frame is reused while the
            // engine still holds the same snapshot object or has none to give.
            if (_last is { } last && (snapshot is null || ReferenceEquals(last.Snapshot, snapshot)))
                return last.Frame;

            var frame = Pluto6Frames.Build(snapshot);
            // Keep the frame with the snapshot that built it, so it is only
            // rebuilt once the engine publishes something new.
            _last = (snapshot!, frame);
            return frame;
        }
    }
}
