// Stand-in: the club (OXO and OSR) boards' engine - the link fabric between a top box and its
// stations, its arbiter, the windowed threading engine, the multiplexed displays, lamp surfaces and
// serial engineer display - is an engine this project does not rebuild. These keep the counters
// and state the cabinet's diagnostics read, and carry no link traffic.
namespace Sellaren.Core.Boards.Electrocoin.Scheduling;

/// <summary>What an I/O access was to.</summary>
public enum IoKind
{
    /// <summary>A port of the board's own.</summary>
    Port,
    /// <summary>The security (SEC) receiver.</summary>
    Sec,
}

/// <summary>One I/O access the game made.</summary>
public readonly record struct IoEvent(IoKind Kind, ushort Address, bool Write, byte Value, ushort Pc);

/// <summary>What happened on the serial engineer display.</summary>
public enum OxoSerialDisplayEventKind
{
    Reset,
    Character,
    Cursor,
}

/// <summary>One event on the serial engineer display.</summary>
public readonly record struct OxoSerialDisplayEvent(OxoSerialDisplayEventKind Kind, byte Value, int Digit);

/// <summary>The club boards' serial engineer display: the characters written to it.</summary>
public sealed class OxoSerialDisplay(int digits)
{
    private readonly char[] _text = Enumerable.Repeat(' ', digits).ToArray();

    public string Text() => new(_text);
}

/// <summary>The club boards' display multiplexer: the segments latched for each digit.</summary>
public sealed class OxoMux
{
    private readonly byte[] _segments = new byte[32];

    /// <summary>The first <paramref name="count"/> digits, in the fleet's segment order.</summary>
    public byte[] FleetDigits(int count) => _segments.AsSpan(0, Math.Min(count, _segments.Length)).ToArray();

    /// <summary>The digits at the given columns.</summary>
    public byte[] FleetDigits(IReadOnlyList<int> columns) => [.. columns.Select(FleetSegment)];

    public byte FleetSegment(int column) => (uint)column < (uint)_segments.Length ? _segments[column] : (byte)0;

    /// <summary>Copies <paramref name="characters"/> starburst characters, two bytes each, into <paramref name="into"/>.</summary>
    public void DrainStarburstPairs(int characters, byte[] into)
    {
        // The pairs are the latched segment bytes in digit order; what the latch lacks reads unlit.
        var count = Math.Clamp(characters * 2, 0, into.Length);
        var latched = Math.Min(count, _segments.Length);
        _segments.AsSpan(0, latched).CopyTo(into);
        Array.Clear(into, latched, count - latched);
    }

    /// <summary>The character a pair of starburst segment bytes draws; blank for none lit.</summary>
    public char DecodeStarburstPair(byte low, byte high) => low == 0 && high == 0 ? ' ' : '?';
}

/// <summary>The club boards' lamp surface: two banks of lamp columns and the annunciators.</summary>
public sealed class OxoLampSurface
{
    public byte[] LampBankColumns { get; } = new byte[16];
    public byte[] LampBankColumnsB { get; } = new byte[16];
    public byte[] LampBankColumnsFull => LampBankColumns;
    public byte[] LampBankColumnsBFull => LampBankColumnsB;
    public byte[] LampBankColumnsPhase => LampBankColumns;
    public byte[] LampBankColumnsBPhase => LampBankColumnsB;
    public byte AnnunciatorBits { get; set; }
}

/// <summary>The pre-EMPU boards' lamp latch, drained a frame at a time.</summary>
public sealed class PreEmpuLamps
{
    private readonly byte[] _lamps = new byte[18];

    public void Drain(byte[] into) => _lamps.AsSpan(0, Math.Min(_lamps.Length, into.Length)).CopyTo(into);
}

/// <summary>The club link's arbiter: which station holds the master's ear.</summary>
public sealed class OsrArbitratedBackplane
{
    public int CurrentGrantStation { get; private set; }
    public long GrantHeldPolls { get; private set; }
    public long GrantCap { get; } = 64;
    public long GrantAdvances { get; private set; }
    public long MasterTxCount { get; private set; }
    public string Counters => $"grants={GrantAdvances} tx={MasterTxCount}";

    public IReadOnlyList<string> RevGrantBarrierEligibilitySamples() => [];

    public IReadOnlyList<string> RecentTrace(int count) => [];

    public IEnumerable<string> DrainSplitFrameEvents() => [];
}

/// <summary>One award grant the revolution box's policy made.</summary>
public sealed record RevGrant(int Station, int AwardIndex, long EmulatedMs, bool AwardBooked, bool AwardWithdrawn,
    int? FirstSpinClass, long? FirstSpinEmulatedMs);

/// <summary>The revolution box's grant policy, as its diagnostics count it.</summary>
public sealed record RevGrantPolicy
{
    public long WinsObserved { get; init; }
    public long WinsAfterIssuanceSuspended { get; init; }
    public long GrantDraws { get; init; }
    public long GrantsIssued { get; init; }
    public long AwardsBooked { get; init; }
    public long AwardsNacked { get; init; }
    public long AwardsWithdrawn { get; init; }
    public long IneligibleMidFeature { get; init; }
    public long IneligibleClaimOutstanding { get; init; }
    public long IneligibleNotSessioned { get; init; }
    public long IneligibleArmedRecord { get; init; }
    public long IneligibleBankLow { get; init; }
    public long IneligibleLocked { get; init; }
    public long WithdrawalCooldownWins { get; init; }
    public long LockedAwardRedraws { get; init; }
    public long AwardValueAccumulatedPence { get; init; }
    public IReadOnlyList<RevGrant> Grants { get; init; } = [];
}

/// <summary>The link between a club's machines: a port each, and the bytes through them.</summary>
public sealed class ClubLinkFabric(bool arbitrated)
{
    private readonly Dictionary<int, (long Sent, long Delivered)> _ports = [];

    /// <summary>The arbiter, on an arbitrated link.</summary>
    public OsrArbitratedBackplane? Arbiter { get; } = arbitrated ? new OsrArbitratedBackplane() : null;

    public long BytesSent(int port) => _ports.GetValueOrDefault(port).Sent;
    public long BytesDelivered(int port) => _ports.GetValueOrDefault(port).Delivered;
    public int InboxDepth(int port) => 0;

    /// <summary>The revolution box's grant policy as seen from a port; null on a link without one.</summary>
    public RevGrantPolicy? RevGrantPolicyDiagnostics(int port) => Arbiter is null ? null : new RevGrantPolicy();

    internal void Open(int port) => _ports.TryAdd(port, (0, 0));
}

/// <summary>The windowed engine: a club's machines run on worker threads.</summary>
public sealed class WindowedClubRunner(int machines, int workers)
{
    public int MachineCount { get; } = machines;
    public int WorkerCount { get; } = workers;
}
