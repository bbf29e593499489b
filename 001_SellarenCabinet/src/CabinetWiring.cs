using Sellaren.Core.Boards;
using Sellaren.Core.Buttons;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Meters;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Layout;

namespace Sellaren.Cabinet;

public sealed record CabinetWiring
{
    /// <summary>The cabinet's ROM identity, taken from the loaded layout.</summary>
    public required string RomName { get; init; }
    /// <summary>The machine-model identity line, or null when the loader has none.</summary>
    public string? ModelName { get; init; }
    /// <summary>The seat note from the loaded layout, printed in front of the ROM identity
    /// line when present.</summary>
    public string? SeatNote { get; init; }

    /// <summary>"&lt;seat&gt; ROM: &lt;RomName&gt; (from layout)" — the line the self-test and
    /// auto-controller banners print. (The seat note, when present, prefixes the line.)</summary>
    public string StatusLine()
        => string.IsNullOrEmpty(SeatNote)
            ? $"ROM: {RomName} (from layout)"
            : $"{SeatNote} ROM: {RomName} (from layout)";

    /// <summary>The geometry of each physical reel.</summary>
    public required ReelBands ReelBands { get; init; }

    /// <summary>Optional hook giving the drawn bands of a reel for the current strip; null when
    /// not wired.</summary>
    public Func<IReadOnlyDictionary<int, string>, int, int, ReelBands>? StripBands { get; init; }

    /// <summary>Optional hook giving the prize-card rows to draw for a frame; null when not
    /// wired.</summary>
    public Func<CabinetFrame, IReadOnlyList<PrizeCardRow>>? LivePrizeRows { get; init; }

    /// <summary>Optional hook giving the price-of-play reading for a frame; null when not
    /// wired.</summary>
    public Func<CabinetFrame, PriceOfPlayReading>? PriceOfPlay { get; init; }

    /// <summary>The layout's win-plan lamp rows; null when not wired.</summary>
    public IReadOnlyList<IReadOnlyList<LampBinding>>? WinPlanRowLamps { get; init; }

    /// <summary>Optional hook giving the win bank's next decimal digit for a frame, or null
    /// while none is shown; the hook itself is null when not wired.</summary>
    public Func<CabinetFrame, int?>? WinBankDecimalDigit { get; init; }

    /// <summary>Reads one panel control by its layout element; null = the input is unread this
    /// frame.</summary>
    public required Func<ButtonElement, int?> ControlInput { get; init; }
    /// <summary>Reads a play button on the panel; null = the button is unread this
    /// frame.</summary>
    public required Func<CabinetButton, int?> ButtonInput { get; init; }
    /// <summary>Reports a play button's OFF→ON edge.</summary>
    public Func<CabinetButton, bool>? PressButtonInput { get; init; }
    /// <summary>Reports a play button's ON→OFF edge.</summary>
    public Func<CabinetButton, bool>? ReleaseButtonInput { get; init; }
    /// <summary>Reports a panel control's OFF→ON edge.</summary>
    public Func<ButtonElement, bool>? PressControlInput { get; init; }
    /// <summary>Reports a panel control's ON→OFF edge.</summary>
    public Func<ButtonElement, bool>? ReleaseControlInput { get; init; }
    /// <summary>Whether the money input bound to a layout element is active; null when not
    /// wired.</summary>
    public Func<ButtonElement, bool>? InsertMoneyInput { get; init; }
    /// <summary>Inserts a coin of the given denomination; null when not wired.</summary>
    public Func<CoinDenomination, bool>? InsertCoinInput { get; init; }
    /// <summary>Inserts a note of the given denomination; null when not wired.</summary>
    public Func<NoteDenomination, bool>? InsertNoteInput { get; init; }
    /// <summary>Rolls the trackball by the given deltas; null when not wired.</summary>
    public Action<int, int>? RollTrackball { get; init; }
    /// <summary>The inputs that latch; empty by default.</summary>
    public IReadOnlySet<int> LatchedInputs { get; init; } = new HashSet<int>();
    /// <summary>The timed presses applied at power-on; empty by default.</summary>
    public IReadOnlyList<TimedPress> PowerOnPresses { get; init; } = [];
    /// <summary>Reads one coin denomination's value in pence, or null when it has none.</summary>
    public required Func<CoinDenomination, int?> CoinPence { get; init; }
    /// <summary>Inserts a coin at a physical slot index.</summary>
    public required Func<int, bool> InsertCoin { get; init; }
    /// <summary>The cabinet's coin mech; null = no mech wired.</summary>
    public CoinMech? CoinMech { get; init; }
    /// <summary>The denominations whose coins are taken; null when not wired.</summary>
    public IReadOnlyList<CoinDenomination>? TakenCoins { get; init; }
    /// <summary>The coin acceptors in layout order; empty = none wired.</summary>
    public IReadOnlyList<ICoinAcceptor> CoinAcceptors { get; init; } = [];

