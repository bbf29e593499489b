namespace Sellaren.Cabinet.Audio;

/// A mono sample queue between the machine and the device that plays it back.
///
/// The machine computes against the whole world; the cabinet plays in real time. A device callback runs when it
/// needs N frames, not when the machine has made them, and neither side may block: the callback is on the audio
/// thread and appears on its own schedule. This queue is what keeps the two apart.
///
/// It is a drop-oldest queue held between two bounds. When production runs away the queue discards from its own end
/// rather than stretching the delay, and when the machine stalls the consumer is handed silence. Both counts surface.
public sealed class AudioRing
{
    readonly short[] _ring;
    readonly object _gate = new();
    int _read;
    int _count;
    bool _primed;

    public AudioRing(int sampleRate, int targetLatencyMs = 40, int maxLatencyMs = 150, int primeMs = 30)
    {
        if (sampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        }
        // The target must not exceed the maximum, or the refill after an overflow would not fit
        // the ring. The prime must not exceed it either, or the queue could never prime.
        if (targetLatencyMs <= 0 || maxLatencyMs < targetLatencyMs || primeMs <= 0 || primeMs > maxLatencyMs)
        {
            throw new ArgumentException("Latencies must satisfy 0 < prime <= max and 0 < target <= max.");
        }
        SampleRate = sampleRate;
        TargetLatencySamples = sampleRate * targetLatencyMs / 1_000;
        MaxLatencySamples = sampleRate * maxLatencyMs / 1_000;
        PrimeSamples = sampleRate * primeMs / 1_000;
        // The ring holds exactly the maximum latency. At 48000 Hz the defaults give 7200 slots, a
        // 1920 target and a 1440 prime. The divisions truncate.
        _ring = new short[MaxLatencySamples];
    }

    public int SampleRate { get; }
    public int TargetLatencySamples { get; }
    public int MaxLatencySamples { get; }

    /// The queue has to reach this before the consumer is allowed to empty it, so the first frames out are not a
    /// gap the machine is still filling. Small on purpose: it is time added to every start.
    public int PrimeSamples { get; }

    public int Count { get { lock (_gate) { return _count; } } }

    public long Written { get; private set; }
    public long Delivered { get; private set; }

    /// Samples discarded because the machine ran ahead of the device.
    public long Dropped { get; private set; }

    /// Samples the device was handed silence for.
    public long SilenceFilled { get; private set; }
    public long Underruns { get; private set; }

    /// The largest sample magnitude handed to the device.
    public int Peak { get; private set; }

    /// Queues computed samples. A batch larger than the whole window keeps its newest samples, which are the ones
    /// describing now; a batch that would overflow evicts the queue's oldest. Evicted samples are dropped, counted, and
    /// never handed to the device.
    public void Write(ReadOnlySpan<short> samples)
    {
        lock (_gate)
        {
            // The whole queue and the batch's head are dropped, keeping the batch's newest
            // target-sized tail. With a 7200 ring, a 1920 target and an 8000 batch, 6080 are
            // skipped. Written still counts all 8000, so Written always equals Delivered + Dropped
            // + Count.
            if (samples.Length >= _ring.Length)
            {
                var skipped = samples.Length - TargetLatencySamples;
                Dropped += skipped + _count;
                Written += skipped;
                samples = samples[skipped..];
                _read = 0;
                _count = 0;
            }
            else if (_count + samples.Length > _ring.Length)
            {
                // The queue is trimmed so that after this write it holds max(target, batch). With
                // 7000 queued, a 500 batch and a 1920 target, 5580 are evicted, 1420 kept, and
                // 1920 end up queued.
                var keep = Math.Max(0, TargetLatencySamples - samples.Length);
                var evict = _count - keep;
                _read = (_read + evict) % _ring.Length;
                _count = keep;
                Dropped += evict;
            }
            // The second copy writes the wrapped remainder at the ring's start; it is empty when
            // nothing wraps.
            var write = (_read + _count) % _ring.Length;
            var first = Math.Min(samples.Length, _ring.Length - write);
            samples[..first].CopyTo(_ring.AsSpan(write));
            samples[first..].CopyTo(_ring);
            _count += samples.Length;
            Written += samples.Length;
        }
    }

    /// Fills the entire destination, silence for whatever the queue cannot cover. Returns the samples that were
    /// real, so a caller can tell a quiet machine from one it has stopped hearing from.
    public int Read(Span<short> destination)
    {
        lock (_gate)
        {
            // Nothing is handed out until the queue reaches the prime. An underrun clears this
            // flag, so each restart primes again.
            if (!_primed && _count >= PrimeSamples)
            {
                _primed = true;
            }
            // Reads before priming are all silence and do not count as underruns.
            var real = _primed ? Math.Min(destination.Length, _count) : 0;
            var first = Math.Min(real, _ring.Length - _read);
            _ring.AsSpan(_read, first).CopyTo(destination);
            _ring.AsSpan(0, real - first).CopyTo(destination[first..]);
            _read = (_read + real) % _ring.Length;
            _count -= real;
            Delivered += real;
            // Peak covers only real samples, never the padded silence.
            for (var i = 0; i < real; i++)
            {
                var magnitude = Math.Abs((int)destination[i]);
                if (magnitude > Peak)
                {
                    Peak = magnitude;
                }
            }
            if (real < destination.Length)
            {
                destination[real..].Clear();
                SilenceFilled += destination.Length - real;
                // An underrun is counted once per fall out of the primed state, while silence is
                // counted on every short read.
                if (_primed)
                {
                    _primed = false;
                    Underruns++;
                }
            }
            return real;
        }
    }

    public AudioRingStats Stats()
    {
        lock (_gate)
        {
            // Taken under the lock, so all the counters in one snapshot agree with each other.
            return new AudioRingStats(Written, Delivered, Dropped, SilenceFilled, Underruns, _count, Peak);
        }
    }
}

/// A snapshot of an `AudioRing`'s counters.
public readonly record struct AudioRingStats(
    long Written, long Delivered, long Dropped, long SilenceFilled, long Underruns, int Queued, int Peak);
