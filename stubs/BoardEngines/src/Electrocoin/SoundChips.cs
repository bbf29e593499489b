// Stand-in: an Electrocoin board's sound hardware - the sound board's own CPU and its command
// latch, the club boards' OKI MSM6295 sample chip - and the desktop device they play through are
// an engine and a host this project does not rebuild. These keep what the game and the cabinet set
// on them (the latch, the samples started, the enables) and produce silence at their sample rate.
namespace Sellaren.Core.Boards.Electrocoin.Scheduling;

/// <summary>The sound board: its ROM and the command latch the game writes.</summary>
public sealed class SoundBoard(byte[] rom)
{
    public byte[] Rom { get; } = rom ?? throw new ArgumentNullException(nameof(rom));

    /// <summary>The rate the board's output is played at.</summary>
    public int OutputRate { get; set; } = 22_050;

    /// <summary>Whether reading the latch back clears it.</summary>
    public bool LatchReadClears { get; set; } = true;

    /// <summary>Called with the port and value of each command the game writes.</summary>
    public Action<byte, byte>? CommandWritten { get; set; }

    /// <summary>The command latch.</summary>
    public byte Latch { get; private set; }

    /// <summary>The game writes a command.</summary>
    public void Write(byte port, byte value)
    {
        Latch = value;
        CommandWritten?.Invoke(port, value);
    }

    /// <summary>The sound CPU reads the latch.</summary>
    public byte Read()
    {
        byte value = Latch;
        if (LatchReadClears) Latch = 0;
        return value;
    }
}

/// <summary>The OKI MSM6295 sample chip of the club boards.</summary>
public sealed class Msm6295Device(byte[] rom, int sampleRate, int? playbackRate)
{
    public byte[] Rom { get; } = rom ?? throw new ArgumentNullException(nameof(rom));
    public int SampleRate { get; } = sampleRate;
    public int PlaybackRate { get; } = playbackRate ?? 8000;
    public bool RealTimePlayback { get; set; }
    public bool AudioEnabled { get; set; } = true;
    public long PlaysStarted { get; private set; }
    public int LastStartedSample { get; private set; } = -1;
    public bool AnyChannelActive => false;
    public long QueuedSamples => 0;
    public long Underflows { get; private set; }
    public long LatencyDrops { get; private set; }

    /// <summary>Called with the sample and channel of each play started.</summary>
    public Action<int, int>? PlayObserver { get; set; }

    /// <summary>Starts a sample on a channel. The stand-in plays nothing, so the channel is free again at once.</summary>
    public void Play(int sample, int channel)
    {
        PlaysStarted++;
        LastStartedSample = sample;
        PlayObserver?.Invoke(sample, channel);
    }

    /// <summary>Asks the output to catch up with emulated time after a turbo run.</summary>
    public void RequestResync() => Underflows = 0;
}

/// <summary>
/// The desktop output the board's sound sources play through. It holds the sources it mixes and
/// whether sound is on; with no audio device to open, it plays nothing.
/// </summary>
public sealed class AudioOutput : IDisposable
{
    private readonly List<object> _sources = [];

    public AudioOutput(SoundBoard? soundBoard, object? machineSounds, Msm6295Device? oki, object? preEmpuSound)
        => AddNode(soundBoard, machineSounds, oki, preEmpuSound);

    public bool Enabled { get; set; } = true;
    public bool Started { get; private set; }
    public IReadOnlyList<object> Sources => _sources;

    /// <summary>Mixes another machine's sources into this output.</summary>
    public void AddNode(SoundBoard? soundBoard, object? machineSounds, Msm6295Device? oki, object? preEmpuSound = null)
    {
        foreach (var source in new[] { soundBoard, machineSounds, oki, preEmpuSound })
            if (source is not null) _sources.Add(source);
    }

    public void Start() => Started = true;

    public void Dispose()
    {
        Started = false;
        _sources.Clear();
    }
}
