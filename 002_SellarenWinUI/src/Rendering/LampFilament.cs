using System.Diagnostics;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// Inertial response of a very thin filament: a light lags the theoretical
/// value as heat accumulates and released heat keeps it glowing a while
/// longer (asymmetric time constants). At a steady level the smoothed output
/// equals that level exactly, so a steady input reads exactly as the raw
/// physics would.
/// </summary>
internal sealed class LampFilament
{
    private const double AttackMs = 35;
    private const double DecayMs = 130;
    private const double MaxFrameMs = 100;

    private double _smooth;
    private long? _lastUs;

    public double Brightness => _smooth;

    /// <summary>Advance one frame; returns whether anything had to move.</summary>
    public bool Advance(double level)
    {
        double target = double.IsFinite(level) ? Math.Clamp(level, 0, 1) : 0;

        // When at rest, only the timestamp is refreshed, so the next change measures from this
        // frame rather than the last movement.
        if (_lastUs is not null && _smooth == target)
        {
            _lastUs = WallMicroseconds();
            return false;
        }

        long now = WallMicroseconds();

        if (_lastUs is long last)
        {
            // Caps the step after a stall: rising over 100 ms gives k ≈ 0.94.
            double dtMs = Math.Clamp((now - last) / 1000.0, 0, MaxFrameMs);
            double tau = target > _smooth ? AttackMs : DecayMs;

            double k = dtMs <= 0 ? 0 : 1 - Math.Exp(-dtMs / tau);
            _smooth += (target - _smooth) * k;

            // An exponential approach never reaches the target, so it snaps once within 1/512;
            // that exact equality lets the early return fire.
            if (Math.Abs(target - _smooth) < 1.0 / 512.0)
            {
                _smooth = target;
            }
        }
        else
        {
            _smooth = target;
        }

        _lastUs = now;
        return true;
    }

    /// <summary>
    /// Monotonic microseconds from the high-resolution counter (never the
    /// wall clock, so a system time jump cannot glitch the glow).
    /// </summary>
    private static long WallMicroseconds() =>
        (long)(Stopwatch.GetTimestamp() * (1_000_000.0 / Stopwatch.Frequency));
}
