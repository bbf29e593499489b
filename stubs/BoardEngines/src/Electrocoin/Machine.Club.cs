// Stand-in (continued): the parts of the Electrocoin machine the cabinet reads beyond the board's
// switches and lamps - its sound chips, its money routing, the club boards' link, displays and
// turntable, the pre-EMPU boards' latches - kept as plain state. With no program running, the
// club features stay idle and the meters the program keeps read as absent.
using System.Text;
using Sellaren.Core.Boards.Electrocoin.Scheduling;

namespace Sellaren.Core.Boards.Electrocoin;

public sealed partial class Machine
{
    private readonly OxoMux _mux = new();
    private readonly OxoLampSurface _lampSurface = new();
    private readonly OxoSerialDisplay _serialDisplay = new(16);
    private readonly CashRouter _cashRouter;

    /// <summary>The club boards' percentage ladder, the percentages the OSR percent setting steps through.</summary>
    public static IReadOnlyList<int> OsrPercentLadder { get; } = [70, 72, 74, 76, 78, 80, 82, 84];

    // Sound.

    public SoundBoard? SoundBoard { get; private set; }

    public void SetSoundBoard(SoundBoard board) => SoundBoard = board ?? throw new ArgumentNullException(nameof(board));

    public Msm6295Device? OxoSound { get; private set; }

    /// <summary>Fits the OKI sample chip with its sample ROM.</summary>
    public void AttachOxoSound(byte[] rom, int sampleRate, bool realTime, int? playbackRate)
        => OxoSound = new Msm6295Device(rom, sampleRate, playbackRate) { RealTimePlayback = realTime };

    /// <summary>Called with each byte the game writes to the OKI command port.</summary>
    public Action<byte>? OxoSoundCommandObserver { get; set; }

    /// <summary>The pre-EMPU boards' sound source; none on these boards.</summary>
    public object? PreEmpuSound => null;

    // Money.

    /// <summary>Where accepted coins go: the hopper until it is full, then the cashbox.</summary>
    public CashRouter CashRouter => _cashRouter;

    public long CoinsRoutedToHopper => CashRouter.CoinsToHopper;
    public long CoinsRoutedToCashbox => CashRouter.CoinsToCashbox;
    public long CoinsAcceptedTenP => CashRouter.AcceptedPence / 10;
    public bool CoinDivertToCashboxLive => CashRouter.DivertToCashbox;

    /// <summary>Coins in the hopper now: its level less what it has paid.</summary>
    public int HopperCoinsLive => (int)Math.Max(0, CashRouter.HopperCoins - Hopper.CoinsPaid);
    public long HopperLevelPenceLive => (long)HopperCoinsLive * Hopper.Settings.PencePerCoin;
    public long? TokenHopperLevelPenceLive => TokenHopper is { } token
        ? Math.Max(0, token.Settings.Float - token.CoinsPaid) * token.Settings.PencePerCoin
        : null;

    public bool EmulateHopperLevels { get; set; } = true;
    public bool SimulateLowCash { get; set; }
    public bool SuppressEmptyHopperAlarm { get; set; }

    /// <summary>Whether the game pays from coin tubes rather than a hopper.</summary>
    public bool PaysFromTubes => Profile.PayoutTubes is not null;
    public long CashTubeCoinsPaid => 0;
    public long TokenTubeCoinsPaid => 0;
    public long ThirdTubeCoinsPaid => 0;

    /// <summary>Refills the cash tube to its float.</summary>
    public void RefloatCashTube() { }

    /// <summary>The meters the game keeps in tens of pence itself; absent on a board that keeps none.</summary>
    public int? CashInMeterTenP => null;
    public int? CashOutMeterTenP => null;
    public int? TokenInMeterTenP => null;
    public int? TokenOutMeterTenP => null;
    public int? RefillMeterTenP => null;

    /// <summary>What the SEC receiver has counted.</summary>
    public SecMeterCounts SecMeters { get; } = new();

