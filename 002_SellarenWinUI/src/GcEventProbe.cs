using System.Collections.Concurrent;
using System.Diagnostics.Tracing;

namespace Sellaren.WinUI;

/// <summary>
/// Records generation, reason, type and pause time for every GC the .NET runtime runs in this
/// process. The CLR publishes its events through the provider Microsoft-Windows-DotNETRuntime:
/// "GCSuspendEEBegin" when the execution engine is suspended, "GCStart" with the collection's
/// details, and "GCRestartEEEnd" when the engine resumes. An EventListener sees them as they are
/// written, on the thread that wrote them.
///
/// Enqueue-only on the writing thread: completed observations go into a concurrent queue that
/// the consumer drains through <see cref="TryDequeue"/>.
/// </summary>
internal sealed class GcEventProbe : EventListener
{
    private const int GcKeyword = 1;

    public bool TryDequeue(out GcObservation observation)
        => _observations.TryDequeue(out observation);

    protected override void OnEventSourceCreated(EventSource eventSource)
    {
        // GC events are off unless someone asks: keyword 0x1 is the runtime's GC keyword.
        if (eventSource.Name == "Microsoft-Windows-DotNETRuntime")
            EnableEvents(eventSource, EventLevel.Informational, (EventKeywords)GcKeyword);
    }

    // Runs on whichever thread wrote the event; only the concurrent queue is shared with the
    // consumer.
    protected override void OnEventWritten(EventWrittenEventArgs e)
    {
        var name = e.EventName;
        if (name is null || e.Payload is null || e.PayloadNames is null) return;

        // Prefix matching also accepts versioned event names such as "GCStart_V2".
        if (name.StartsWith("GCSuspendEEBegin", StringComparison.Ordinal))
        {
            _suspendStartTimestamp = global::System.Diagnostics.Stopwatch.GetTimestamp();
            return;
        }

        if (name.StartsWith("GCStart", StringComparison.Ordinal))
        {
            // A missing or non-numeric field reads as -1. A Depth of -1 leaves the slot empty, so
            // the next restart records nothing.
            _generation = PayloadInt(e, "Depth");
            _reason = ReasonName(PayloadInt(e, "Reason"));
            _type = TypeName(PayloadInt(e, "Type"));
            return;
        }

        // A restart with no pending GCStart records nothing.
        if (name.StartsWith("GCRestartEEEnd", StringComparison.Ordinal) && _generation >= 0)
        {
            // GCRestartEEEnd is the EE resuming after the collection it followed - the suspend
            // ended at this instant, which is the "stopped the process" duration this models.
            var pauseMs = _suspendStartTimestamp == 0
                ? 0.0
                : (global::System.Diagnostics.Stopwatch.GetTimestamp() - _suspendStartTimestamp) * 1000.0 / global::System.Diagnostics.Stopwatch.Frequency;
            _observations.Enqueue(new GcObservation(_generation, _reason, _type, pauseMs));
            // Clearing both keeps a later restart from reusing this collection's details or start
            // time.
            _generation = -1;
            _suspendStartTimestamp = 0;
            // Bounded: an undrained queue shouldn't grow without limit.
            while (_observations.Count > 256 && _observations.TryDequeue(out _)) { }
        }
    }

    private static int PayloadInt(EventWrittenEventArgs e, string field)
    {
        var i = e.PayloadNames!.IndexOf(field);
        return i < 0 || e.Payload![i] is not IConvertible c ? -1 : Convert.ToInt32(c);
    }

    // The runtime's GC reason codes.
    private static string ReasonName(int reason) => reason switch
    {
        0 => "AllocSmall",
        1 => "Induced",
        2 => "LowMemory",
        3 => "Empty",
        4 => "AllocLarge",
        5 => "OutOfSpaceSOH",
        6 => "OutOfSpaceLOH",
        7 => "InducedNotForced",
        8 => "Internal",
        9 => "InducedLowMemory",
        10 => "InducedCompacting",
        _ => $"Reason{reason}",
    };

    private static string TypeName(int type) => type switch
    {
        0 => "Blocking",
        1 => "Background",
        2 => "BlockingDuringBackground",
        _ => $"Type{type}",
    };

    private readonly ConcurrentQueue<GcObservation> _observations = new();

    /// <summary>
    /// Zero means no suspend has been seen since the last recorded collection.
    /// </summary>
    private long _suspendStartTimestamp;

    // The in-flight GC's details: "GCStart" always precedes its matching "GCRestartEEEnd", so
    // this is a one-GC-at-a-time slot, not a stack.
    private int _generation = -1;

    private string _reason = "?";

    private string _type = "?";

    // One completed collection: generation, reason, type and suspension time in milliseconds.
    internal readonly record struct GcObservation(int Generation, string Reason, string Type, double PauseMs);
}
