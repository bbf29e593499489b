using System;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// Decides which display refreshes redraw the cabinet: every refresh at full rate, one in a
/// chosen number under a limit, or, in automatic mode, a divider taken from the measured
/// panel rate while the machine is falling behind its clock.
/// </summary>
/// <remarks>
/// The automatic cap turns on once the machine is EngageBehindMs behind its clock and off
/// once it has held within AtSpeedBehindMs of it for the release hold. A cap that engages
/// again within FlapWindowMs of a release doubles the hold, up to MaxReleaseHoldMs, which
/// bounds the alternation.
/// </remarks>
internal sealed class AnimationPacer
{
    private readonly double _ticksPerMillisecond;
    private readonly double[] _gaps = new double[SampleCount];
    private readonly double[] _sorted = new double[SampleCount];
    private int _gapCount;
    private int _gapIndex;
    private long? _atSpeedSince;
    private long? _releasedAt;

    private const int SampleCount = 32;
    /// <summary>
    /// Gaps over 100 ms, slower than 10 Hz, are not taken as a refresh rate.
    /// </summary>
    private const double LongestRefreshMs = 100;
    /// <summary>
    /// Shades the measured rate down 2% so a slightly high reading can't pick a divider that lands
    /// right on MinimumRateHz. At 101 Hz, 98.98 / 50 gives divider 1, not 2.
    /// </summary>
    private const double RateMargin = 0.98;

    /// The lowest animation rate the automatic cap's divider is chosen to keep.
    public const double MinimumRateHz = 50;

    /// The machine's distance behind its clock, in milliseconds, at or above which the cap turns on.
    public const double EngageBehindMs = 1500;

    /// The machine's distance behind its own clock, in milliseconds, below which it counts as
    /// at speed. The gap between this and EngageBehindMs is the hysteresis that stops the cap
    /// flapping.
    public const double AtSpeedBehindMs = 250;

    /// How long the machine must hold within AtSpeedBehindMs before the cap first releases.
    public const double BaseReleaseHoldMs = 5_000;

    /// A cap engaged again sooner than this after a release doubles the release hold.
    public const double FlapWindowMs = 30_000;

    /// The longest the release hold can grow to.
    public const double MaxReleaseHoldMs = 300_000;

    public AnimationPacer(double timestampFrequency)
    {
        // Zero would make every elapsed time infinite, and a negative value would reverse them.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(timestampFrequency);
        _ticksPerMillisecond = timestampFrequency / 1000.0;
    }

    /// The divider the Limit setting asked for.
    public int LimitDivider { get; private set; } = 2;

    /// The divider the automatic cap uses, from the measured panel rate.
    public int PanelDivider { get; private set; } = 1;

    /// The frame rate setting in force.
    public FrameRateMode Mode { get; private set; }

    /// The panel's measured rate, or zero until an estimate exists.
    public double DisplayRateHz { get; private set; }

    /// Whether the automatic cap is on.
    public bool Capped { get; private set; }

    /// A running count of mode changes, caps and releases.
    public long Changes { get; private set; }

    /// The effective divider: every refresh at full rate, the Limit setting's as this panel
    /// allows it, or PanelDivider while the automatic cap is on.
    public int Divider => Mode switch
    {
        FrameRateMode.Full => 1,
        FrameRateMode.Limit => FrameRateChoice.EffectiveDivider(LimitDivider, DisplayRateHz),
        _ => Capped ? PanelDivider : 1,
    };

    /// Applies the frame rate setting; a change resets the automatic cap.
    public void SetMode(FrameRateMode mode, int limitDivider)
    {
        var normalised = FrameRateChoice.NormaliseDivider(limitDivider);
        // A new limit divider only counts as a change in Limit mode. Otherwise it is stored
        // without resetting the cap.
        var changed = mode != Mode || (mode == FrameRateMode.Limit && normalised != LimitDivider);
        LimitDivider = normalised;
        if (!changed)
        {
            return;
        }

        Mode = mode;
        Capped = false;
        _atSpeedSince = null;
        _releasedAt = null;
        // A changed setting also forgets any doubled hold.
        ReleaseHoldMs = BaseReleaseHoldMs;
        Changes++;
        Reason = mode switch
        {
            FrameRateMode.Full => "Frame rate set to Full rate",
            FrameRateMode.Limit => "Frame rate set to Limit, every " + FrameRateChoice.Ordinal(normalised) + " refresh",
            _ => "Frame rate set to Automatic",
        };

        // the next refresh redraws under the new divider
        _refreshesSinceAnimated = Divider;
    }
    public double ReleaseHoldMs { get; private set; } = BaseReleaseHoldMs;

    /// Why the pacing is as it is, for the status line.
    public string Reason { get; private set; } = "machine keeping its clock";

    /// One line saying what the setting resulted in.
    public string Describe()
    {
        switch (Mode)
        {
            case FrameRateMode.Full:
                return "full rate (setting), animating every refresh";
            case FrameRateMode.Limit:
                var divider = Divider;
                if (divider != LimitDivider)
                {
                    return $"limited to 1 in {LimitDivider} (setting), held to 1 in {divider} on " +
                           $"this panel to stay at or above {20.0:F0} a second";
                }

                return $"limited to 1 in {LimitDivider} (setting)";
            default:
                return Capped
                    ? $"automatic capped: {Reason}"
                    : $"automatic native: {Reason}";
        }
    }

