using System.Diagnostics;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// Turns the machine's reel positions, published now and then with their emulated time, into a
/// position for every display refresh: it plays the samples back one sample gap behind the
/// newest, on the wall clock, and draws each reel between the two samples either side.
/// </summary>
internal sealed class ReelMotionSmoother
{
    /// <summary>A move larger than this between two samples, in steps, is a wrap or a jump: it is not drawn between.</summary>
    private const int MaxInterpolatedSteps = 24;

    private readonly record struct Sample(long EmulatedUs, long WallUs, int[] Positions);

    private Sample? _previous;
    private Sample? _latest;

    /// <summary>True when the last query ran past the newest sample and held the reels there.</summary>
    public bool LastQueryParked { get; private set; }

    /// <summary>How far, in emulated microseconds, the last query ran past the newest sample.</summary>
    public double LastClockErrorUs { get; private set; }

    /// <summary>Takes a published frame's emulated time and reel positions.</summary>
    public void AddSample(long emulatedUs, int[] positions)
    {
        ArgumentNullException.ThrowIfNull(positions);
        var wallUs = (long)(Stopwatch.GetTimestamp() * (1_000_000d / Stopwatch.Frequency));
        var sample = new Sample(emulatedUs, wallUs, (int[])positions.Clone());
        // A clock that goes back (a reset, a restored state) or a changed reel count starts afresh.
        if (_latest is { } latest && (emulatedUs <= latest.EmulatedUs || latest.Positions.Length != positions.Length))
        {
            _previous = null;
            _latest = sample;
            return;
        }
        _previous = _latest;
        _latest = sample;
    }

    /// <summary>
    /// Writes the positions to draw at <paramref name="wallUs"/> into <paramref name="positions"/>;
    /// false until two samples have arrived.
    /// </summary>
    public bool TryGetPositions(long wallUs, double[] positions)
    {
        if (_previous is not { } a || _latest is not { } b)
        {
            return false;
        }
        var gapUs = b.EmulatedUs - a.EmulatedUs;
        // Played one gap behind the newest sample, so a bracketing pair is there while the machine keeps pace.
        var playUs = b.EmulatedUs + (wallUs - b.WallUs) - gapUs;
        var t = (playUs - a.EmulatedUs) / (double)gapUs;
        LastQueryParked = t >= 1;
        LastClockErrorUs = Math.Max(0, playUs - b.EmulatedUs);
        t = Math.Clamp(t, 0, 1);
        for (var i = 0; i < positions.Length && i < b.Positions.Length; i++)
        {
            var from = a.Positions[i];
            var to = b.Positions[i];
            positions[i] = Math.Abs(to - from) > MaxInterpolatedSteps ? to : from + (to - from) * t;
        }
        return true;
    }
}
