using System.Text.Json.Serialization;

namespace Sellaren.Layout;

/// <summary>
/// A mechanical reel: a strip of symbol art scrolled through a viewport by the device's
/// reel positions.
/// </summary>
public sealed record ReelElement : LayoutElement
{
    /// <summary>
    /// Which entry of the device's reel array this element presents. Required: a device
    /// drives several reels, so it cannot be defaulted.
    /// </summary>
    public required int ReelIndex { get; init; }

    /// <summary>
    /// The reel declaration this element animates, by label. A label, never a resource
    /// path.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reel { get; init; }

    /// <summary>
    /// How many symbol windows the viewport shows at once.
    /// </summary>
    public double SymbolsInView { get; init; } = 4;

    /// <summary>
    /// Offset of the strip within the viewport, in cells, fraction included.
    /// </summary>
    public double SymbolOffset { get; init; }

    /// <summary>
    /// The strip turns the other way.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Reversed { get; init; }

    /// <summary>
    /// Which way this reel's motion turns the art.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ReelOrientation Orientation { get; init; }

    /// <summary>
    /// How the reel is drawn.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ReelStyle Style { get; init; }

    /// <summary>
    /// The disc image of this reel, if any.
    /// </summary>
    public string? DiscImage { get; init; }

    /// <summary>
    /// Where the disc's printed pointer sits on its face, in degrees.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double DiscPointerDegrees { get; init; }

    /// <summary>
    /// The disc turns anticlockwise.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool DiscAnticlockwise { get; init; }

    /// <summary>
    /// How the art meets the viewport's width.
    /// </summary>
    public ReelSymbolFit SymbolFit { get; init; } = ReelSymbolFit.Fit;

    /// <summary>
    /// The bulbs at the reel's rows, one per half-cell row, indexed from the top; a null
    /// entry is a row without a bulb.
    /// </summary>
    public IReadOnlyList<LampBinding?>? RowLamps { get; init; }

    /// <summary>
    /// The bulbs at the reel's rows, each at its own position in cells about the middle.
    /// Left null, the ring is what <see cref="RowLamps"/> says.
    /// </summary>
    public IReadOnlyList<ReelRowLamp>? RowLights { get; init; }

    /// <summary>
    /// The bulb grid a disc's row lamps are laid out in, where one is chosen.
    /// </summary>
    public ReelRowLampGrid? Rows { get; init; }

    /// <summary>
    /// Where the effective ring's bulbs sit, in cells about the middle: the extent of
    /// <see cref="RowLights"/> where set, else that of <see cref="RowLamps"/>. Null when
    /// nothing is to be drawn.
    /// </summary>
    [JsonIgnore]
    public (double First, double Last)? RowLampSpan =>
        RowLights is { Count: > 0 } lit
            ? (lit.Min(l => l.Position), lit.Max(l => l.Position))
            : RowLights == null && RowLamps is { Count: > 0 } half
                ? (-(half.Count - 1) / 2.0, (half.Count - 1) / 2.0)
                : null;

    /// <summary>
    /// A copy drawing the given ring. Where every bulb of the ring sits on a half-cell
    /// position of one parity, the ring is stored as <see cref="RowLamps"/> (unchanged if
    /// it already reads so); otherwise as <see cref="RowLights"/>. An empty ring clears both.
    /// </summary>
    public ReelElement WithRowLamps(IReadOnlyList<ReelRowLamp> lamps) =>
        lamps is not { Count: > 0 }
            ? this with { RowLamps = null, RowLights = null }
            : PositionalRows(lamps, RowLights is not null ? 0 : RowLamps?.Count ?? 0) is { } rows
                ? RowLights is null && RowLamps is { } prior && prior.SequenceEqual(rows)
                    ? this
                    : this with { RowLamps = rows, RowLights = null }
                : this with { RowLamps = null, RowLights = lamps.ToArray() };

