// Stand-in for the host's audio device: the code names no audio API, so this output plays nothing.
// It takes the samples out of an AudioRing at the ring's sample rate, on a clock, as a device
// callback would, so the queue fills, drains, drops and underruns as it does in a cabinet.
using System.Diagnostics;

namespace Sellaren.Cabinet.Audio;

/// <summary>The device end of an <see cref="AudioRing"/>: drains it in real time at its sample rate.</summary>
public sealed class AudioRingOutput : IDisposable
{
    /// <summary>How often the device asks for samples.</summary>
    private const int PeriodMs = 10;

    private readonly AudioRing _ring;
    private readonly Stopwatch _clock = new();
    private readonly object _gate = new();
    private short[] _buffer = [];
    private long _taken;
    private Timer? _timer;

    public AudioRingOutput(AudioRing ring) => _ring = ring ?? throw new ArgumentNullException(nameof(ring));

    /// <summary>Starts taking samples; the clock counts from here.</summary>
    public void Start()
    {
        _clock.Start();
        _timer ??= new Timer(_ => Pull(), null, PeriodMs, PeriodMs);
    }

    /// <summary>Takes what the device would have played since the last call.</summary>
    private void Pull()
    {
        lock (_gate)
        {
            var due = (_clock.ElapsedTicks * _ring.SampleRate / Stopwatch.Frequency) - _taken;
            if (due <= 0) return;
            if (_buffer.Length < due) _buffer = new short[due];
            _ring.Read(_buffer.AsSpan(0, (int)due));
            _taken += due;
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _clock.Stop();
    }
}
