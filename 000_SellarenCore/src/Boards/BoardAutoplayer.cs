namespace Sellaren.Core.Boards;

/// <summary>
/// What a player needs to know to play one board: its buttons, how to put a coin in, where its
/// money is, and what a game costs.
/// </summary>
public sealed record AutoplayPlan
{
    /// <summary>The start button's input.</summary>
    public required int Start { get; init; }

    /// <summary>The hold buttons' inputs; a negative entry is a hold the game lacks.</summary>
    public IReadOnlyList<int> Holds { get; init; } = [];

    /// <summary>The collect button's input, or -1 for a game without one.</summary>
    public int Collect { get; init; } = -1;

    /// <summary>Other buttons pressed now and then between games; negative entries are absent.</summary>
    public IReadOnlyList<int> OtherButtons { get; init; } = [];

    /// <summary>The coins the player can put in: how to insert each, and what it is worth.</summary>
    public IReadOnlyList<(Func<bool> Insert, int Pence)> Coins { get; init; } = [];

    /// <summary>The credit on the machine, in pence.</summary>
    public required Func<int> Credit { get; init; }

    /// <summary>The bank on the machine, in pence; null for a game without one.</summary>
    public Func<int>? Bank { get; init; }

    /// <summary>The money the machine has paid out, in pence.</summary>
    public Func<long> PaidOut { get; init; } = static () => 0;

    /// <summary>What one game costs, in pence.</summary>
    public required int PriceOfPlayPence { get; init; }

    /// <summary>
    /// True to count a game only when the credit falls by the price of play after a start; false
    /// to count each start pressed with the price on the credit.
    /// </summary>
    public bool CountCredit { get; init; }

    /// <summary>Closes or opens one input; null to use the board's switch matrix.</summary>
    public Action<int, bool>? Press { get; init; }
}

/// <summary>
/// A player that plays a board through its switches: it keeps the price of a game on the credit
/// with coins, presses start, holds at random, collects a bank now and then, and keeps the books
/// of what it put in and what the machine did with it.
/// </summary>
public sealed class BoardAutoplayer : IAutoplay, IAutoplayAccount
{
    private readonly IBoard _board;
    private readonly AutoplayPlan _plan;
    private readonly Random _random;
    private readonly List<int> _held = [];
    private long _coinsIn;
    private long _won;
    private long _paidOutAtSeat;
    private int _lastMoney;
    private int _creditAtStart = -1;
    private int _games;

    public BoardAutoplayer(IBoard board, AutoplayPlan plan, ulong seed)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(plan);
        _board = board;
        _plan = plan;
        _random = new Random(unchecked((int)(seed ^ (seed >> 32))));
        _paidOutAtSeat = plan.PaidOut();
        _lastMoney = Money();
    }

    public bool IsEngaged { get; private set; }
    public int GamesPlayed => _games;
    public int? StopAfterGames { get; set; }
    public string Status { get; private set; } = "Autoplay off";
    public bool BooksKnown => true;
    public bool CountsWhenLetGo => false;

    public AutoplayLedger Ledger => new(
        _games, _coinsIn, (long)_games * _plan.PriceOfPlayPence, _won,
        _plan.PaidOut() - _paidOutAtSeat, 0, _plan.Credit(), _plan.Bank?.Invoke() ?? 0);

    public void Engage()
    {
        IsEngaged = true;
        _lastMoney = Money();
        Status = "Autoplay on";
    }

    public void Disengage()
    {
        ReleaseAll();
        IsEngaged = false;
        Status = "Autoplay off";
    }

    public void Tick()
    {
        if (!IsEngaged) return;
        Book();
        // A press lasts one tick: whatever is held is let go before anything else is done.
        if (_held.Count > 0)
        {
            ReleaseAll();
            return;
        }

        var credit = _plan.Credit();
        if (_creditAtStart >= 0 && _plan.CountCredit && credit <= _creditAtStart - _plan.PriceOfPlayPence)
        {
            _games++;
            _creditAtStart = -1;
        }

        var bank = _plan.Bank?.Invoke() ?? 0;
        if (bank > 0 && _plan.Collect >= 0 && _random.Next(8) == 0)
        {
            Status = "Collecting";
            Hold(_plan.Collect);
            return;
        }

        if (credit < _plan.PriceOfPlayPence)
        {
            InsertCoin(_plan.PriceOfPlayPence - credit);
            return;
        }

        var holds = _plan.Holds.Where(h => h >= 0).ToArray();
        if (holds.Length > 0 && _random.Next(3) == 0)
        {
            Status = "Holding";
            Hold(holds[_random.Next(holds.Length)]);
            return;
        }

        var others = _plan.OtherButtons.Where(b => b >= 0).ToArray();
        if (others.Length > 0 && _random.Next(6) == 0)
        {
            Hold(others[_random.Next(others.Length)]);
            return;
        }

        Status = "Playing";
        if (_plan.CountCredit)
            _creditAtStart = credit;
        else
            _games++;
        Hold(_plan.Start);
    }

    // Money that appears on the machine without a coin is a win.
    private void Book()
    {
        var money = Money();
        if (money > _lastMoney) _won += money - _lastMoney;
        _lastMoney = money;
    }

    private int Money() => _plan.Credit() + (_plan.Bank?.Invoke() ?? 0);

    // The smallest coin that covers what is short, else the largest there is.
    private void InsertCoin(int shortPence)
    {
        if (_plan.Coins.Count == 0)
        {
            Status = "No coins to insert";
            return;
        }
        var coin = _plan.Coins.Where(c => c.Pence >= shortPence).OrderBy(c => c.Pence).FirstOrDefault();
        if (coin.Insert is null) coin = _plan.Coins.MaxBy(c => c.Pence);
        Status = "Inserting coins";
        if (coin.Insert())
        {
            _coinsIn += coin.Pence;
            // The coin's money is not a win when the game books it.
            _lastMoney += coin.Pence;
        }
    }

    private void Hold(int input)
    {
        if (input < 0) return;
        Set(input, true);
        _held.Add(input);
    }

    private void ReleaseAll()
    {
        foreach (var input in _held) Set(input, false);
        _held.Clear();
    }

    private void Set(int input, bool closed)
    {
        if (_plan.Press is { } press)
        {
            press(input, closed);
            return;
        }
        if (input / 8 >= _board.SwitchColumns) return;
        var levels = _board.Switches(input / 8);
        var bit = (byte)(1 << (input % 8));
        _board.SetSwitches(input / 8, closed ? (byte)(levels | bit) : (byte)(levels & ~bit));
    }
}
