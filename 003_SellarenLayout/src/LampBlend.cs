namespace Sellaren.Layout;

/// <summary>
/// One non-chaser light on a physical lamp frame.
/// </summary>
public sealed record LampBlend
{
    /// <summary>Logical lamp whose light is blended.</summary>
    public LampBinding Lamp { get; init; } = new LampBinding(0, 0);

    /// <summary>Sampled colour shown while the light is on.</summary>
    public string LitColour { get; init; }
}
