using Sellaren.Core.Boards;

namespace Sellaren.Core.Punters;

/// <summary>
/// One machine on a punters floor: it boots once, plays a punter's session at
/// a time, and tells the floor what it is doing. Each kind of cabinet
/// supplies its own way of running the machine.
/// </summary>
public abstract class FloorSeat
{
    private readonly object _gate = new();
    private long _lifetimeGames;
    private long _lifetimeCoins;
    private long _sessionGames;
    private long _sessionCoins;
    private bool _inPlay;
    private volatile bool _interrupt;
    private volatile bool _withdrawn;
    private volatile bool _inUseByCabinet;

    protected FloorSeat(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        Name = name;
    }

    /// <summary>The seat's name, unique on its floor.</summary>
    public string Name { get; }

    /// <summary>The machine's game, or whatever is known of it.</summary>
    public string? BoardName { get; set; }

    /// <summary>Whether the floor can play it.</summary>
    public abstract bool Drivable { get; }

    /// <summary>Why it cannot be played, or null when it can.</summary>
    public abstract string? NotSeatedReason { get; }

    /// <summary>The running board, when it can be handed over live; null otherwise.</summary>
    public virtual IBoard? LiveBoard => null;

    /// <summary>Whether the cabinet held the seat's battery when last asked.</summary>
    public bool InUseByCabinet => _inUseByCabinet;

    /// <summary>Whether the seat has been taken off the floor.</summary>
    public bool Withdrawn => _withdrawn;

    /// <summary>Whether the punter should stop at once: the floor is closing or taking the machine.</summary>
    protected bool InterruptRequested => _interrupt;

    /// <summary>Warms the machine up, once per board.</summary>
    public abstract void Boot(PuntersConfig cfg, CancellationToken ct);

    /// <summary>Plays one punter's session, drawing the bankroll and patience from <paramref name="rng"/> and running at <paramref name="speed"/>.</summary>
    public abstract void PlaySession(PuntersConfig cfg, Func<double> speed, Random rng, CancellationToken ct);

    /// <summary>Stops play and lets the machine settle, so it can be handed over.</summary>
    public abstract void CleanOutForHandover(PuntersConfig cfg, CancellationToken ct);

    /// <summary>Saves the machine's battery so the hand it is handed to starts where it stopped.</summary>
    public abstract void SaveForHandover();

    /// <summary>Builds the machine again from its battery, after a hand has played it.</summary>
    protected internal abstract void RebuildBoard();

    /// <summary>Whether the cabinet holds the seat's battery.</summary>
    protected internal abstract bool OwnedByCabinet();

    /// <summary>Asks the cabinet again whether it holds the seat's battery.</summary>
    public void RefreshOwnership() => _inUseByCabinet = OwnedByCabinet();

    /// <summary>The seat as the floor's window shows it.</summary>
    public MachineStatus Status()
    {
        lock (_gate)
        {
            return new MachineStatus(Name, _inPlay, _lifetimeGames + _sessionGames, _lifetimeCoins + _sessionCoins,
                _withdrawn, _inUseByCabinet, NotSeatedReason);
        }
    }

    /// <summary>A session in progress: the games and coins it has seen so far.</summary>
    protected void PublishPlaying(int games, long coins)
    {
        lock (_gate)
        {
            _inPlay = true;
            _sessionGames = games;
            _sessionCoins = coins;
        }
    }

    /// <summary>No session in progress.</summary>
    protected void PublishIdle()
    {
        lock (_gate)
        {
            _inPlay = false;
            _sessionGames = 0;
            _sessionCoins = 0;
        }
    }

    /// <summary>A finished session's games and coins, added to the seat's lifetime.</summary>
    protected void AddSession(int games, long coins)
    {
        lock (_gate)
        {
            _lifetimeGames += games;
            _lifetimeCoins += coins;
            _sessionGames = 0;
            _sessionCoins = 0;
        }
    }

    internal void RequestInterrupt(bool interrupt) => _interrupt = interrupt;

    internal void SetWithdrawn(bool withdrawn) => _withdrawn = withdrawn;

    internal bool IsPlaying
    {
        get
        {
            lock (_gate)
            {
                return _inPlay;
            }
        }
    }
}
