using Sellaren.Core.Reels;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// Sits a reel that has come to rest on its detent: once the machine's position of a reel has
/// not changed for a moment of emulated time, the reel is drawn on the nearest whole stop.
/// </summary>
internal sealed class ReelRestDetent
{
    /// <summary>Emulated time a reel's position must hold before it counts as at rest.</summary>
    private const long RestUs = 60_000;

    private ReelBands? _bands;
    private int[] _lastRaw = [];
    private long[] _unchangedSinceUs = [];

    /// <summary>The bands whose stops the reels rest on; <c>null</c> turns the detent off.</summary>
    public void Configure(ReelBands? bands)
    {
        _bands = bands;
        _lastRaw = [];
        _unchangedSinceUs = [];
    }

    /// <summary>Puts every reel at rest on its nearest stop in <paramref name="render"/>.</summary>
    public void Apply(long emulatedUs, int[] raw, double[] render)
    {
        if (_bands is not { StepsPerSymbol: > 0 } bands)
        {
            return;
        }
        if (_lastRaw.Length != raw.Length)
        {
            _lastRaw = (int[])raw.Clone();
            _unchangedSinceUs = new long[raw.Length];
            Array.Fill(_unchangedSinceUs, emulatedUs);
            return;
        }
        for (var i = 0; i < raw.Length && i < render.Length; i++)
        {
            if (raw[i] != _lastRaw[i] || emulatedUs < _unchangedSinceUs[i])
            {
                _lastRaw[i] = raw[i];
                _unchangedSinceUs[i] = emulatedUs;
                continue;
            }
            if (emulatedUs - _unchangedSinceUs[i] < RestUs)
            {
                continue;
            }
            var stop = Math.Round(raw[i] / (double)bands.StepsPerSymbol) * bands.StepsPerSymbol;
            render[i] = bands.StepsPerRevolution > 0 ? stop % bands.StepsPerRevolution : stop;
        }
    }
}
