namespace Sellaren.WinUI.Updates;

/// <summary>When SELLAREN looks for a newer release, and whether what it finds is one.</summary>
public static class UpdatePolicy
{
    /// <summary>How long after one automatic check the next is due.</summary>
    public static readonly TimeSpan AutoCheckInterval = TimeSpan.FromDays(1);

    /// <summary>
    /// An automatic check is due when the user allows them, the window is not a kiosk, this is an
    /// installed public release, and the last check is a day old or there was none.
    /// </summary>
    public static bool ShouldAutoCheck(bool enabled, bool kiosk, bool publicRelease, string? installedVersion,
        DateTimeOffset now, DateTimeOffset? lastCheck) =>
        enabled && !kiosk && publicRelease && installedVersion is not null
        && (lastCheck is not { } last || now - last >= AutoCheckInterval || last > now);

    /// <summary>True when <paramref name="offered"/> is a later version than <paramref name="installed"/>; an unreadable version never is.</summary>
    public static bool IsUpgrade(string? installed, string? offered) =>
        Version.TryParse(installed?.Trim(), out var have)
        && Version.TryParse(offered?.Trim(), out var next)
        && next > have;
}
