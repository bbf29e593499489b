using System.Diagnostics;

namespace Sellaren.WinUI;

/// <summary>
/// The steps start-up has passed through, each with the time it began, so a start that hangs or
/// dies can say where it was. The watchdog in <see cref="CrashBreadcrumb"/> reads it until the
/// main window's first frame is drawn.
/// </summary>
internal sealed class StartupTimeline
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly List<(string Step, long AtMs)> _steps = new();
    private readonly object _lock = new();
    private volatile bool _firstFrameDrawn;

    /// <summary>The timeline of this process.</summary>
    public static StartupTimeline Process { get; } = new();

    /// <summary>The step start-up is in now; null before the first mark.</summary>
    public string? CurrentStep
    {
        get
        {
            lock (_lock) return _steps.Count == 0 ? null : _steps[^1].Step;
        }
    }

    /// <summary>True once the main window has drawn its first frame.</summary>
    public bool FirstFrameDrawn => _firstFrameDrawn;

    /// <summary>Records that start-up has entered <paramref name="step"/>.</summary>
    public void Mark(string step)
    {
        lock (_lock) _steps.Add((step, _clock.ElapsedMilliseconds));
    }

    /// <summary>Records that the first frame is drawn; start-up is over from here on.</summary>
    public void MarkFirstFrame()
    {
        Mark("first frame drawn");
        _firstFrameDrawn = true;
    }

    /// <summary>One line of every step with the time it began: "Start-up steps: application at 0 ms, ...".</summary>
    public string Summary()
    {
        lock (_lock)
        {
            return "Start-up steps: "
                + (_steps.Count == 0 ? "none" : string.Join(", ", _steps.Select(s => $"{s.Step} at {s.AtMs} ms")))
                + $"; {_clock.ElapsedMilliseconds} ms since start.";
        }
    }
}
