namespace Sellaren.Core.Boards.Electrocoin.Scheduling;

/// <summary>
/// What a club station's bank display shows while a win is presented. A station that presents the
/// win before the bank holds the bank at its figure from before the win for
/// <see cref="PresentMs"/> after the win appears, then lets it count up with the win; any other
/// station shows the bank less what is still to count.
/// </summary>
public sealed class OxoStationWinPresentation
{
    /// <summary>How long the win is shown on its own before the bank takes it.</summary>
    public const long PresentMs = 1_500;

    private int _lastWin;
    private long _presentUntilMs = long.MinValue;
    private int _bankBeforeWin;

    /// <summary>The bank figure to show, in pence.</summary>
    public int SelectShownBankPence(long nowMs, int bankPence, int winPence, int countUpRemaining, bool presentWinBeforeBank)
    {
        if (winPence > 0 && _lastWin == 0)
        {
            _presentUntilMs = nowMs + PresentMs;
            _bankBeforeWin = Math.Max(0, bankPence - winPence + countUpRemaining);
        }
        _lastWin = winPence;
        if (presentWinBeforeBank && winPence > 0 && nowMs < _presentUntilMs)
            return _bankBeforeWin;
        return Math.Max(0, bankPence - Math.Max(0, countUpRemaining));
    }
}
