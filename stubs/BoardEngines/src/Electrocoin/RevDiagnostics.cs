// Stand-in: the revolution club games' always-on counters follow the game program through its
// feature code, keyed on the addresses it runs and the cells it writes. No program runs on the
// stand-in machine, so they count whatever the CPU hooks report, which is nothing.
namespace Sellaren.Core.Boards.Electrocoin.Scheduling;

/// <summary>The revolution top box's feature-script counters.</summary>
public sealed class RevMasterDiagnostics(Machine machine)
{
    private readonly Machine _machine = machine ?? throw new ArgumentNullException(nameof(machine));
    private readonly long[] _started = new long[4], _completed = new long[4];
    private readonly long[] _startedByCommand = new long[256], _completedByCommand = new long[256];
    private int _running = -1;

    /// <summary>Scripts started: non-F-SPIN (0x0B-0x18), F-SPIN (0x33-0x38), autonomous, other.</summary>
    public ReadOnlySpan<long> Started => _started;
    public ReadOnlySpan<long> Completed => _completed;
    public ReadOnlySpan<long> StartedByCommand => _startedByCommand;
    public ReadOnlySpan<long> CompletedByCommand => _completedByCommand;
    public long Op39Receipts { get; private set; }
    public long DeadLoop16C7 { get; private set; }
    public long PollKillJump0DC6 { get; private set; }
    public long ExchangeKillJump0DFD { get; private set; }
    public bool HasFirstKillSnapshot { get; private set; }
    public byte FirstKillE737 { get; private set; }
    public byte FirstKillE738 { get; private set; }
    public byte FirstKillE739 { get; private set; }
    public byte FirstKillE354 { get; private set; }
    public byte FirstKillE741 { get; private set; }
    public byte FirstKillE72F0 { get; private set; }
    public byte FirstKillE72F1 { get; private set; }
    public byte FirstKillE72F2 { get; private set; }
    public byte FirstKillE72F3 { get; private set; }

    /// <summary>Takes one instruction fetch.</summary>
    public void Observe(ushort pc)
    {
        switch (pc)
        {
            case 0x16C7: DeadLoop16C7++; Kill(); break;
            case 0x0DC6: PollKillJump0DC6++; Kill(); break;
            case 0x0DFD: ExchangeKillJump0DFD++; Kill(); break;
        }
    }

    /// <summary>Takes one RAM write: a command into the feature-op cell starts a script, the script cell clearing ends it.</summary>
    public void ObserveWrite(ushort address, byte value, ushort pc)
    {
        if (address == 0xE741)
        {
            if (value == 0x39) Op39Receipts++;
            _running = value;
            _started[Category(value)]++;
            _startedByCommand[value]++;
        }
        else if (address == 0xE4F9 && value == 0 && _running >= 0)
        {
            _completed[Category(_running)]++;
            _completedByCommand[_running]++;
            _running = -1;
        }
    }

    private static int Category(int command) => command switch
    {
        >= 0x0B and <= 0x18 => 0,
        >= 0x33 and <= 0x38 => 1,
        0 => 2,
        _ => 3,
    };

    private void Kill()
    {
        if (HasFirstKillSnapshot) return;
        HasFirstKillSnapshot = true;
        FirstKillE737 = _machine.ReadMemory(0xE737);
        FirstKillE738 = _machine.ReadMemory(0xE738);
        FirstKillE739 = _machine.ReadMemory(0xE739);
        FirstKillE354 = _machine.ReadMemory(0xE354);
        FirstKillE741 = _machine.ReadMemory(0xE741);
        FirstKillE72F0 = _machine.ReadMemory(0xE72F);
        FirstKillE72F1 = _machine.ReadMemory(0xE730);
        FirstKillE72F2 = _machine.ReadMemory(0xE731);
        FirstKillE72F3 = _machine.ReadMemory(0xE732);
    }
}

/// <summary>The revolution station's feature-flow counters: how each feature episode was entered and left.</summary>
public sealed class RevStationDiagnostics(Machine machine)
{
    private readonly Machine _machine = machine ?? throw new ArgumentNullException(nameof(machine));
    private readonly long[] _lossSelectors = new long[256], _f124 = new long[256];
    private ushort _lastEntry;

