using System.Text.Json.Serialization;
using Sellaren.Core.Reels;

namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// Everything the cabinet knows about one Electrocoin game ROM that the ROM does not say itself:
/// its name and cabinet, its reels and symbols, the switch and lamp lines its harness wires, the
/// RAM cells the cabinet reads back, its DIP plan and the quirks of its board. It travels beside
/// the ROM as <c>profile.json</c>; <see cref="RomProfileJson"/> reads and writes it.
/// </summary>
public sealed record RomProfile
{
    // Identity.

    /// <summary>The game's name, which also names its profile file.</summary>
    public required string Name { get; init; }
    public string ModelName { get; init; } = string.Empty;
    /// <summary>The family the gallery groups the game under.</summary>
    public string Family { get; init; } = string.Empty;
    /// <summary>The family's accent colour in the gallery.</summary>
    public string FamilyAccent { get; init; } = string.Empty;
    /// <summary>Where the family sorts in the gallery; 0 is unranked.</summary>
    public int FamilyRank { get; init; }
    public string Jackpot { get; init; } = string.Empty;
    public Cabinet Cabinet { get; init; }
    /// <summary>The sound ROM's file name, where the game has one.</summary>
    public string? SoundRom { get; init; }
    /// <summary>The identity block's id, as the ROM header carries it.</summary>
    public string? ElcId { get; init; }
    public string? BuildStamp { get; init; }
    public string? CatalogueId { get; init; }
    /// <summary>Whether the game is known to run here.</summary>
    public bool RunsInSellaren { get; init; }
    /// <summary>The SHA-256 of the one ROM this profile is for; null where it runs any ROM.</summary>
    [JsonPropertyName("sha256")]
    public string? DeclaredRomSha256 { get; init; }
    /// <summary>The ROM's size in bytes.</summary>
    public int RomSizeBytes { get; init; } = 0x8000;
    /// <summary>What drafted the profile; empty for a profile proved against its machine.</summary>
    public string? GeneratedBy { get; init; }
    /// <summary>Whether the game runs from two program pages (an RTS paged ROM).</summary>
    public bool RtsPagedRom { get; init; }
    /// <summary>The hardware seam the layout editor offers; null for a historic profile.</summary>
    public ProfileJson.HardwareDto? Hardware { get; init; }

    // Reels and symbols.

    public SymbolPlan Symbols { get; init; } = SymbolPlan.Empty;
    public ReelBands? ReelBands { get; init; }
    /// <summary>Motor steps in one turn of a reel; 0 where the profile names none.</summary>
    public int StepsPerRevolution { get; init; }
    public int HomeWindowSteps { get; init; }
    /// <summary>How far, in symbols, the reel view shifts the drawn band.</summary>
    public double ReelRenderSymbolOffset { get; init; }
    public bool ReelsRehomeAtBoot { get; init; }
    public bool RestoreReelsToHomeAtBoot { get; init; }
    public bool MultiStepCoilDecode { get; init; }
    public bool CrispReelLanding { get; init; }
    public bool ReelRestDetent { get; init; }
    /// <summary>The reel coils' phases, one byte a step.</summary>
    [JsonConverter(typeof(HexByteArrayJsonConverter))]
    public byte[] CoilPhaseSequence { get; init; } = [];

    // Harness.

    public LampMap Lamps { get; init; } = new();
    public CoinLoom Coins { get; init; } = new();
    /// <summary>Other looms the DIP switches may select in place of <see cref="Coins"/>.</summary>
    public IReadOnlyList<DipCoinLoom> DipCoinLooms { get; init; } = [];
    public OperatorSwitchMap OperatorSwitches { get; init; } = OperatorSwitchMap.Fleet;
    /// <summary>Whether the auto-start button is wired to port 7 bit 6, as the fleet wires it.</summary>
    public bool AutoStartOnPort7Bit6 { get; init; } = true;
    public bool MatrixSenseIdleLowPort6Bit5 { get; init; }
    public bool IssC331DipWiring { get; init; }
    public bool IssA983KeyWiring { get; init; }
    public bool CasinoGameEnableLow { get; init; }
    public bool CasinoGameEnableOnCoin { get; init; }

    // RAM the cabinet reads.

