namespace Sellaren.WinUI;

/// <summary>
/// The session record the previous run left behind, and the verdict it leads to.
/// </summary>
internal sealed record BreadcrumbSession(
    string Status,
    int Pid,
    string Rom,
    string StartedUtc,
    string LastAliveUtc,
    long MsSinceUiBeat,
    IReadOnlyList<string> RecentExceptions,
    string? StartupStep = null,
    IReadOnlyList<string>? RecentExceptionStacks = null,
    string? Engine = null)
{
    /// <summary>The status that marks a clean exit.</summary>
    public const string CleanExit = "clean-exit";

    /// <summary>A heartbeat this stale means the UI thread was blocked, not merely paused for a draw.</summary>
    public const int UiHangThresholdMs = 4_000;

    /// <summary>
    /// What the previous session's record says its last words were, or null when that session exited cleanly.
    /// </summary>
    public static string? DescribeUnclean(BreadcrumbSession prior)
    {
        ArgumentNullException.ThrowIfNull(prior);
        // Only the exact clean-exit status counts as clean. Any other status, including an empty
        // one, produces a report.
        if (prior.Status == CleanExit)
        {
            return null;
        }

        // A null or empty Engine prints as "unrecorded", so the line always has the same fields.
        var line = $"rom={prior.Rom} engine={(string.IsNullOrEmpty(prior.Engine) ? "unrecorded" : prior.Engine)} " +
                   $"pid={prior.Pid} started={prior.StartedUtc} " +
                   $"lastAlive={prior.LastAliveUtc} msSinceUiBeat={prior.MsSinceUiBeat}";
        if (prior.RecentExceptions.Count > 0)
        {
            line += "\nLast first-chance exceptions before the vanish:\n  " + string.Join("\n  ", prior.RecentExceptions);
        }

        if (prior.RecentExceptionStacks is { Count: > 0 } stacks)
        {
            line += "\nWhere the last ones thrown through SELLAREN's own code came from:\n" + string.Join("\n\n", stacks);
        }

        // A recorded start-up step wins over the heartbeat age. After that the threshold is
        // strict: 4000 ms reads as fail-fast, 4001 ms as a hang.
        return
              "Previous SELLAREN session did not exit cleanly - the window vanished without a clean-exit marker. "
            + "The process was last alive at the timestamp below (death within ~1 s of it); "
            + (prior.StartupStep is { } step
                   ? $"it had not drawn its first frame yet (start-up step '{step}'), so it was killed or died while starting. "
                   : prior.MsSinceUiBeat > UiHangThresholdMs
                       ? "the UI thread had stopped beating, so this looks like a UI-thread hang. "
                       : "the UI thread was still beating, so this looks like a native fail-fast / access violation. ")
            + line;
    }
}