    public long Divert4B11Taken { get; private set; }
    public long Entries4B14 { get; private set; }
    public long Entries4BD7 { get; private set; }
    public long EpisodesFrom4BD7Direct { get; private set; }
    public long EpisodesFrom4BD7Return4AAA { get; private set; }
    public long EpisodesFrom4BD7Other { get; private set; }
    public long EpisodesFromRaiseCascade { get; private set; }
    public long EpisodesFromF036Bit1 { get; private set; }
    public long EpisodesFrom4C20 { get; private set; }
    public long EpisodesUnknown { get; private set; }
    public long Ee54Raises { get; private set; }
    public long EpisodeReturns { get; private set; }
    public ReadOnlySpan<long> LossSelectorCounts => _lossSelectors;
    public long Sub58BbCalls { get; private set; }
    public long Ee4CSets { get; private set; }
    public ReadOnlySpan<long> F124EntryCounts => _f124;
    public bool EpisodeActive { get; private set; }
    public int LastEpisodeRoute { get; private set; } = -1;
    public int LastEpisodeFlowReturn { get; private set; }
    public long LastEpisodeStartMs { get; private set; } = -1;
    public long LastEpisodeEndMs { get; private set; } = -1;

    /// <summary>The name of an episode's route.</summary>
    public static string RouteName(int route) => route switch
    {
        0 => "4BD7/F0E5=4B14",
        1 => "4BD7/F0E5=4AAA",
        2 => "4BD7/other",
        3 => "raise-cascade",
        4 => "F036.1",
        5 => "4C20",
        6 => "unknown",
        _ => "none",
    };

    /// <summary>Takes one instruction fetch.</summary>
    public void Observe(ushort pc)
    {
        switch (pc)
        {
            case 0x4B11: Divert4B11Taken++; break;
            case 0x4B14: Entries4B14++; break;
            case 0x4BD7: Entries4BD7++; _lastEntry = pc; break;
            case 0x4B84: Ee54Raises++; _lastEntry = pc; break;
            case 0x4C20: _lastEntry = pc; break;
            case 0x4C2C: StartEpisode(); break;
            case 0x4D18: EpisodeReturns++; EpisodeActive = false; LastEpisodeEndMs = _machine.ElapsedMs; break;
            case 0x5778: _lossSelectors[_machine.ReadMemory(0xF037)]++; break;
            case 0x58BB: Sub58BbCalls++; _f124[_machine.ReadMemory(0xF124)]++; break;
            case 0x58D5: Ee4CSets++; break;
        }
    }

    /// <summary>Takes one RAM write.</summary>
    public void ObserveWrite(ushort address, byte value, ushort pc) { }

    private void StartEpisode()
    {
        int flowReturn = _machine.ReadMemory(0xF0E5) | (_machine.ReadMemory(0xF0E6) << 8);
        int route = _lastEntry switch
        {
            0x4BD7 => flowReturn switch { 0x4B14 => 0, 0x4AAA => 1, _ => 2 },
            0x4B84 => 3,
            0x4C20 => 5,
            _ => (_machine.ReadMemory(0xF036) & 0x02) != 0 ? 4 : 6,
        };
        switch (route)
        {
            case 0: EpisodesFrom4BD7Direct++; break;
            case 1: EpisodesFrom4BD7Return4AAA++; break;
            case 2: EpisodesFrom4BD7Other++; break;
            case 3: EpisodesFromRaiseCascade++; break;
            case 4: EpisodesFromF036Bit1++; break;
            case 5: EpisodesFrom4C20++; break;
            default: EpisodesUnknown++; break;
        }
        EpisodeActive = true;
        LastEpisodeRoute = route;
        LastEpisodeFlowReturn = flowReturn;
        LastEpisodeStartMs = _machine.ElapsedMs;
        LastEpisodeEndMs = -1;
        _lastEntry = 0;
    }
}
