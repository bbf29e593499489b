using System;
using System.Threading;

namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

/// <summary>Where the Pluto6 engine's components send their log lines. Null — which is the default —
/// writes nothing and costs a branch.</summary>
public static class Pluto6EngineLogs
{
    private static IPluto6EngineLog _current = NullPluto6EngineLog.Instance;
    /// <summary>
    /// Null is replaced by the null log, so Current never returns null. The volatile read and write
    /// let a log set on one thread be seen by others without a lock.
    /// </summary>
    public static IPluto6EngineLog Current { get => Volatile.Read(in _current); set => Volatile.Write(ref _current, value ?? NullPluto6EngineLog.Instance); }
}

public sealed class NullPluto6EngineLog : IPluto6EngineLog
{
    /// <summary>
    /// The private constructor makes Instance the only null log.
    /// </summary>
    private NullPluto6EngineLog() { }
    public static NullPluto6EngineLog Instance { get; } = new();
    public bool IsEnabled(Pluto6LogChannel channel) => false;
    public void Write(Pluto6LogChannel channel, string text) { }
    public void ReportFailure(string source, Exception exception, string? message = null, bool? terminating = null) { }
    public void SetEngine(string? engineName) { }
}
