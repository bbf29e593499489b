namespace Sellaren.Layout;

/// <summary>Which block of figures a stats panel reads. <see cref="Credit"/> is <see cref="CreditMeter"/>
/// and <see cref="Bank"/> is <see cref="WinBank"/>.</summary>
public enum StatsPanelKind
{
    /// <summary>The service-mode statistics.</summary>
    StatsPanel,
    CreditMeter,
    WinBank,
    WinPlan,
    /// <summary>The coin and note acceptor's counts.</summary>
    MoneyAcceptor,
    /// <summary>The analytics table.</summary>
    Analytics,
    /// <summary>One analytics figure.</summary>
    AnalyticValue,
    Credit = CreditMeter,
    Bank = WinBank,
}
