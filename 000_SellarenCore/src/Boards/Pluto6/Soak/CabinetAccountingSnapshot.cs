namespace Sellaren.Core.Boards.Pluto6.Soak;

/// <summary>
/// One board's books at a moment: what the cabinet counted at its coin hardware this session, and
/// the figures read off the program's own meters and money words where they are located.
/// </summary>
public sealed record CabinetAccountingSnapshot
{
    /// <summary>Nothing counted.</summary>
    public static CabinetAccountingSnapshot Empty { get; } = new();

    /// <summary>Whether the board has booted to a game it will take money for.</summary>
    public bool Playable { get; init; }

    public int GamesPlayed { get; init; }
    public long StakedPence { get; init; }
    public long WinningsPence { get; init; }
    public long CashInPence { get; init; }
    public long CoinsAccepted { get; init; }
    public long CoinsRefused { get; init; }
    public long CoinsDispensed { get; init; }

    /// <summary>The price of the game being played, in pence.</summary>
    public int StakePence { get; init; }

    /// <summary>The credit on the machine.</summary>
    public int CreditPence { get; init; }

    /// <summary>The bank on the machine.</summary>
    public int BankPence { get; init; }

    /// <summary>The percentage the machine is set to pay; null where it is not known.</summary>
    public int? TargetPercent { get; init; }

    /// <summary>Whether the program's credit, stake and bank words have been located.</summary>
    public bool MoneyWordsKnown { get; init; }

    /// <summary>Whether the program's meter cells have been located on this program.</summary>
    public bool MetersLocated { get; init; }

    /// <summary>Whether the machine holds a device error that stops its meters.</summary>
    public bool DeviceErrorLatched { get; init; }

    public int HighestLosingSpins { get; init; }
    public int CurrentLosingSpins { get; init; }

    public long MeterGamesPlayed { get; init; }
    public long MeterTurnoverPence { get; init; }
    public long MeterCashInPence { get; init; }
    public long MeterWinningsPence { get; init; }
    public long MeterFeatureStarted { get; init; }
    public long SessionMeterGamesPlayed { get; init; }
    public long SessionMeterTurnoverPence { get; init; }
    public long SessionMeterCashInPence { get; init; }
    public long SessionMeterWinningsPence { get; init; }

    /// <summary>
    /// How far the machine's payout is behind its target: turnover times the target percentage,
    /// less what it won. Positive means it has paid less than its target.
    /// </summary>
    public static long CalculateDriftPence(int targetPercent, long stakedPence, long winningsPence)
        => stakedPence * targetPercent / 100 - winningsPence;
}

/// <summary>The books of a linked cabinet's stations, added together.</summary>
public sealed record CabinetAggregateSnapshot
{
    /// <summary>No stations.</summary>
    public static CabinetAggregateSnapshot Empty { get; } = new();

    /// <summary>How many stations' books were added.</summary>
    public int Boards { get; init; }

    public int GamesPlayed { get; init; }
    public long StakedPence { get; init; }
    public long WinningsPence { get; init; }
    public long CashInPence { get; init; }
    public long CoinsAccepted { get; init; }
    public long CoinsRefused { get; init; }
    public long CoinsDispensed { get; init; }
    public long MeterGamesPlayed { get; init; }
    public long MeterTurnoverPence { get; init; }
    public long MeterCashInPence { get; init; }
    public long MeterWinningsPence { get; init; }
    public long MeterFeatureStarted { get; init; }
    public long SessionMeterGamesPlayed { get; init; }
    public long SessionMeterTurnoverPence { get; init; }
    public long SessionMeterCashInPence { get; init; }
    public long SessionMeterWinningsPence { get; init; }

    /// <summary>Whether every station's meters were located.</summary>
    public bool MetersLocated { get; init; }

    /// <summary>The stations' books added together.</summary>
    public static CabinetAggregateSnapshot Sum(IEnumerable<CabinetAccountingSnapshot> boards)
    {
        ArgumentNullException.ThrowIfNull(boards);
        var all = boards.ToList();
        return new CabinetAggregateSnapshot
        {
            Boards = all.Count,
            GamesPlayed = all.Sum(board => board.GamesPlayed),
            StakedPence = all.Sum(board => board.StakedPence),
            WinningsPence = all.Sum(board => board.WinningsPence),
            CashInPence = all.Sum(board => board.CashInPence),
            CoinsAccepted = all.Sum(board => board.CoinsAccepted),
            CoinsRefused = all.Sum(board => board.CoinsRefused),
            CoinsDispensed = all.Sum(board => board.CoinsDispensed),
            MeterGamesPlayed = all.Sum(board => board.MeterGamesPlayed),
            MeterTurnoverPence = all.Sum(board => board.MeterTurnoverPence),
            MeterCashInPence = all.Sum(board => board.MeterCashInPence),
            MeterWinningsPence = all.Sum(board => board.MeterWinningsPence),
            MeterFeatureStarted = all.Sum(board => board.MeterFeatureStarted),
            SessionMeterGamesPlayed = all.Sum(board => board.SessionMeterGamesPlayed),
            SessionMeterTurnoverPence = all.Sum(board => board.SessionMeterTurnoverPence),
            SessionMeterCashInPence = all.Sum(board => board.SessionMeterCashInPence),
            SessionMeterWinningsPence = all.Sum(board => board.SessionMeterWinningsPence),
            MetersLocated = all.Count > 0 && all.All(board => board.MetersLocated),
        };
    }
}
