namespace Sellaren.Layout.Editing;

/// <summary>
/// The few knobs the teaching loop shows an artist: how different the two
/// pictures must be before a pixel counts as lit, and how the mask is softened.
/// </summary>
public sealed record LitMaskSettings
{
    /// <summary>ManaVerse masks at a fixed 32 (ADR-025 U7); the knob is ours, the meaning is the same.</summary>
    public const int DefaultThreshold = 32;

    /// <summary>Three pixels of transition — a lamp bleeds; ManaVerse's hard cutout leaves a ragged halo.</summary>
    public const int DefaultFeather = 3;

    /// <summary>Higher treats notabox's own glow as part of the picture. Above this it misses the quiet edge of the lamp.</summary>
    public const int MaximumThreshold = 160;

    /// <summary>Past this the lamp's edge washes out and the lens bleeds into the board.</summary>
    public const int MaximumFeather = 24;

    /// <summary>
    /// One shared instance. Every property is init-only, so it cannot be altered after
    /// construction, and a change is made with `with` on a copy.
    /// </summary>
    public static LitMaskSettings Default { get; } = new();

    public int Threshold { get; init; } = DefaultThreshold;

    public int Feather { get; init; } = DefaultFeather;

    /// <summary>Lamps smaller than this stay as they are — the vertex light at a corner, a frame artefact.</summary>
    public int SpeckPixels { get; init; } = -1;

    /// <summary>
    /// A Threshold of 0 or below becomes 1, and 200 becomes 160. Threshold itself keeps what was
    /// typed.
    /// </summary>
    public int ClampedThreshold => Math.Clamp(Threshold, 1, MaximumThreshold);

    /// <summary>
    /// A Feather of −2 becomes 0, and 30 becomes 24.
    /// </summary>
    public int ClampedFeather => Math.Clamp(Feather, 0, MaximumFeather);
}
