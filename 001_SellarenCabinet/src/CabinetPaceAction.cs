namespace Sellaren.Cabinet;

/// What the session's pacing decided for a wall-clock lookahead window.
public enum CabinetPaceAction
{
    /// The run overran the window by more than the platform will catch up on: it yields to wall time.
    Yield,

    /// Ahead of the window: sleep the excess.
    Sleep,

    /// Behind the window but within reach: the ordinary catch-up run.
    ForgiveDebt,
}
