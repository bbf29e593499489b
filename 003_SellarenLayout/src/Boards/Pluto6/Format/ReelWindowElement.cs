using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// One reel as a layout <see cref="LayoutElement"/>: the single cell that holds the reel's window.
/// The reel is fitted into the cell by <see cref="ReelWindowFit"/>.
/// </summary>
public sealed record ReelWindowElement : LayoutElement
{
    public int ReelIndex { get; init; }

    /// <summary>
    /// How many symbol rows the reel shows - how wide the opening is, in symbols.
    /// </summary>
    public int VisibleRows { get; init; } = 3;

    private readonly double? _symbolsInView;

    public const double DefaultSymbolsInView = 3;

    public const double MinimumSymbolsInView = 1;
    public const double MaximumSymbolsInView = 4;

    /// <summary>
    /// How many symbols show in the window. It is a number, not a whole one: it is snapped to halves
    /// and kept within <see cref="MinimumSymbolsInView"/> .. <see cref="MaximumSymbolsInView"/>.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? SymbolsInView
    {
        get => _symbolsInView;
        // Null stays null, so an unset count is not written out and readers fall back to
        // DefaultSymbolsInView; a set value is snapped on the way in, including during
        // deserialisation.
        init => _symbolsInView = value.HasValue ? SnapSymbolsInView(value.Value) : null;
    }

    [JsonIgnore]
    public double SymbolsInViewOrDefault => SymbolsInView.GetValueOrDefault(DefaultSymbolsInView);

    /// <summary>
    /// Rounds to the nearest half, then clamps to 1 .. 4: 2.3 gives 2.5, 2.25 gives 2.5 (midpoints
    /// go away from zero), 0.2 gives 1, 7 gives 4. NaN and infinities give 3.
    /// </summary>
    public static double SnapSymbolsInView(double value)
    {
        if (!double.IsFinite(value))
        {
            return DefaultSymbolsInView;
        }

        return Math.Clamp(
            Math.Round(value * 2, MidpointRounding.AwayFromZero) / 2,
            MinimumSymbolsInView,
            MaximumSymbolsInView);
    }

    /// <summary>
    /// How the symbol is fitted into the cell.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ImageFit SymbolFit { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ReelOrientation Orientation { get; init; }

    /// <summary>
    /// Read the spin the other way round.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Reversed { get; init; }

    /// <summary>
    /// Which component the reel is built from. <see cref="DiscImage"/> and
    /// <see cref="DiscPointerDegrees"/> are about <see cref="ReelStyle.Disc"/> only.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ReelStyle Style { get; init; }

    /// <summary>
    /// The image the disc is drawn from - the <c>media</c> id of its file.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DiscImage { get; init; }

    /// <summary>
    /// The direction the disc's pointer points - clockwise from the top, <b>degrees</b>.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double DiscPointerDegrees { get; init; }

    /// <summary>
    /// The rotation direction of <see cref="DiscImage"/>: <c>true</c> = anticlockwise (the default
    /// <c>false</c> = clockwise).
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool DiscAnticlockwise { get; init; }

    /// <summary>
    /// The image the strip's <b>highlight band</b> is drawn from - the <c>media</c> id of its file.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BandImage { get; init; }

    /// <summary>
    /// Whether the band is to be drawn.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool DrawBand { get; init; }

    /// <summary>
    /// Which of the strip's images the band starts at. Zero is the start.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int BandStart { get; init; }

    /// <summary>
    /// Whether the band is painted: <see cref="DrawBand"/> is set, there is a band to paint, and the
    /// reel is drawn as a <see cref="ReelStyle.Strip"/>.
    /// </summary>
    [JsonIgnore]
    public bool DrawsBand => DrawBand && BandImage is { Length: > 0 } && Style == ReelStyle.Strip;

    /// <summary>
    /// The lamp behind each of the three rows - top, middle and bottom.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TopRowLamp { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MiddleRowLamp { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BottomRowLamp { get; init; }

