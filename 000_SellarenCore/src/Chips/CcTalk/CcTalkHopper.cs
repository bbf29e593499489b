namespace Sellaren.Core.Chips.CcTalk;

/// <summary>
/// A ccTalk payout hopper: a dispense command pays coins (one per command in
/// single-coin mode), counted in its memory as well as for the cabinet.
/// </summary>
public sealed class CcTalkHopper(CcTalkHopperConfiguration configuration)
    : CcTalkDevice(configuration.Address, configuration.Manufacturer, configuration.SerialNumber, configuration.DesKey)
{
    private const int PaidCounter = 12;

    /// <summary>The hopper as fitted.</summary>
    public CcTalkHopperConfiguration Configuration { get; } = configuration;

    /// <summary>How many coins it has paid this run.</summary>
    public long CoinsPaid { get; private set; }

    /// <summary>Whether it is paying out.</summary>
    public bool PayoutRunning { get; private set; }

    /// <summary>How many coins are still to pay from the last dispense command.</summary>
    public int CoinsRemaining { get; private set; }

    /// <summary>A dispense command: the coins to pay (one, in single-coin mode).</summary>
    public void Dispense(int coins)
    {
        CommandsHandled++;
        CoinsRemaining += Configuration.SingleCoinMode ? Math.Min(coins, 1) : Math.Max(coins, 0);
        PayoutRunning = CoinsRemaining > 0;
    }

    /// <summary>A reset drops the payout it was running.</summary>
    public override void Reset()
    {
        base.Reset();
        CoinsRemaining = 0;
        PayoutRunning = false;
    }

    /// <summary>Pays the next coin of a dispense; false when none is owed.</summary>
    public bool PayCoin()
    {
        if (CoinsRemaining == 0)
        {
            return false;
        }
        CoinsRemaining--;
        CoinsPaid++;
        SetCounter(PaidCounter, Counter(PaidCounter) + 1);
        PayoutRunning = CoinsRemaining > 0;
        return true;
    }
}
