using System.Globalization;

namespace Sellaren.Core.Diagnostics;

/// <summary>
/// A log of the machine loop's stalls: a pass or a frame publish that took
/// longer than a frame should, with how much machine time the pass covered,
/// so a stutter can be traced to its cause. Notes of the loop's own go in
/// between. A log that cannot be written is dropped, never thrown.
/// </summary>
public sealed class PacingStallLog
{
    /// <summary>A pass or publish slower than this, in milliseconds, is a stall.</summary>
    public const double StallMs = 50;

    private readonly object _gate = new();
    private readonly string _path;
    private readonly long _clockHz;
    private long _lastCycles = -1;
    private bool _broken;

    /// <param name="path">The log file; it is appended to.</param>
    /// <param name="header">What the loop is, written at the top of this run's lines.</param>
    /// <param name="clockHz">The machine's clock, to turn cycles into machine time.</param>
    public PacingStallLog(string path, string header, long clockHz)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
        _clockHz = clockHz;
        Write($"--- {DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} {header}");
    }

    /// <summary>A line of the loop's own.</summary>
    public void Note(string line) => Write(line);

    /// <summary>One pass of the loop: how long it took, the audio state, and the master's cycle count after it.</summary>
    public void NotePass(double passMs, int audioQueuedMs, int underruns, int dropped, long cycles)
    {
        long ranCycles;
        lock (_gate)
        {
            ranCycles = _lastCycles < 0 ? 0 : cycles - _lastCycles;
            _lastCycles = cycles;
        }
        if (passMs < StallMs)
        {
            return;
        }
        var machineMs = _clockHz > 0 ? ranCycles * 1000.0 / _clockHz : 0;
        Write(string.Create(CultureInfo.InvariantCulture,
            $"stall: pass {passMs:0.0} ms for {machineMs:0.0} ms of machine time (cycle {cycles}); audio queued {audioQueuedMs} ms, underruns {underruns}, dropped {dropped}"));
    }

    /// <summary>One frame published: how long it took and what it allocated.</summary>
    public void NotePublish(double publishMs, long allocatedBytes)
    {
        if (publishMs < StallMs)
        {
            return;
        }
        Write(string.Create(CultureInfo.InvariantCulture,
            $"stall: publish {publishMs:0.0} ms, {allocatedBytes} bytes allocated"));
    }

    private void Write(string line)
    {
        lock (_gate)
        {
            if (_broken)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                File.AppendAllText(_path, DateTime.Now.ToString("HH:mm:ss.fff ", CultureInfo.InvariantCulture) + line + Environment.NewLine);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _broken = true;
            }
        }
    }
}
