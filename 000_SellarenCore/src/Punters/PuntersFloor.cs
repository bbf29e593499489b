namespace Sellaren.Core.Punters;

/// <summary>
/// A floor of machines played by simulated punters: each punter walks up to a
/// free machine, plays a session and moves on. Machines can be taken off the
/// floor to be played by hand and handed back afterwards.
/// </summary>
public sealed class PuntersFloor
{
    private readonly IReadOnlyList<FloorSeat> _seats;
    private readonly PuntersConfig _config;
    private readonly object _gate = new();
    private readonly HashSet<FloorSeat> _taken = new();
    private readonly HashSet<FloorSeat> _booted = new();
    private readonly HashSet<FloorSeat> _seated = new();
    private readonly List<Task> _punters = new();
    private CancellationTokenSource? _running;
    private int _activePunters;

    public PuntersFloor(IEnumerable<FloorSeat> seats, PuntersConfig config)
    {
        ArgumentNullException.ThrowIfNull(seats);
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _seats = seats.ToArray();
        _activePunters = config.ActivePunters;
        Speed = config.SpeedMultiplier;
    }

    /// <summary>How many punters play at once; a change while running takes effect at once.</summary>
    public int ActivePunters
    {
        get => _activePunters;
        set
        {
            _activePunters = Math.Max(0, value);
            _config.ActivePunters = _activePunters;
            lock (_gate)
            {
                if (_running is { } running)
                {
                    AddPunters(running.Token);
                }
            }
        }
    }

    /// <summary>How fast the machines run, as a multiple of real time.</summary>
    public double Speed
    {
        get => _config.SpeedMultiplier;
        set => _config.SpeedMultiplier = value;
    }

    /// <summary>Warms every playable machine up, then lets the punters in.</summary>
    public void Start()
    {
        CancellationToken token;
        lock (_gate)
        {
            if (_running is not null)
            {
                return;
            }
            _running = new CancellationTokenSource();
            token = _running.Token;
        }
        foreach (var seat in _seats)
        {
            seat.RefreshOwnership();
            if (seat.Drivable && !seat.InUseByCabinet && !seat.Withdrawn)
            {
                Boot(seat, token);
            }
        }
        lock (_gate)
        {
            if (_running?.Token == token)
            {
                AddPunters(token);
            }
        }
    }

    /// <summary>Stops every punter and waits for them to leave their machines.</summary>
    public void Stop()
    {
        Task[] punters;
        lock (_gate)
        {
            if (_running is not { } running)
            {
                return;
            }
            foreach (var seat in _seats)
            {
                seat.RequestInterrupt(true);
            }
            running.Cancel();
            punters = [.. _punters];
            _punters.Clear();
            _running = null;
        }
        try
        {
            Task.WaitAll(punters);
        }
        catch (AggregateException)
        {
        }
        foreach (var seat in _seats)
        {
            seat.RequestInterrupt(false);
        }
    }

    /// <summary>
    /// Takes a machine off the floor: its punter is stopped, the machine settles,
    /// and nobody sits at it again until it is handed back.
    /// </summary>
    /// <exception cref="KeyNotFoundException">No machine has that name.</exception>
    public FloorSeat TakeOver(string name)
    {
        var seat = Seat(name);
        lock (_gate)
        {
            _taken.Add(seat);
            seat.SetWithdrawn(true);
            seat.RequestInterrupt(true);
        }
        while (seat.IsPlaying)
        {
            Thread.Sleep(10);
        }
        seat.CleanOutForHandover(_config, CancellationToken.None);
        seat.RequestInterrupt(false);
        return seat;
    }

    /// <summary>
    /// Puts a machine taken over back on the floor, rebuilt from the battery its
    /// hand left it in; false when it was not taken.
    /// </summary>
    public bool HandBack(string name)
    {
        var seat = _seats.FirstOrDefault(s => s.Name == name);
        lock (_gate)
        {
            if (seat is null || !_taken.Remove(seat))
            {
                return false;
            }
            _booted.Remove(seat);
        }
        seat.RebuildBoard();
        seat.SetWithdrawn(false);
        return true;
    }

    /// <summary>Asks every machine whether the cabinet holds its battery.</summary>
    public void RefreshOwnership()
    {
        foreach (var seat in _seats)
        {
            seat.RefreshOwnership();
        }
    }

    /// <summary>Every machine on the floor, in seat order.</summary>
    public IReadOnlyList<MachineStatus> Snapshot() => _seats.Select(s => s.Status()).ToArray();

    private FloorSeat Seat(string name)
        => _seats.FirstOrDefault(s => s.Name == name) ?? throw new KeyNotFoundException($"No machine '{name}' is on the floor.");

    private void Boot(FloorSeat seat, CancellationToken token)
    {
        lock (_gate)
        {
            if (!_booted.Add(seat))
            {
                return;
            }
        }
        seat.Boot(_config, token);
    }

    /// <summary>Starts punters until as many are running as are wanted; call under the gate.</summary>
    private void AddPunters(CancellationToken token)
    {
        while (_punters.Count < _activePunters)
        {
            var index = _punters.Count;
            _punters.Add(Task.Run(() => Punter(index, token), CancellationToken.None));
        }
    }

    /// <summary>One punter: picks a free machine at random and plays it, until the floor closes.</summary>
    private void Punter(int index, CancellationToken token)
    {
        var rng = new Random(unchecked(Environment.TickCount * 31 + index));
        while (!token.IsCancellationRequested)
        {
            if (index >= _activePunters || Claim(rng) is not { } seat)
            {
                token.WaitHandle.WaitOne(100);
                continue;
            }
            try
            {
                Boot(seat, token);
                seat.PlaySession(_config, () => Speed, rng, token);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                Release(seat);
            }
        }
    }

    private FloorSeat? Claim(Random rng)
    {
        lock (_gate)
        {
            var free = _seats.Where(s => s.Drivable && !s.InUseByCabinet && !_taken.Contains(s) && !_seated.Contains(s)).ToArray();
            if (free.Length == 0)
            {
                return null;
            }
            var seat = free[rng.Next(free.Length)];
            _seated.Add(seat);
            return seat;
        }
    }

    private void Release(FloorSeat seat)
    {
        lock (_gate)
        {
            _seated.Remove(seat);
        }
    }
}
