namespace Sellaren.Core.Boards.Pluto6;

/// <summary>A named input that goes down or up when the board clock reaches <paramref name="Cycle"/>.</summary>
/// <param name="Cycle">The board cycle the edge lands on.</param>
/// <param name="Name">The input's catalogue name.</param>
/// <param name="Down">True for a press, false for a release.</param>
public sealed record ScheduledInputEvent(long Cycle, string Name, bool Down);
