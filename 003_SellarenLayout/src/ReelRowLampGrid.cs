using System.Text.Json.Serialization;

namespace Sellaren.Layout;

/// <summary>The shape of a reel-row lamp grid and the lamps of its cells after the first.</summary>
public sealed record ReelRowLampGrid
{
    public const int MaximumSide = 3;
    public const int MaximumCells = 6;

    /// <summary>
    /// An unset grid defaults to 1 by 1.
    /// </summary>
    private readonly int _columns = 1;
    private readonly int _rows = 1;

    public int Columns
    {
        get => _columns;
        // Out-of-range values such as 0 or 5 become 1 or 3 instead of being rejected.
        init => _columns = Math.Clamp(value, 1, MaximumSide);
    }

    public int Rows
    {
        get => _rows;
        init => _rows = Math.Clamp(value, 1, MaximumSide);
    }

    public IReadOnlyList<LampBinding>? OtherCells { get; init; }

    /// <summary>The rows actually drawn, cut back so the grid holds no more than <see cref="MaximumCells"/>.</summary>
    [JsonIgnore]
    public int DrawnRows => Columns * Rows <= MaximumCells ? Rows : MaximumCells / Columns;

    /// <summary>
    /// A 3 by 3 grid exceeds six cells, so DrawnRows is 6 / 3 = 2 and CellCount is 6. A 2 by 3 grid
    /// stays whole.
    /// </summary>
    [JsonIgnore]
    public int CellCount => Columns * DrawnRows;

    /// <summary>The grid shapes on offer, as (columns, rows).</summary>
    public static IReadOnlyList<(int Columns, int Rows)> Shapes { get; } =
        [(2, 1), (3, 1), (1, 2), (2, 2), (3, 2), (1, 3), (2, 3)];
}
