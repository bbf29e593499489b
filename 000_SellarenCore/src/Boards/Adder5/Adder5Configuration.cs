using Sellaren.Core.Boards.Scorpion5;

namespace Sellaren.Core.Boards.Adder5;

/// <summary>What an Adder 5 is built with: its Scorpion 5 main board and how each of its two screens is turned.</summary>
public sealed record Adder5Configuration
{
    /// <summary>Where the Adder 5's clock starts: a fixed moment, so a session replays alike.</summary>
    public static DateTime ClockStart { get; } = new(2010, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public required Scorpion5Configuration Main { get; init; }

    /// <summary>Each screen's orientation, 0 to 3 (quarter turns).</summary>
    public int Screen1Orientation { get; init; }
    public int Screen2Orientation { get; init; }
}
