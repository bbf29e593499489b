namespace Sellaren.WinUI;

/// <summary>
/// How a running machine keeps up with real time: the board time it ran in each window of wall
/// time, as a share of that window. Only time the machine ran at its own pace is counted; a pause
/// or turbo starts the window again.
/// </summary>
public sealed class PaceMonitor
{
    /// <summary>The wall time one reading covers.</summary>
    public const double WindowMs = 1000;

    /// <summary>A window that ran less than this share of real time is behind.</summary>
    private const double BehindBelow = 0.95;

    private double _wallMs;
    private double _boardMs;

    /// <summary>The board time per wall time of the last whole window; null before one has ended.</summary>
    public double? LastWindowRatio { get; private set; }

    /// <summary>Whether the last window fell short of real time.</summary>
    public bool IsBehind => LastWindowRatio is < BehindBelow;

    /// <summary>Counts one paced pass: the wall time it took and the board time it ran.</summary>
    internal void Note(double wallMs, double boardMs)
    {
        _wallMs += wallMs;
        _boardMs += boardMs;
        if (_wallMs < WindowMs) return;
        LastWindowRatio = _boardMs / _wallMs;
        _wallMs = 0;
        _boardMs = 0;
    }

    /// <summary>Drops the window under way, as a pause or turbo does; the last reading stays.</summary>
    internal void Restart()
    {
        _wallMs = 0;
        _boardMs = 0;
    }
}