    public GeorgeRamMap GeorgeCells { get; init; } = new();
    public AuditMeterMap AuditMeters { get; init; } = new();
    public int CashAuditMeterBase { get; init; }
    public int? PriceCreditCell { get; init; }
    public int? FlatTopPriceTable { get; init; }
    public int? HopperLevelCell { get; init; }
    /// <summary>Bank units are this many 10p.</summary>
    public int BankUnitTenP { get; init; } = 1;
    public bool BankCellIsCountUpOnly { get; init; }

    // Money and payout.

    public CoinLockoutPlan? CoinLockout { get; init; }
    public int HopperFloatCoins { get; init; }
    public int PayoutSlideUnitTenP { get; init; } = 1;
    public bool HasPoundHopper { get; init; } = true;
    public SecondHopperPlan? SecondHopper { get; init; }
    public PayoutTubePlan? PayoutTubes { get; init; }
    public bool SynthesiseCashMeters { get; init; }
    public bool SynthesiseWinStrobesFromBank { get; init; }
    public MechanicalMeterPlan? MechanicalMeters { get; init; }
    public ElectrocoinSecMeter? SecMeter { get; init; }
    public SecPolicy Sec { get; init; }
    public bool HasDataPak { get; init; }
    public bool SecResetDrainsReceiver { get; init; }
    public bool AutoPayoutDip { get; init; }
    public bool Issa933CompensatorBatteryWipe { get; init; }

    // DIP switches.

    public DipPlan Dip { get; init; } = new();
    /// <summary>Each DIP switch's label, switch 1 first.</summary>
    public IReadOnlyList<string> DipLabels { get; init; } = [];
    public IReadOnlyList<DipEconomicGroup> DipEconomicGroups { get; init; } = [];
    /// <summary>Whether the DIP switches set the stake and percentage (the standard plan).</summary>
    public bool DipsControlEconomics { get; init; } = true;
    /// <summary>How far the game's reported percentage sits from the set one.</summary>
    public int RtpDisplayOffsetPercent { get; init; }

    // Board.

    /// <summary>The CPU clock; null for the fleet's default.</summary>
    public long? CpuClockHz { get; init; }
    public DisplayEncoding DisplayEncoding { get; init; }
    public bool SoundLatchHoldsUntilOverwritten { get; init; }
    /// <summary>The OKI sample chip's playback rate, in samples a second; null for its default.</summary>
    public int? OkiPlaybackRate { get; init; }
    public PpAlarmPlan? PpAlarm { get; init; }
    /// <summary>Whether the autoplayer can drive the game through a soak.</summary>
    public bool SoakDrivable { get; init; }
    public bool RequiresFirstColdBootCommissioning { get; init; }
    /// <summary>How long the first cold power cycle is held off, in milliseconds.</summary>
    public int? FirstColdBootCommissioningPowerCycleMs { get; init; }

    // Club (OXO / OSR) games.

    public int OxoReelCount { get; init; }
    public int OxoTurntablePositions { get; init; }
    public bool OxoPatternWinLegend { get; init; }
    public int[]? OxoMasterWinDisplayColumns { get; init; }
    public bool OxoStationWinPresentBeforeBank { get; init; }
    public bool OsrRealHardware { get; init; }

    /// <summary>Every coin loom the game can run with: its own, then those its DIP switches may select.</summary>
    public IEnumerable<CoinLoom> AllCoinLooms() => [Coins, .. DipCoinLooms.Select(l => l.Coins)];

    /// <summary>The profile as a game set to <paramref name="dip"/> runs it: with the loom that setting selects.</summary>
    public RomProfile ForDipSwitches(byte dip)
        => DipCoinLooms.FirstOrDefault(l => l.Selects(dip)) is { } chosen ? this with { Coins = chosen.Coins } : this;
}

/// <summary>A coin loom a DIP setting selects: the switches it reads (a mask) and the setting that selects it.</summary>
/// <param name="Mask">The DIP bits that decide.</param>
/// <param name="Value">Those bits' setting that selects the loom.</param>
/// <param name="Coins">The loom.</param>
public sealed record DipCoinLoom(byte Mask, byte Value, CoinLoom Coins)
{
    /// <summary>Whether a game set to <paramref name="dip"/> runs this loom.</summary>
    public bool Selects(byte dip) => (dip & Mask) == (Value & Mask);
}
