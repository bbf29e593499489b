// Stand-in: the board's audio codec plays what the program streams to it; the program is not run,
// so the codec's buffer stays empty and it reads out silence at its sample rate. The host sink
// that drains it (WaveOutAudioSink) is a stand-in for the Windows audio output.
using Sellaren.Core.Sound;

namespace Sellaren.Core.Boards.Pluto6.Audio;

/// <summary>The board's audio codec.</summary>
public sealed class PlutoAudioCodec
{
    private readonly Queue<short> _buffered = new();

    /// <summary>The rate the codec plays at.</summary>
    public int SampleRateHz => 32_000;

    /// <summary>Drops whatever is buffered, as after a rewind or a restore.</summary>
    public void DiscardBuffered()
    {
        lock (_buffered)
        {
            _buffered.Clear();
        }
    }

    /// <summary>Reads stereo samples; what the codec has not been given reads as silence.</summary>
    public int Read(Span<short> interleaved)
    {
        lock (_buffered)
        {
            for (var index = 0; index < interleaved.Length; index++)
            {
                interleaved[index] = _buffered.TryDequeue(out var sample) ? sample : (short)0;
            }
        }

        return interleaved.Length;
    }
}

/// <summary>
/// The host's audio output for one board: it drains the codec and the board's machine sounds at
/// the codec's rate while enabled, and writes a line to its log when it opens.
/// </summary>
public sealed class WaveOutAudioSink : IDisposable
{
    private const int PeriodMs = 20;
    private readonly PlutoAudioCodec _codec;
    private readonly MachineSoundMixer _mechanical;
    private readonly Timer _timer;
    private readonly short[] _frame;

    public WaveOutAudioSink(PlutoAudioCodec codec, MachineSoundMixer mechanical, string logPath, string note)
    {
        _codec = codec ?? throw new ArgumentNullException(nameof(codec));
        _mechanical = mechanical ?? throw new ArgumentNullException(nameof(mechanical));
        _frame = new short[codec.SampleRateHz * PeriodMs / 1000 * 2];
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logPath))!);
        File.AppendAllText(logPath, $"{DateTime.Now:O} sink opened at {codec.SampleRateHz} Hz, {note}{Environment.NewLine}");
        _timer = new Timer(_ => Drain(), null, PeriodMs, PeriodMs);
    }

    /// <summary>Whether the sink plays; a disabled sink leaves the codec's buffer alone.</summary>
    public bool Enabled { get; set; }

    /// <summary>The volume, 0 to 100.</summary>
    public int Volume { get; set; } = 100;

    private void Drain()
    {
        if (!Enabled)
        {
            return;
        }

        lock (_frame)
        {
            _codec.Read(_frame);
            _mechanical.MixInto(_frame);
        }
    }

    public void Dispose() => _timer.Dispose();
}
