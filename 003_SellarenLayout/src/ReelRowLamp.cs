using System.Text.Json.Serialization;

namespace Sellaren.Layout;

/// <summary>A lamp placed on a reel row, optionally coloured, blended or laid out as a small grid.</summary>
public sealed record ReelRowLamp
{
    public double Position { get; init; }

    public LampBinding Lamp { get; init; } = new LampBinding(0, 0);

    public string? LitColour { get; init; }

    public IReadOnlyList<LampBlend>? Blend { get; init; }

    public ReelRowLampGrid? Grid { get; init; }

    /// <summary>No colour, no blend and no grid.</summary>
    [JsonIgnore]
    public bool IsPlain => LitColour is null && Blend is not { Count: > 0 } && Grid is null;

    /// <summary>
    /// The lamp of every drawn grid cell, the first being <see cref="Lamp"/>; unbound cells come back
    /// <see langword="null"/>. Empty when there is no grid.
    /// </summary>
    public IReadOnlyList<LampBinding?> GridCellLamps()
    {
        var grid = Grid;
        if (grid is null) return Array.Empty<LampBinding>();

        var cells = new LampBinding?[grid.CellCount];
        // CellCount is always at least 1, so cell 0 always exists.
        cells[0] = IsUnbound(Lamp) ? null : Lamp;

        var others = grid.OtherCells ?? Array.Empty<LampBinding>();

        for (var i = 1; i < cells.Length; i++)
        {
            // A short OtherCells list leaves the remaining cells null, and entries beyond the grid
            // are ignored.
            var lamp = i - 1 < others.Count ? others[i - 1] : null;
            cells[i] = IsUnbound(lamp) ? null : lamp;
        }

        return cells;
    }

    /// <summary>
    /// Only an empty Name marks a binding unbound, and a null Name does not.
    /// </summary>
    private static bool IsUnbound(LampBinding? lamp)
        => lamp is null || lamp.Name is { Length: 0 };
}
