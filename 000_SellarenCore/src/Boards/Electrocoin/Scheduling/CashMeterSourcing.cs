namespace Sellaren.Core.Boards.Electrocoin.Scheduling;

/// <summary>Where a game's cash-in reading comes from.</summary>
public enum CashMeterSource
{
    /// <summary>The meter the game keeps itself.</summary>
    Machine,
    /// <summary>The SEC receiver's count of the increments it was sent.</summary>
    SecMeter,
    /// <summary>The cabinet's own count of what was wagered.</summary>
    Synthesised,
    /// <summary>The audit meter in the game's RAM.</summary>
    Audit,
}

/// <summary>Picks the cash-in meter: the game's own first, then the SEC receiver's, then the cabinet's synthesised count, else the audit RAM.</summary>
public static class CashMeterSourcing
{
    public static CashMeterSource Resolve(bool machineMeter, bool secCapturesIncrements, bool synthesise)
        => machineMeter ? CashMeterSource.Machine
            : secCapturesIncrements ? CashMeterSource.SecMeter
            : synthesise ? CashMeterSource.Synthesised
            : CashMeterSource.Audit;
}
