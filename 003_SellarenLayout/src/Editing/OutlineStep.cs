namespace Sellaren.Layout.Editing;

/// <summary>What one input did to an outline being drawn. <see cref="Idle"/> is <see cref="None"/>,
/// <see cref="NotClosed"/> is <see cref="NeedsMorePoints"/> and <see cref="Cancelled"/> is <see cref="Emptied"/>.</summary>
public enum OutlineStep
{
    /// <summary>Nothing changed.</summary>
    None,
    Started,
    PointAdded,
    /// <summary>A freehand stroke grew.</summary>
    Drawing,
    Moved,
    StrokeEnded,
    /// <summary>Finishing needs at least three points.</summary>
    NeedsMorePoints,
    PointRemoved,
    /// <summary>The last point was removed.</summary>
    Emptied,
    /// <summary>The outline is finished.</summary>
    Closed,
    Idle = None,
    NotClosed = NeedsMorePoints,
    Cancelled = Emptied,
}