    /// <summary>The layout's credit and win meter readings, or null for no delegate.</summary>
    public Func<(int? Credit, int? Win)>? Money { get; init; }

    /// <summary>Creates an autoplay controller from a seed; null when not wired.</summary>
    public Func<ulong, IAutoplay>? CreateAutoplay { get; init; }
    /// <summary>The autoplay controller; null when none is wired.</summary>
    public IAutoplay? Autoplay { get; init; }
    /// <summary>Whether the autoplay is certified; null when unknown.</summary>
    public bool? AutoplayCertified { get; init; }
    /// <summary>The number of cycles per autoplay tick.</summary>
    public long AutoplayTickCycles { get; init; }
    /// <summary>Whether a fresh autoplay is created for each engagement.</summary>
    public bool FreshAutoplayEachEngagement { get; init; }

    /// <summary>Reads the audio state; null when not wired.</summary>
    public ReadAudioDelegate? ReadAudio { get; init; }
    /// <summary>The number of audio channels; one by default.</summary>
    public int AudioChannels { get; init; } = 1;
    /// <summary>Switches to the game's volume; null when not wired.</summary>
    public Func<bool, string>? UseGameVolume { get; init; }
    /// <summary>Reads each reel's travel; null when not wired.</summary>
    public Func<int[]>? ReelTravel { get; init; }
    /// <summary>Builds one cabinet frame; null when not wired.</summary>
    public Func<bool, CabinetFrame>? BuildFrame { get; init; }
    /// <summary>Reads the board state; null when not wired.</summary>
    public Func<object>? BoardState { get; init; }
    /// <summary>Runs after a reset; null when not wired.</summary>
    public Action? AfterReset { get; init; }
    /// <summary>Runs after a RAM clear; null when not wired.</summary>
    public Action? AfterRamClear { get; init; }
    /// <summary>Maps a cabinet snapshot to its displays; an empty map by default.</summary>
    public Func<CabinetSnapshot, DisplayMap> Displays { get; init; } = static _ => DisplayMap.Empty;

    /// <summary>The panel's meter bank; null = no meters wired.</summary>
    public MeterBank? Meters { get; init; }

    /// <summary>The credit meter's balance in pence; null when not wired.</summary>
    public IReadOnlyList<int>? MeterPence { get; init; }

    /// <summary>The hopper readings; empty by default.</summary>
    public Func<IReadOnlyList<HopperReading>> Hoppers { get; init; } = () => [];

    /// <summary>The change paid so far, in pence; zero by default.</summary>
    public Func<long> ChangePaidPence { get; init; } = () => 0L;

    /// <summary>The target payout percentage, or null when unknown; null when not wired.</summary>
    public Func<int?>? TargetPercent { get; init; }
    /// <summary>The currency the machine's money is counted in.</summary>
    public MoneyCurrency Currency { get; init; }

    /// <summary>The layout's stake reading; null = no reading.</summary>
    public Func<StakeReading>? Stakes { get; init; }

    /// <summary>The cabinet tasks by name; empty by default.</summary>
    public IReadOnlyDictionary<string, Func<ICabinetTask>> Tasks { get; init; }
        = new Dictionary<string, Func<ICabinetTask>>();

    /// <summary>The cabinet's battery.</summary>
    public required ICabinetBattery Battery { get; init; }

    /// <summary>The optional internal stepper; null = none wired.</summary>
    public ICabinetStepper? Stepper { get; init; }
    /// <summary>
    /// Optional pacing for the cabinet's core. It stays null unless set in the initializer, and
    /// unlike the required members nothing forces a value here.
    /// </summary>
    public CabinetPacing? Pacing { get; init; }
    /// <summary>Runs before the core runs one slice; null = no hook.</summary>
    public Action? BeforeSlice { get; init; }
    /// <summary>Runs after that same slice; null = no hook.</summary>
    public Action? AfterSlice { get; init; }

    /// <summary>The cabinet's state plane; null when not wired.</summary>
    public ICabinetStates? States { get; init; }

    /// <summary>Whether the attract lights drive the lamps.</summary>
    public bool AttractLightsLamps { get; init; }

    /// <summary>Optional query whether the machine is still starting; null when not
    /// wired.</summary>
    public Func<bool>? StillStarting { get; init; }
}