    /// <summary>
    /// The half-cell row array whose effective ring is identical to the given one, or
    /// null when it cannot be expressed so. The array's length is the wider of what the
    /// ring needs and what <paramref name="currentCount"/> already holds, where both have
    /// the same parity.
    /// </summary>
    private static LampBinding?[]? PositionalRows(
        IReadOnlyList<ReelRowLamp> lamps, int currentCount)
    {
        var extent = 0d;
        // -1 means no bulb has been seen yet, 1 means whole-cell positions and 0 means half-cell
        // positions.
        var parity = -1;
        foreach (var lamp in lamps)
        {
            // Only plain bulbs at finite positions can be turned into row entries; anything else
            // keeps the positioned form.
            if (!lamp.IsPlain || !double.IsFinite(lamp.Position))
            {
                return null;
            }

            // Doubling maps half-cell positions onto integers, so 1.5 passes as 3 while 0.25
            // becomes 0.5 and is refused.
            var doubled = lamp.Position * 2;
            if (doubled != Math.Round(doubled))
            {
                // Not on a half-cell position.
                return null;
            }

            // A bulb whose doubled position is even sits on a whole cell. Rows of one array share
            // a centre, so whole and half-cell bulbs cannot share one array.
            var whole = (int)Math.Abs(doubled) % 2 == 0;
            if (parity >= 0 && parity != (whole ? 1 : 0))
            {
                return null;
            }

            parity = whole ? 1 : 0;
            extent = Math.Max(extent, Math.Abs(lamp.Position));
        }

        // The array holds both outermost positions. With extent 1.5 the length is 4; with extent 2
        // it is 5. Whole-cell rings always give odd lengths and half-cell rings even ones.
        var length = (int)(extent * 2) + 1;
        // Keeping the existing length when it is at least as long and has the same parity lets a
        // ring read back from these rows map onto identical rows. A length of the other parity
        // would move the centre by half a cell.
        if (currentCount >= length && currentCount % 2 == length % 2)
        {
            length = currentCount;
        }

        var rows = new LampBinding?[length];
        foreach (var lamp in lamps)
        {
            // This centres the array on position zero. With length 4, position -1.5 goes to index
            // 0 and 1.5 to index 3. Rounding absorbs floating error, and the index stays in range
            // because no position exceeds the extent.
            var index = (int)Math.Round(lamp.Position + (length - 1) / 2.0);
            // Duplicate positions cannot share a row, so the ring stays positioned.
            if (rows[index] is not null)
            {
                return null; // Two bulbs at one row.
            }

            rows[index] = lamp.Lamp;
        }

        return rows;
    }

    /// <summary>
    /// The ring a reader acts on, whichever representation the element declared it in: the
    /// positioned <see cref="RowLights"/> where set, else the <see cref="RowLamps"/> rows
    /// at their half-cell positions, null entries dropped. Never null.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<ReelRowLamp> EffectiveRowLamps => RowLights ?? LegacyRowLamps();

    private IReadOnlyList<ReelRowLamp> LegacyRowLamps()
    {
        var half = RowLamps;
        if (half is not { Count: > 0 })
        {
            // An empty list rather than null keeps EffectiveRowLamps never null.
            return [];
        }

        var ring = new List<ReelRowLamp>(half.Count);
        for (var i = 0; i < half.Count; i++)
        {
            // Null rows are dropped, so trailing empty rows leave no trace in the ring.
            // PositionalRows recovers them through its current count.
            if (half[i] is { } lamp)
            {
                // Row i sits i minus half of (count - 1) cells from the middle. Five rows give -2
                // to 2; four give -1.5 to 1.5.
                ring.Add(new ReelRowLamp { Position = i - (half.Count - 1) / 2.0, Lamp = lamp });
            }
        }

        return ring;
    }

    /// <summary>
    /// Themed symbol art, by symbol index.
    /// </summary>
    public IReadOnlyDictionary<int, string>? SymbolTheme { get; init; }

    /// <summary>
    /// An image shading the lit rows.
    /// </summary>
    public string? LitRowShading { get; init; }

    /// <summary>
    /// Band art drawn over the reel.
    /// </summary>
    public string? BandImage { get; init; }

    /// <summary>
    /// A per-reel replacement for the element-wide art — null keeps it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ReelArtwork? Artwork { get; init; }

    /// <summary>
    /// Where this reel's band starts.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int BandStart { get; init; }

    /// <summary>
    /// The dim applied to unlit cells, if any.
    /// </summary>
    public double? UnlitDim { get; init; }

    /// <summary>
    /// The band is drawn opaque.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool OpaqueBand { get; init; }

    /// <summary>
    /// Draws each visible cell's position as a diagnostic label.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ShowPositionLabels { get; init; }

    /// <summary>
    /// Whether the payline draws; null leaves it to the default.
    /// </summary>
    public bool? ShowPayline { get; init; }

    /// <summary>
    /// Draws the diagnostic overlay.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ShowDiagnostics { get; init; }

    /// <summary>
    /// Corner radius of the reel window, if any.
    /// </summary>
    public double? CornerRadius { get; init; }

    /// <summary>
    /// Frame tint as #RRGGBB; null leaves the default.
    /// </summary>
    public string? FrameColour { get; init; }

    /// <summary>
    /// Window tint as #RRGGBB; null leaves the default.
    /// </summary>
    public string? WindowColour { get; init; }

    /// <summary>
    /// Payline tint as #RRGGBB; null leaves the default.
    /// </summary>
    public string? PaylineColour { get; init; }
}
