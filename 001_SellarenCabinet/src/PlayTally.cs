namespace Sellaren.Cabinet;

/// <summary>
/// What a player has staked: a game is a fall of the credit meter once play has started. Falls that
/// follow each other closely are one game in pieces. A fall followed quickly by a payout was no stake
/// and is taken back.
/// </summary>
public sealed class PlayTally
{
    /// <summary>
    /// How long after a stake opens a payout still shows that the fall was no stake, and takes it back.
    /// </summary>
    public const int SettleMs = 2_000;

    /// <summary>
    /// How close together a hand's credit falls are still read as one drop in pieces.
    /// </summary>
    public const int StakePartsMs = 500;

    /// <summary>
    /// How long the credit has to hold still before play counts as started even though no coin has gone in.
    /// </summary>
    public const int StartAfterMs = 30_000;

    private int? _sample;
    private int? _lastCredit;

    // When the credit last changed. -1 until the first reading.
    private long _heldSince = -1;
    private bool _started;
    private long _lastPaidPence;
    private int _openStake;
    private long _openSince;
    private int? _stakeBefore;
    private long _coinsTaken;
    private long _coinsAtStart;
    private long? _lastFallCycle;
    private bool _fallRunIsStake;
    private int? _lastMoney;
    private int? _moneyAtRestart;

    /// <summary>Whether play has started, so the credit's falls are being counted as stakes.</summary>
    public bool Counting => _started;

    /// <summary>Games played: credit falls taken for a stake.</summary>
    public int Games { get; private set; }

    /// <summary>What the games played have staked.</summary>
    public long StakedPence { get; private set; }

    /// <summary>The last game's stake. Null until one has been.</summary>
    public int? LastStakePence { get; private set; }

    /// <summary>
    /// Credit plus bank as they stood when play first started, moved on by whatever changed between a
    /// restart and the next start.
    /// </summary>
    public int? BaselineMoneyPence { get; private set; }

    /// <summary>
    /// Back to holding nothing, ready for the next stake to open a game.
    /// </summary>
    public void Restart()
    {
        _started = false;
        _sample = null;
        _heldSince = -1;
        _openStake = 0;
        _lastFallCycle = null;
        _coinsAtStart = _coinsTaken;
        // A restart point is kept only once a baseline exists. Until then the first start takes
        // the baseline directly.
        _moneyAtRestart = BaselineMoneyPence is null ? null : _lastMoney;
    }

    /// <summary>
    /// Read the credit meter once per ready handshake, together with how much the machine has taken
    /// and how many pennies it has been paid.
    /// </summary>
    public void Observe(int? credit, long coinsTaken, long paidPence, long cycle, long clockHz, int? bank = null)
    {
        // Taken before the null check so that Restart counts coins from the latest count, even
        // when the credit could not be read.
        _coinsTaken = coinsTaken;
        if (credit is not { } now)
            return;

        // A fall that is followed by a payout within the settle window was no stake: take it back.
        if (_openStake > 0)
        {
            // Windows are measured in clock cycles, and the cast keeps the product in long. For
            // example, a 4,000,000 Hz clock gives 4,000,000 * 2000 / 1000 = 8,000,000 cycles.
            if (cycle - _openSince >= clockHz * SettleMs / 1000)
                _openStake = 0;
            else if (paidPence > _lastPaidPence)
            {
                // Undoing the stake puts LastStakePence back to what it was before this fall.
                // Clearing the run flag keeps later pieces of the same fall from being added.
                Games--;
                StakedPence -= _openStake;
                LastStakePence = _stakeBefore;
                _openStake = 0;
                _fallRunIsStake = false;
            }
        }

        // Only a rise since the previous handshake counts as a payout.
        _lastPaidPence = paidPence;

        // A reading counts only once two handshakes in a row agree on it.
        var stable = now == _sample;
        _sample = now;
        if (!stable)
            return;

        var wasStarted = _started;

        // Play has started once coins have gone in since the restart, or the credit has held still long
        // enough.
        _started |= coinsTaken > _coinsAtStart
                 || (_heldSince >= 0 && cycle - _heldSince >= clockHz * StartAfterMs / 1000);

        // The baseline is taken from credit plus bank as they stood when play started.
        var money = now + bank.GetValueOrDefault();
        if (_started && !wasStarted)
        {
            // This uses the money from the previous stable reading, so a change on the reading
            // that starts play stays out of the baseline. If baseline is 500, restart money is 300
            // and money before the start is 350, the baseline becomes 550.
            var before = _lastMoney ?? money;
            if (BaselineMoneyPence is not { } baseline)
                BaselineMoneyPence = before;
            else if (_moneyAtRestart is { } recorded)
                BaselineMoneyPence = baseline + (before - recorded);
            _moneyAtRestart = null;
        }

        if (_lastCredit is { } lastCredit)
        {
            if (now != lastCredit)
            {
                _heldSince = cycle;

                if (now > lastCredit)
                {
                    // A rise ends a run of falls, so the next fall opens a new game.
                    _lastFallCycle = null;
                }
                else if (_started)
                {
                    var amount = lastCredit - now;
                    // Each gap is measured from the previous fall, not the first one. A run lasts
                    // as long as every gap stays under the window.
                    if (_lastFallCycle is { } last && cycle - last < clockHz * StakePartsMs / 1000)
                    {
                        // Pieces of a run that was taken back are not counted.
                        if (_fallRunIsStake)
                        {
                            StakedPence += amount;
                            LastStakePence = (LastStakePence ?? 0) + amount;
                            if (_openStake > 0)
                                _openStake += amount;
                        }
                    }
                    else
                    {
                        _openStake = amount;
                        _openSince = cycle;
                        _stakeBefore = LastStakePence;
                        _fallRunIsStake = true;
                        Games++;
                        StakedPence += _openStake;
                        LastStakePence = _openStake;
                    }
                    _lastFallCycle = cycle;
                }
            }
        }

        // The first stable reading starts the hold clock.
        if (_heldSince < 0)
            _heldSince = cycle;
        _lastCredit = now;
        _lastMoney = money;
    }
}
