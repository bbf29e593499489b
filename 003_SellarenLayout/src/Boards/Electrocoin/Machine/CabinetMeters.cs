namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// The cabinet's own meters for one machine, kept from what the game shows in RAM: a game starts
/// when the spin trigger cell goes to 0xFF and ends when it leaves it; each game stakes the price
/// of play (or, where a credit reader is given, what the credit fell by as it started) and wins
/// what the bank rose by. A game that wins nothing lengthens the losing streak. Written against
/// the machine, so it sits in the Layout project under Core's namespace.
/// </summary>
public sealed class CabinetMeters
{
    /// <summary>How long after a boot or a jump in state the meters let the game settle before counting.</summary>
    public const long BootSettleMs = 2_000;

    private readonly Machine _machine;
    private readonly Func<int?>? _credit;
    private long _settleUntilMs;
    private long _lastMs;
    private bool _wasSpinning;
    private int _bankAtStart;
    private int? _lastCredit;
    private long _wageredPence;
    private long _dispensedBaseTenP;

    public CabinetMeters(Machine machine, Func<int?>? credit = null)
    {
        _machine = machine ?? throw new ArgumentNullException(nameof(machine));
        _credit = credit;
        _dispensedBaseTenP = DispensedTenP();
        ArmBootSettle();
    }

    public int GamesPlayed { get; private set; }

    /// <summary>Winnings the games have paid into the bank, in tens of pence.</summary>
    public long WinningsTenP { get; private set; }

    /// <summary>What the games have staked, in tens of pence.</summary>
    public long WageredTenP => _wageredPence / 10;

    /// <summary>Cash the hoppers have paid since the meters were reset, in tens of pence.</summary>
    public long CashDispensedTenP => DispensedTenP() - _dispensedBaseTenP;

    public int CurrentLosingStreak { get; private set; }
    public int LongestLosingStreak { get; private set; }

    /// <summary>The stake a game costs under the DIP switches, in pence.</summary>
    public long StakePence => MachineConfig.ParsePence(_machine.ResolveDipSettings().StakeLabel);

    /// <summary>The price of play the game charges: its price cell where the profile names one, else the stake.</summary>
    public int PricePence => _machine.Profile.PriceCreditCell is int cell && _machine.ReadMemory((ushort)cell) is > 0 and var price
        ? price
        : (int)StakePence;

    /// <summary>The percentage the game is set to pay.</summary>
    public int TargetPercent => _machine.ResolveDipSettings().Percent;

    /// <summary>The bank as the game keeps it, in tens of pence; 0 where the profile names no bank cell.</summary>
    public int ReadBank()
    {
        var cells = _machine.Profile.GeorgeCells;
        if (cells.Bank == 0) return 0;
        int units = _machine.ReadMemory(cells.Bank) | (cells.BankIs16Bit ? _machine.ReadMemory((ushort)(cells.Bank + 1)) << 8 : 0);
        return units * Math.Max(1, _machine.Profile.BankUnitTenP);
    }

    /// <summary>The bank as the game shows it: its display cell where the profile names one, else <see cref="ReadBank"/>.</summary>
    public int ReadDisplayBank()
        => _machine.Profile.GeorgeCells.BankDisplayCell is ushort cell
            ? _machine.ReadMemory(cell) * Math.Max(1, _machine.Profile.BankUnitTenP)
            : ReadBank();

    /// <summary>Takes the machine's state at <paramref name="emuMs"/>; true when a game has just ended.</summary>
    public bool Tick(long emuMs)
    {
        _lastMs = emuMs;
        var cells = _machine.Profile.GeorgeCells;
        bool spinning = cells.SpinTrigger != 0 && _machine.ReadMemory(cells.SpinTrigger) == 0xFF;
        int? credit = _credit?.Invoke();
        if (emuMs < _settleUntilMs)
        {
            _wasSpinning = spinning;
            _lastCredit = credit;
            return false;
        }

        bool ended = false;
        if (spinning && !_wasSpinning)
        {
            _bankAtStart = ReadBank();
            _wageredPence += credit is int now && _lastCredit is int before && before > now ? before - now : PricePence;
        }
        else if (!spinning && _wasSpinning)
        {
            GamesPlayed++;
            int won = Math.Max(0, ReadBank() - _bankAtStart);
            WinningsTenP += won;
            if (won > 0) CurrentLosingStreak = 0;
            else LongestLosingStreak = Math.Max(LongestLosingStreak, ++CurrentLosingStreak);
            ended = true;
        }
        _wasSpinning = spinning;
        _lastCredit = credit;
        return ended;
    }

    /// <summary>Lets the game settle before counting again, after a boot or a jump in state.</summary>
    public void ArmBootSettle() => _settleUntilMs = _lastMs + BootSettleMs;

    /// <summary>Zeroes every meter, as a RAM clear does.</summary>
    public void Reset()
    {
        GamesPlayed = 0;
        WinningsTenP = 0;
        _wageredPence = 0;
        _dispensedBaseTenP = DispensedTenP();
        CurrentLosingStreak = 0;
        LongestLosingStreak = 0;
        ArmBootSettle();
    }

    /// <summary>Seeds the played count and winnings from a restored state.</summary>
    public void RestoreSession(int gamesPlayed, long winningsTenP)
    {
        GamesPlayed = Math.Max(0, gamesPlayed);
        WinningsTenP = Math.Max(0, winningsTenP);
        ArmBootSettle();
    }

    public void ResetLosingStreak()
    {
        CurrentLosingStreak = 0;
        LongestLosingStreak = 0;
    }

    public void RestoreLosingStreak(int current, int longest)
    {
        CurrentLosingStreak = Math.Max(0, current);
        LongestLosingStreak = Math.Max(CurrentLosingStreak, longest);
    }

    private long DispensedTenP()
        => (_machine.Hopper.CoinsPaid * _machine.Hopper.Settings.PencePerCoin
            + (_machine.TokenHopper is { } token ? token.CoinsPaid * token.Settings.PencePerCoin : 0)) / 10;
}