    public long MechanicalMeterPulses => 0;

    /// <summary>The compensator's state, where the profile pins its cells; none is pinned on this board.</summary>
    public CompensatorReadout? ReadCompensator() => null;

    // Board.

    /// <summary>The combined IM 2 interrupt rate.</summary>
    public int InterruptHz => IsZ180 ? 1000 : 500;

    /// <summary>Called with each I/O access the game makes.</summary>
    public Action<IoEvent>? IoTrace { get; set; }

    /// <summary>Called with the emulated time and the three reels' positions as they change.</summary>
    public Action<long, int, int, int>? ReelPositionTrace { get; set; }

    /// <summary>Whether the board is a pre-EMPU board, with its own latches.</summary>
    public bool IsPreEmpu => false;
    public IReadOnlyList<Reel> PreEmpuReels => [];
    public PreEmpuLamps? PreEmpuLamps => null;
    public IReadOnlyList<byte>? PreEmpuDigits => null;

    /// <summary>Writes the machine's state for a diagnostic dump: its game, clock, CPU and work RAM.</summary>
    public void WriteDiagnostics(StringBuilder sb, string? batteryPath)
    {
        ArgumentNullException.ThrowIfNull(sb);
        sb.AppendLine($"profile  = {Profile.Name}");
        sb.AppendLine($"rom      = {RomSha256}");
        sb.AppendLine($"battery  = {batteryPath ?? "(none)"}");
        sb.AppendLine($"clock    = {CpuClockHz} Hz, {Cycles} cycles, {ElapsedMs} ms");
        sb.AppendLine($"pc       = 0x{Cpu.PC:X4}");
        sb.AppendLine($"dip      = 0x{DipSwitches.PackedValue:X2}");
        for (int row = 0; row < WorkRamBytes; row += 16)
        {
            sb.Append($"{WorkRamBase + row:X4}:");
            for (int i = 0; i < 16; i++) sb.Append($" {ReadMemory((ushort)(WorkRamBase + row + i)):X2}");
            sb.AppendLine();
        }
    }

    // Club (OXO / OSR) boards.

    /// <summary>A club top box: a club board with a turntable or win columns.</summary>
    public bool IsOxoMaster => IsZ180 && Profile.Cabinet == Cabinet.Club
                               && (Profile.OxoTurntablePositions > 0 || Profile.OxoMasterWinDisplayColumns is { Length: > 0 });

    /// <summary>A club station: a club board that is not the top box.</summary>
    public bool IsOxoStation => IsZ180 && Profile.Cabinet == Cabinet.Club && !IsOxoMaster;

    public OxoMux? OxoMux => IsZ180 ? _mux : null;
    public OxoLampSurface? OxoLamps => IsZ180 ? _lampSurface : null;
    public OxoSerialDisplay? OxoSerialDisplay => IsOxoMaster ? _serialDisplay : null;
    public Action<OxoSerialDisplayEvent>? OxoSerialDisplayObserver { get; set; }

    /// <summary>The club boards' alpha display, <paramref name="digits"/> characters, blank.</summary>
    public byte[] OxoAlphaDigits(int digits) => new byte[Math.Max(0, digits)];

    public int? OxoWin => null;
    public int? OxoCountUpRemaining => null;
    public int OxoStakePence { get; set; }
    public int? OxoMasterPlayer => IsOxoMaster ? 0 : null;
    public bool OxoMasterPhaseCodeActive => false;
    public bool OxoStationFeatureActive => false;
    public bool OxoFeatureSoundMuted => false;
    public bool? OxoBoxLinkExpected => IsOxoStation ? true : null;
    public bool? OxoBoxLinkFault => IsOxoStation ? false : null;
    public bool OxoIouAlarmActive => false;
    public bool OxoIouFlashPhase => false;
    public bool OxoIouParkActive => false;
    public bool OxoHopperPublicationEnabled => false;
    public bool OxoPort44HopperEnabled => false;