    /// <summary>Lamps by row, any number; the first/middle/bottom fields are the three-row shorthand.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ReelRowLamp>? RowLamps { get; init; }

    /// <summary>
    /// A non-null RowLamps always wins, even when empty; only a null list falls back to the three
    /// shorthand fields.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<ReelRowLamp>? EffectiveRowLamps => this.RowLamps ?? LegacyRowLamps();

    private IReadOnlyList<ReelRowLamp>? LegacyRowLamps()
    {
        List<ReelRowLamp> lamps = new(3);
        // Positions -1, 0 and 1 stand for the top, middle and bottom rows in the list form.
        foreach ((double position, string? icon) in new (double, string?)[]
        {
            (-1, TopRowLamp),
            (0, MiddleRowLamp),
            (1, BottomRowLamp),
        })
        {
            // Null or empty shorthand fields produce no lamp, so the result can be empty but never
            // null.
            if (icon is { Length: > 0 })
            {
                lamps.Add(new ReelRowLamp { Position = position, Lamp = icon });
            }
        }

        return lamps;
    }

    /// <summary>
    /// Sets exactly one of the two forms and clears the other, so EffectiveRowLamps cannot see
    /// stale values from the form not in use.
    /// </summary>
    public ReelWindowElement WithRowLamps(IReadOnlyList<ReelRowLamp>? lamps)
    {
        // A null or empty list clears both forms.
        if (lamps is null || lamps.Count == 0)
        {
            return this with { RowLamps = null, TopRowLamp = null, MiddleRowLamp = null, BottomRowLamp = null };
        }

        // Preserve the equivalent three-row sheet representation to keep the historical writeout
        // byte-stable whenever the new API is only describing the old three fields.
        if (lamps.All(lamp => lamp.IsClassic) && lamps.Select(lamp => lamp.Position).Distinct().Count() == lamps.Count)
        {
            // Positions are distinct here, so FirstOrDefault finds at most one lamp per row; a row
            // with no lamp stays null.
            string? At(double position) => lamps.FirstOrDefault(lamp => lamp.Position == position)?.Lamp;
            return this with
            {
                RowLamps = null,
                TopRowLamp = At(-1),
                MiddleRowLamp = At(0),
                BottomRowLamp = At(1),
            };
        }

        // Duplicate positions or non-classic lamps need the list form. ToArray copies the caller's
        // list, so later changes to it do not reach this record.
        return this with
        {
            RowLamps = new EquatableList<ReelRowLamp>(lamps.ToArray()),
            TopRowLamp = null,
            MiddleRowLamp = null,
            BottomRowLamp = null,
        };
    }

    /// <summary>
    /// Whether the payline is painted over the reel.
    /// </summary>
    public bool ShowPayline { get; init; } = true;

    public const double MaximumSymbolOffset = 0.5;

    private readonly double _symbolOffset;

    /// <summary>
    /// The reel's offset in symbols, kept within -0.5 .. 0.5; anything that is not a finite number
    /// is zero. Zero is the reel at rest.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double SymbolOffset
    {
        get => _symbolOffset;
        // Values outside the range are clamped: 0.7 gives 0.5, -2 gives -0.5, and NaN gives 0.
        init => _symbolOffset = double.IsFinite(value) ? Math.Clamp(value, -MaximumSymbolOffset, MaximumSymbolOffset) : 0;
    }

    /// <summary>
    /// The diagnostic rectangles. A debugging aid, and the element's alone.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ShowDiagnostics { get; init; }

    /// <summary>
    /// The radius of the window's rounded corners. <c>0</c> is a square window.
    /// </summary>
    public double CornerRadius { get; init; } = 8;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FrameColour { get; init; }

    /// <summary>
    /// The cell's own background under the window. Leave it out for the backdrop to carry.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WindowColour { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PaylineColour { get; init; }
}
