// Stand-in: the scheduler that runs an Electrocoin club's machines in step, instruction by
// instruction, with their link between them, is part of the engine this project does not rebuild.
// This one runs each machine its share of a slice in turn and carries no link traffic.
namespace Sellaren.Core.Boards.Electrocoin.Scheduling;

/// <summary>Runs one or more machines in turn, a share of each slice apiece.</summary>
public sealed class MachineScheduler
{
    private readonly List<Machine> _machines = [];

    public IReadOnlyList<Machine> Machines => _machines;

    public int MachineCount => _machines.Count;

    public void AddMachine(Machine machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        if (!_machines.Contains(machine)) _machines.Add(machine);
    }

    public void RemoveMachine(Machine machine) => _machines.Remove(machine);

    /// <summary>Runs <paramref name="instructions"/> instructions, shared evenly among the machines.</summary>
    public void Run(long instructions)
    {
        if (_machines.Count == 0 || instructions <= 0) return;
        long each = Math.Max(1, instructions / _machines.Count);
        foreach (var machine in _machines)
            for (long i = 0; i < each; i++) machine.Step();
    }
}

/// <summary>The protocol a club's top box and stations talk on their link.</summary>
public enum OsrLinkProtocol
{
    /// <summary>The older OXO ring.</summary>
    Osr,
    /// <summary>The revolution box's ring.</summary>
    Rev,
}

/// <summary>A club's top box and its stations, run together by one scheduler.</summary>
public sealed class ClubGroup : IDisposable
{
    private readonly MachineScheduler _scheduler;
    private readonly List<Machine> _stations = [];

    public ClubGroup(MachineScheduler scheduler, Machine master, bool arbitrated, OsrLinkProtocol protocol, bool windowed)
    {
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
        Master = master ?? throw new ArgumentNullException(nameof(master));
        Arbitrated = arbitrated;
        Protocol = protocol;
        Fabric = new ClubLinkFabric(arbitrated);
        Fabric.Open(0);
        _scheduler.AddMachine(master);
    }

    /// <summary>The link the group's machines talk over.</summary>
    public ClubLinkFabric Fabric { get; }

    /// <summary>The windowed engine, once started on it.</summary>
    public WindowedClubRunner? Runner { get; private set; }

    /// <summary>
    /// Starts the group, on the windowed engine where asked and the host has the cores for it;
    /// otherwise serially, with <paramref name="reason"/> saying why.
    /// </summary>
    public void Start(bool windowed, out string? reason)
    {
        reason = null;
        Runner = null;
        if (!windowed) return;
        int workers = Math.Min(_scheduler.MachineCount, Math.Max(0, Environment.ProcessorCount - 1));
        if (workers < 2)
        {
            reason = "too few cores for a worker per machine";
            return;
        }
        Runner = new WindowedClubRunner(_scheduler.MachineCount, workers);
    }

    public Machine Master { get; }
    public bool Arbitrated { get; }
    public OsrLinkProtocol Protocol { get; }
    public IReadOnlyList<Machine> Stations => _stations;

    /// <summary>Adds a station to the group; returns its port on the link (the master is port 0).</summary>
    public int AdoptStation(Machine station, int nodeIndex)
    {
        ArgumentNullException.ThrowIfNull(station);
        if (!_stations.Contains(station)) _stations.Add(station);
        _scheduler.AddMachine(station);
        int port = _stations.IndexOf(station) + 1;
        Fabric.Open(port);
        return port;
    }

    /// <summary>Runs the group for a slice.</summary>
    public void Run(long instructions) => _scheduler.Run(instructions);

    public void Dispose()
    {
        foreach (var station in _stations) _scheduler.RemoveMachine(station);
        _stations.Clear();
    }
}
