namespace Sellaren.Core.Sound;

/// <summary>
/// Mixes a cabinet's mechanical noises (coin drops, hopper clinks, reel and
/// motor loops) into the host's audio output: one-shots play once, loops run
/// until stopped, all at one volume and sample rate, and a kind that is
/// switched off is never started.
/// </summary>
public sealed class MachineSoundMixer
{
    private const MachineSoundKinds AllKinds = MachineSoundKinds.CoinIn | MachineSoundKinds.CoinRejected
        | MachineSoundKinds.HopperMotor | MachineSoundKinds.HopperCoin | MachineSoundKinds.PayoutHopper
        | MachineSoundKinds.ReelSpin | MachineSoundKinds.Meter;

    private readonly object _gate = new();
    private readonly List<Voice> _oneShots = new();
    private readonly Dictionary<object, Voice> _loops = new();

    /// <param name="sampleRate">The output rate, in samples a second; the samples played are at this rate.</param>
    /// <param name="channels">The output channels; a mono sample is played on each.</param>
    /// <param name="volume">The output gain, 0 to 1.</param>
    /// <param name="enabled">Whether anything is heard.</param>
    public MachineSoundMixer(int sampleRate, int channels, float volume, bool enabled)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(sampleRate, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(channels, 1);
        SampleRate = sampleRate;
        Channels = channels;
        Volume = volume;
        Enabled = enabled;
    }

    /// <summary>The output rate, in samples a second.</summary>
    public int SampleRate { get; }

    /// <summary>The output channels.</summary>
    public int Channels { get; }

    /// <summary>The output gain, 0 to 1.</summary>
    public float Volume { get; set; }

    /// <summary>Whether anything is heard; while off, buffers are left silent.</summary>
    public bool Enabled { get; set; }

    /// <summary>The kinds of noise that may start.</summary>
    public MachineSoundKinds EnabledKinds { get; set; } = AllKinds;

    /// <summary>How many sounds have been started.</summary>
    public long VoicesStarted { get; private set; }

    /// <summary>How many output buffers had sound mixed in.</summary>
    public long BuffersMixed { get; private set; }

    /// <summary>How many output buffers were left silent because the mixer was off.</summary>
    public long BuffersSuppressed { get; private set; }

    /// <summary>Whether a kind of noise may start: every one of its flags is enabled.</summary>
    public bool IsKindEnabled(MachineSoundKinds kind) => (EnabledKinds & kind) == kind;

    /// <summary>Plays a sample once.</summary>
    public void PlayOneShot(short[] sample)
    {
        ArgumentNullException.ThrowIfNull(sample);
        if (sample.Length == 0)
        {
            return;
        }
        lock (_gate)
        {
            _oneShots.Add(new Voice(sample));
            VoicesStarted++;
        }
    }

    /// <summary>Loops a sample under a key until the key is stopped; a key already looping keeps its place.</summary>
    public void StartLoop(object key, short[]? sample)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (sample is not { Length: > 0 })
        {
            return;
        }
        lock (_gate)
        {
            if (_loops.TryGetValue(key, out var running) && ReferenceEquals(running.Sample, sample))
            {
                return;
            }
            _loops[key] = new Voice(sample);
            VoicesStarted++;
        }
    }

    /// <summary>Stops the loop under a key, if one runs.</summary>
    public void StopLoop(object key)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (_gate)
        {
            _loops.Remove(key);
        }
    }

    /// <summary>Stops every sound at once.</summary>
    public void StopAll()
    {
        lock (_gate)
        {
            _oneShots.Clear();
            _loops.Clear();
        }
    }

    /// <summary>
    /// Adds the next stretch of every playing sound to an interleaved 16-bit
    /// buffer of <see cref="Channels"/> channels, clipping at full scale. The
    /// sounds move on whether or not the mixer is heard.
    /// </summary>
    public void MixInto(Span<short> interleaved)
    {
        var frames = interleaved.Length / Channels;
        lock (_gate)
        {
            var audible = Enabled && Volume > 0f;
            var any = _oneShots.Count > 0 || _loops.Count > 0;
            for (var i = _oneShots.Count - 1; i >= 0; i--)
            {
                if (!_oneShots[i].Mix(interleaved, frames, Channels, audible ? Volume : 0f, loop: false))
                {
                    _oneShots.RemoveAt(i);
                }
            }
            foreach (var voice in _loops.Values)
            {
                voice.Mix(interleaved, frames, Channels, audible ? Volume : 0f, loop: true);
            }
            if (any)
            {
                if (audible)
                {
                    BuffersMixed++;
                }
                else
                {
                    BuffersSuppressed++;
                }
            }
        }
    }

    private sealed class Voice(short[] sample)
    {
        private int _position;

        public short[] Sample { get; } = sample;

        /// <summary>Mixes up to <paramref name="frames"/> frames in; false once a one-shot has run out.</summary>
        public bool Mix(Span<short> output, int frames, int channels, float gain, bool loop)
        {
            for (var frame = 0; frame < frames; frame++)
            {
                if (_position >= Sample.Length)
                {
                    if (!loop)
                    {
                        return false;
                    }
                    _position = 0;
                }
                var value = Sample[_position++] * gain;
                for (var channel = 0; channel < channels; channel++)
                {
                    var at = frame * channels + channel;
                    output[at] = (short)Math.Clamp(output[at] + value, short.MinValue, short.MaxValue);
                }
            }
            return _position < Sample.Length || loop;
        }
    }
}
