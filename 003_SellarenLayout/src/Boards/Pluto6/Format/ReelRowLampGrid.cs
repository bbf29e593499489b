using System.Text.Json.Serialization;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// A grid of lamps over a reel row's border, replacing the single bulb at the same position.
///
/// <para>
/// A grid's cells hold bitmaps the same as a lamp's flat list does. Most lamps have no
/// grid at all.
/// </para>
/// </summary>
public sealed record ReelRowLampGrid
{
    /// <summary>
    /// How many cells across. Clamped to at least one, and at most <see cref="MaximumDimension"/>.
    /// </summary>
    public int Columns
    {
        get => _columns;
        // Values outside 1..3 are clamped, not rejected, so a file saying 0 or 9 reads as 1 or 3.
        init => _columns = Math.Clamp(value, 1, MaximumDimension);
    }
    /// <summary>
    /// The initialiser supplies 1 when the property is absent, since the clamping init then never
    /// runs.
    /// </summary>
    private readonly int _columns = 1;

    /// <summary>How many cells down. Clamped to at least one, and at most <see cref="MaximumDimension"/>.</summary>
    public int Rows
    {
        get => _rows;
        init => _rows = Math.Clamp(value, 1, MaximumDimension);
    }
    private readonly int _rows = 1;

    /// <summary>
    /// The widest and the tallest the matrix may be.
    /// </summary>
    public const int MaximumDimension = 3;

    /// <summary>
    /// The asset IDs of every cell but the first, which is the owning lamp's own list.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? OtherCells { get; init; }
}
