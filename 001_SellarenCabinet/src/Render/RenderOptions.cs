namespace Sellaren.Cabinet.Render;

/// <summary>What one render is asked for - how big, and which skin's names the label layout resolves by.</summary>
public sealed record RenderOptions
{
    /// <summary>
    /// Scale is 1 unless an initializer sets it.
    /// </summary>
    public RenderOptions() { Scale = 1.0; }

    public double Scale { get; init; }

    public string? SkinId { get; init; }

    public bool Detent { get; init; }
}
