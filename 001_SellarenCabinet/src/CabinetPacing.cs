namespace Sellaren.Cabinet;

/// <summary>
/// The sleep-when-ahead pacing a board's step loop uses, configured per board by the numbers that vary: how far ahead of real time before
/// sleeping, the subtract-the-oversleep trim, the sleep window, debt forgiveness and the publish intervals.
/// </summary>
/// <remarks>
/// <b>UFM-SA-OWN-0187</b>
/// </remarks>
public sealed record CabinetPacing
{
    /// <summary>Step unthrottled while the host asks; <see langword="null"/> (the default) means never uncapped.</summary>
    public Func<bool>? RunUncapped { get; init; }

    /// <summary>Only sleep while more than this far (ms) ahead of real time — a small hysteresis so slight drift doesn't cost a whole sleep
    /// to correct.</summary>
    public double SleepWhenAheadMs { get; init; } = 2;

    /// <summary>Subtracted from the ahead-of-real-time estimate before sleeping, trimming oversleep; the result is clamped to
    /// [<see cref="MinSleepMs"/>, <see cref="MaxSleepMs"/>].</summary>
    public int SleepTrimMs { get; init; } = 1;

    /// <inheritdoc cref="SleepTrimMs"/>
    public int MinSleepMs { get; init; } = 1;

    /// <inheritdoc cref="SleepTrimMs"/>
    public int MaxSleepMs { get; init; } = 20;

    /// <summary>Forgive accumulated catch-up debt once the loop is more than this far (ms) behind real time; <see langword="null"/> = no
    /// forgiveness (the default).</summary>
    public double? ForgiveDebtBeyondMs { get; init; }

    /// <summary>Whether the host's pace reports count toward the pace summary.</summary>
    public bool ReportPace { get; init; }

    /// <summary>The publish interval (ms); <see langword="null"/> uses the host's default.</summary>
    public int? PublishIntervalMs { get; init; }

    /// <summary>The publish interval (ms) while running uncapped; <see langword="null"/> keeps the normal one.</summary>
    public int? UncappedPublishIntervalMs { get; init; }

    /// <summary>The publish interval to use now, given the host's default.</summary>
    public int PublishIntervalFor(int hostDefaultMs)
    {
        int interval = PublishIntervalMs ?? hostDefaultMs;

        // RunUncapped is invoked on every call, so the interval follows the host's toggle. A null
        // delegate keeps the normal interval.
        return UncappedPublishIntervalMs is int uncapped && (RunUncapped?.Invoke() ?? false) ? uncapped : interval;
    }

    /// <summary>Decides what the loop does, given how far (ms) it is ahead of real time (negative when behind).</summary>
    public CabinetPaceStep Decide(double aheadMs)
    {
        // Checked first and strictly. With a 50 ms limit, 60 ms behind forgives the debt, while
        // exactly 50 ms behind only yields.
        if (ForgiveDebtBeyondMs is double forgiveBeyond && aheadMs < -forgiveBeyond)
        {
            return new CabinetPaceStep(CabinetPaceAction.ForgiveDebt, 0);
        }

        // Strictly greater, so being exactly SleepWhenAheadMs ahead, or behind by any amount short
        // of forgiveness, yields without sleeping.
        if (aheadMs > SleepWhenAheadMs)
        {
            // Truncates, trims, then clamps. With the defaults, 7.9 ms ahead sleeps 6 ms, 2.5 ms
            // ahead sleeps 1 ms and 100 ms ahead sleeps 20 ms. Math.Clamp throws if MinSleepMs
            // exceeds MaxSleepMs.
            return new CabinetPaceStep(CabinetPaceAction.Sleep, Math.Clamp((int)aheadMs - SleepTrimMs, MinSleepMs, MaxSleepMs));
        }

        return new CabinetPaceStep(CabinetPaceAction.Yield, 0);
    }
}
/// <summary>One pacing decision — what the outer loop then does.</summary>
public readonly record struct CabinetPaceStep(CabinetPaceAction Action, int SleepMs);
