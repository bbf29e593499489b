/*
 * Builds dot grid display elements for four FML display kinds from a record's specific properties.
 * Each factory reads the dot pitch from property 1, clamps it to between 1 and 64, and derives the
 * dot size and margins from it. It then works out the grid's natural pixel size from its fixed
 * column and row counts. Colours go through the shared Colour helper, which uses a fallback when
 * the record has none and forces full opacity. The grid argument is passed through unchanged.
 */
namespace Sellaren.Layout.Import;

/// <summary>The FML dot, ram, character and colour LED displays, each a grid of dots.</summary>
public static class FmlDotGrids
{
    /// <summary>The ram display's columns.</summary>
    public const int RamMatrixColumns = 60;

    /// <summary>The ram display's rows.</summary>
    public const int RamMatrixRows = 21;

    /// <summary>The character display's columns.</summary>
    public const int CharacterMatrixColumns = 100;

    /// <summary>The character display's rows.</summary>
    public const int CharacterMatrixRows = 28;

    public static DotGridDisplayElement RamMatrix(FmlRecord record, int grid = 0)
    {
        ArgumentNullException.ThrowIfNull(record);
        // With pitch 7 the margin is 2, so dots are 5 wide and the natural width is 60 × 7 + 2 =
        // 422.
        var pitch = (int)Math.Clamp(record.SpecificInt(1, 7), 1, 64);
        // Two dots' space on larger pitches, one otherwise.
        var margin = pitch > 4 ? 2 : 1;
        return new DotGridDisplayElement
        {
            Name = "Dot-matrix display", Grid = grid,
            Columns = RamMatrixColumns, Rows = RamMatrixRows,
            DotPitch = pitch, DotSize = Math.Max(1, pitch - margin),
            MarginX = margin, MarginY = margin,
            NaturalWidth = RamMatrixColumns * pitch + margin,
            NaturalHeight = RamMatrixRows * pitch + margin,
            MirrorX = record.SpecificInt(2, 0) != 0,
            LitColour = Colour(record, 3, 0xFFFF0000), UnlitColour = Colour(record, 4, 0xFF000000),
            GlassColour = Colour(record, 6, 0xFF000000),
        };
    }

    /// <summary>The FML character display: characters of 5 × 7 dots, separated by a gap
    /// that grows with the pitch.</summary>
    public static DotGridDisplayElement CharacterMatrix(FmlRecord record, int grid = 0)
    {
        ArgumentNullException.ThrowIfNull(record);
        var pitch = (int)Math.Clamp(record.SpecificInt(1, 3), 1, 64);
        // Pitch 4 gives a space of 2, dots of 2, cell gaps of 3 and a natural width of 100 × 4 +
        // 36 + 23 = 459; pitch 1 gives no space and dots of 1.
        var space = pitch > 3 ? 2 : pitch > 1 ? 1 : 0;
        return new DotGridDisplayElement
        {
            Name = "Character display", Grid = grid,
            Columns = CharacterMatrixColumns, Rows = CharacterMatrixRows,
            DotPitch = pitch, DotSize = Math.Max(1, pitch - space),
            CellColumns = 5, CellRows = 7, CellGapX = space + 1, CellGapY = space + 1,
            MarginX = 2, MarginY = 2,
            NaturalWidth = CharacterMatrixColumns * pitch + 18 * space + 23,
            NaturalHeight = CharacterMatrixRows * pitch + 2 * space + 7,
            LitColour = Colour(record, 2, 0xFF00FF00), UnlitColour = Colour(record, 3, 0xFF000000),
            GlassColour = Colour(record, 4, 0xFF000000),
        };
    }

    /// <summary>The FML colour LED: a 24 × 8 matrix of round lights in red, green and
    /// yellow, mirrored left to right.</summary>
    public static DotGridDisplayElement ColourLed(FmlRecord record, int grid = 0)
    {
        ArgumentNullException.ThrowIfNull(record);
        var pitch = (int)Math.Clamp(record.SpecificInt(1, 7), 1, 64);
        // The gap is capped at pitch − 1 so at least one pixel of dot remains; pitch 1 forces a
        // gap of 0.
        var gap = (int)Math.Clamp(record.SpecificInt(5, 2), 0, pitch - 1);
        // The lit colour is fixed rather than read from the record, and the palette supplies the
        // three light colours.
        return new DotGridDisplayElement
        {
            Name = "Colour LED display", Grid = grid,
            Columns = 24, Rows = 8, DotPitch = pitch, DotSize = Math.Max(1, pitch - gap),
            MarginX = 2, MarginY = 2,
            NaturalWidth = 24 * pitch + 2, NaturalHeight = 8 * pitch + 2,
            MirrorX = true, RoundDots = true,
            Palette = ["#FFFF0000", "#FF00FF00", "#FFFFFF00"],
            LitColour = "#FFFF0000", UnlitColour = Colour(record, 3, 0xFF000000),
            GlassColour = Colour(record, 4, 0xFF000000),
        };
    }

    /// <summary>The FML dot matrix: sixty-five columns by twenty-one rows.</summary>
    public static DotGridDisplayElement DotMatrix(FmlRecord record, int grid = 0)
    {
        ArgumentNullException.ThrowIfNull(record);
        var pitch = (int)Math.Clamp(record.SpecificInt(1, 7), 1, 64);
        // This uses the same spacing rule as the ram display, but with one-pixel margins and 65
        // columns: pitch 7 gives 65 × 7 + 1 = 456 wide.
        var space = pitch > 4 ? 2 : 1;
        return new DotGridDisplayElement
        {
            Name = "Dot-matrix display", Grid = grid,
            Columns = 65, Rows = RamMatrixRows,
            DotPitch = pitch, DotSize = Math.Max(1, pitch - space),
            MarginX = 1, MarginY = 1,
            NaturalWidth = 65 * pitch + 1, NaturalHeight = RamMatrixRows * pitch + 1,
            LitColour = Colour(record, 2, 0xFFFF0000), UnlitColour = Colour(record, 3, 0xFF000000),
            GlassColour = Colour(record, 4, 0xFF000000),
        };
    }

    /// <summary>
    /// A missing colour takes the fallback, and the top byte is always set, so a stored 0x0000FF00
    /// becomes 0xFF00FF00 before conversion.
    /// </summary>
    private static string Colour(FmlRecord record, int property, uint fallback) =>
        FmlColour.FromColour32((record.SpecificColour(property) ?? fallback) | 0xFF000000);
}
