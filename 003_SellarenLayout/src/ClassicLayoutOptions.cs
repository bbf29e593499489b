namespace Sellaren.Layout;

/// <summary>
/// WinRowLamps and WinRowValueLamps have no initialiser, so they stay null unless set.
/// </summary>
public sealed record ClassicLayoutOptions
{
    /// <summary>Whether the cabinet uses flat-top win decoding.</summary>
    public bool FlatTop { get; init; }

    /// <summary>Template lamps driven one-for-one from a win row port.</summary>
    public IReadOnlyList<LampBinding> WinRowLamps { get; init; }

    /// <summary>Template lamps driven from the per-line values of the win row ports.</summary>
    public IReadOnlyList<LampBinding> WinRowValueLamps { get; init; }

    public LampBinding? CollectLamp { get; init; }

    public LampBinding? BankLamp { get; init; }

    public FlatTopNudgeLamps? NudgeLamps { get; init; }
}