    /// <summary>Called once per display refresh with its timestamp and how far the machine
    /// is behind its clock.</summary>
    /// <returns>Whether this refresh should redraw.</returns>
    public bool OnRefresh(long timestamp, double machineBehindMs)
    {
        // Zero marks no previous refresh (start or after Restart), so the first refresh records no
        // gap.
        if (_lastRefresh is not 0)
        {
            Record((timestamp - _lastRefresh) / _ticksPerMillisecond);
        }

        _lastRefresh = timestamp;

        // Outside Automatic the cap stays as SetMode left it, off.
        if (Mode == FrameRateMode.Automatic)
        {
            UpdateCap(timestamp, machineBehindMs);
        }

        // redraw on every Divider-th refresh
        if (++_refreshesSinceAnimated < Divider)
        {
            return false;
        }

        // With Divider 3, the two refreshes after a redraw return false and the third redraws.
        _refreshesSinceAnimated = 0;
        return true;
    }

    private long _lastRefresh;
    private int _refreshesSinceAnimated;

    /// <summary>Forgets the last refresh's timestamp and lets the next refresh redraw.</summary>
    public void Restart()
    {
        _lastRefresh = 0;
        // With the counter at Divider, the next increment reaches it, so the next refresh redraws.
        _refreshesSinceAnimated = Divider;
    }

    /// <remarks>
    /// Tracks how long the machine has held within AtSpeedBehindMs. The hold that must pass
    /// before the cap releases doubles each time the cap engages again within FlapWindowMs of a
    /// release, and returns to BaseReleaseHoldMs otherwise, which is what bounds the alternation.
    /// </remarks>
    private void UpdateCap(long timestamp, double machineBehindMs)
    {
        if (!Capped)
        {
            // Between AtSpeedBehindMs and EngageBehindMs an uncapped pacer stays uncapped.
            if (machineBehindMs < EngageBehindMs)
            {
                return;
            }

            // Re-engaging 20 s after a release doubles the 5 s hold to 10 s, and repeats give 20,
            // 40, 80, 160, then 300 s. A re-engage 30 s or more after a release resets it to 5 s.
            var recentRelease = _releasedAt is { } released && Elapsed(released, timestamp) < FlapWindowMs;
            ReleaseHoldMs = recentRelease ? Math.Min(ReleaseHoldMs * 2, MaxReleaseHoldMs) : BaseReleaseHoldMs;
            Capped = true;
            Changes++;
            _atSpeedSince = null;
            Reason = $"machine {machineBehindMs / 1000:F1} s behind its clock, " +
                     $"release after {ReleaseHoldMs / 1000:F0} s at speed" +
                     (recentRelease ? $" (capped again within {FlapWindowMs / 1000:F0} s of the last release)" : string.Empty);
            return;
        }

        // Any refresh 250 ms or more behind restarts the hold.
        if (machineBehindMs >= AtSpeedBehindMs)
        {
            _atSpeedSince = null;
            return;
        }

        // The hold counts from the first at-speed refresh after the last slip.
        _atSpeedSince ??= timestamp;
        var heldForMs = Elapsed(_atSpeedSince.Value, timestamp);
        if (heldForMs < ReleaseHoldMs)
        {
            return;
        }

        Capped = false;
        Changes++;
        // Kept to test the next engage against FlapWindowMs.
        _releasedAt = timestamp;
        _atSpeedSince = null;
        Reason = $"machine kept its clock for {heldForMs / 1000:F1} s";
    }

    private double Elapsed(long from, long to) => (to - from) / _ticksPerMillisecond;

    private void Record(double gapMs)
    {
        // a long gap is a suspension or a window that stopped being asked for,
        // not the panel's rate
        if (gapMs <= 0 || gapMs > LongestRefreshMs)
        {
            return;
        }

        _gaps[_gapIndex] = gapMs;
        _gapIndex = (_gapIndex + 1) % SampleCount;
        if (_gapCount < SampleCount)
        {
            _gapCount++;
        }

        // Recomputed only when the ring wraps, every 32 accepted gaps, so DisplayRateHz stays zero
        // until the first 32.
        if (_gapIndex == 0)
        {
            Recompute();
        }
    }

    /// <summary>
    /// Takes the panel rate from a low quantile of the recorded refresh gaps, and the divider
    /// that keeps the animation at or above MinimumRateHz on it.
    /// </summary>
    private void Recompute()
    {
        Array.Copy(_gaps, _sorted, SampleCount);
        Array.Sort(_sorted);
        // Takes the ninth-shortest of 32 gaps, about the 25th percentile. Gaps near 8.33 ms give
        // 120 Hz, 117.6 after the margin, and divider 2.
        var slowest = _sorted[8];
        DisplayRateHz = 1000.0 / slowest;
        var exact = DisplayRateHz * RateMargin;
        // Max keeps the divider at 1 on panels under about 51 Hz, where the floor would give 0. Up
        // to about 102 Hz it is 1 anyway.
        PanelDivider = Math.Max(1, (int)Math.Floor(exact / MinimumRateHz));
    }
}