    public int[]? OxoReelPositions => IsZ180 ? [.. Peripherals.Reels.Select(r => r.Position)] : null;
    public int[]? OxoReelStepperPositions => OxoReelPositions;
    public long[]? OxoReelStepperStepsDriven => IsZ180 ? new long[Peripherals.Reels.Count] : null;
    public long[]? OxoReelStepperNonAdjacentJumps => IsZ180 ? new long[Peripherals.Reels.Count] : null;
    public byte? OxoReelStepperHomeMask => IsZ180 ? 0 : null;

    public int? OxoTurntablePosition => Profile.OxoTurntablePositions > 0 ? 0 : null;
    public int? OxoTurntableTarget => OxoTurntablePosition;
    public bool OxoTurntableMoving => false;
    public double OxoTurntableMoveProgress => 0;
    public long OxoTurntableMovesCompleted => 0;

    public bool OsrMasterRingEnabled { get; private set; }
    public long OsrMasterRingHighCount => 0;
    public ushort OxoMasterRingReadPc => 0;

    /// <summary>The master turns on its half of the link's identity ring.</summary>
    public void EnableOsrMasterRing() => OsrMasterRingEnabled = true;

    public bool OsrHopperMotorOn => false;
    public bool OsrHopperOptoActive => false;
    public long OsrHopperCoinsOut => 0;
    public bool OsrHopperLabouring => false;
    public int OsrHopperEmptyRunCount => 0;
    /// <summary>How long a coin breaks the hopper's opto, in cycles.</summary>
    public long OsrHopperOptoActiveCycles => CpuClockHz / 20;
    /// <summary>How long between two coins at the hopper's opto, in cycles.</summary>
    public long OsrHopperOptoGapCycles => CpuClockHz / 10;

    /// <summary>Whether the percentage is set on the club board itself.</summary>
    public bool OsrPercentSettable => IsZ180;
    public int OsrPercent { get; private set; } = OsrPercentLadder[0];

    /// <summary>Sets the club board's percentage to the nearest step of the ladder.</summary>
    public void SetOsrPercent(int percent) => OsrPercent = OsrPercentLadder.MinBy(p => Math.Abs(p - percent));
}

/// <summary>What the SEC receiver has counted, in tens of pence.</summary>
public sealed class SecMeterCounts
{
    public long CashIn { get; internal set; }
    public long Refill { get; internal set; }
}

/// <summary>
/// Where the machine's accepted coins go: the £1 hopper takes its coins until it holds its float's
/// worth again, and everything else drops to the cashbox.
/// </summary>
public sealed class CashRouter
{
    private readonly Machine _machine;

    internal CashRouter(Machine machine)
    {
        _machine = machine;
        HopperCoins = machine.Hopper.Settings.Float;
        machine.CoinMech.CoinAccepted += Route;
    }

    /// <summary>The coins the hopper has been filled with (its float and routed coins).</summary>
    public long HopperCoins { get; private set; }
    public long CashboxPence { get; private set; }
    public long CoinsToHopper { get; private set; }
    public long CoinsToCashbox { get; private set; }
    public long AcceptedPence { get; private set; }

    /// <summary>Whether the hopper is full, so coins now go to the cashbox.</summary>
    public bool DivertToCashbox => _machine.HopperCoinsLive >= _machine.Hopper.Settings.Capacity;

    /// <summary>Tops the hopper back up to its float.</summary>
    public void Refloat() => HopperCoins = _machine.Hopper.CoinsPaid + _machine.Hopper.Settings.Float;

    public void EmptyCashbox() => CashboxPence = 0;

    private void Route(int pence)
    {
        AcceptedPence += pence;
        if (pence == _machine.Hopper.Settings.PencePerCoin && !DivertToCashbox)
        {
            HopperCoins++;
            CoinsToHopper++;
        }
        else
        {
            CashboxPence += pence;
            CoinsToCashbox++;
        }
    }
}
