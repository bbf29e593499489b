/*
 * Groups the lamp bindings for a Flat Top cabinet's nudge buttons and offers a shared preset.
 */
namespace Sellaren.Layout;

/// <summary>The lamps driven by a Flat Top cabinet's nudge buttons.</summary>
public sealed record FlatTopNudgeLamps
{
    public LampBinding NudgeNow { get; init; }

    public LampBinding One { get; init; }

    public LampBinding Two { get; init; }

    public LampBinding Three { get; init; }

    /// <summary>
    /// Nullable, and the preset leaves it null.
    /// </summary>
    public LampBinding? TakeNudges { get; init; }

    /// <summary>
    /// Built once and shared. Init-only properties mean variants come from a with expression.
    /// </summary>
    public static FlatTopNudgeLamps Default { get; } = new()
    {
        NudgeNow = new LampBinding(20, 4),
        One = new LampBinding(17, 5),
        Two = new LampBinding(18, 5),
        Three = new LampBinding(19, 5),
        TakeNudges = null,
    };
}
