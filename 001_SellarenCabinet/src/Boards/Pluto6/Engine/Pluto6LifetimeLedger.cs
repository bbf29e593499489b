using System;
using Sellaren.Core.Boards.Pluto6.Soak;

namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

/// <summary><b>The lifetime ledger</b>: the engine's counters are SESSION-scoped, so the cabinet
/// keeps a baseline folded from the last lifetime save plus the counts read off a REBORN engine.</summary>
public sealed class Pluto6LifetimeLedger
{
    public Pluto6LifetimeLedger(CabinetLifetimeStats saved)
    {
        ArgumentNullException.ThrowIfNull(saved);
        _baseline = saved;
        Life = saved;
    }

    private CabinetLifetimeStats _baseline;
    private CabinetAccountingSnapshot _last = CabinetAccountingSnapshot.Empty;

    /// <summary>The lifetime totals: what every report reads.</summary>
    public CabinetLifetimeStats Life { get; private set; }

    /// <summary>Fold a newly-read session, returning the lifetime total. A session which counted
    /// backwards means the engine was reborn (a new instance, so new counters), and its complete
    /// total becomes this round's delta.</summary>
    public CabinetLifetimeStats Fold(CabinetAccountingSnapshot session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A snapshot equal to the last one read leaves the totals unchanged.
        if (session == _last) return Life;
        // If any counter is lower than last time, the engine was reborn. The old session's final
        // counts are folded into the baseline before _last is replaced. For example, with 120
        // games last time and 5 now, the baseline gains 120 and Life becomes that baseline plus 5.
        if (session.GamesPlayed < _last.GamesPlayed || session.StakedPence < _last.StakedPence ||
            session.WinningsPence < _last.WinningsPence || session.CashInPence < _last.CashInPence ||
            session.HighestLosingSpins < _last.HighestLosingSpins)
            _baseline = _baseline.Add(_last);
        _last = session;
        // Life is always baseline plus the current session, so reading a growing session again
        // never double-counts it.
        Life = _baseline.Add(session);
        return Life;
    }
}
