using System.Linq;
using System.Globalization;

namespace Sellaren.Layout.Import;

/// <summary>
/// The band reels of an FML layout (component type 8), as reel elements.
/// </summary>
/// <remarks>
/// A band reel is a strip of symbol pictures drawn past a window. Where the
/// band can be sliced, its steps cover its stops and the board has a key for
/// every stop, the slices become the reel's symbols; otherwise the reel shows
/// its stop numbers.
/// </remarks>
internal static class FmlBandReel
{
    /// <summary>The symbols on a band whose component does not give the number.</summary>
    public const int DefaultStops = 16;

    /// <summary>
    /// The symbols that it shows, when its component doesn't say.
    /// </summary>
    public const int DefaultInView = 5;

    /// <summary>
    /// The steps in one turn of the reel, when its component doesn't say.
    /// </summary>
    public const int DefaultSteps = 320;

    /// <summary>One band component's reel.</summary>
    public static ReelElement Convert(
        FmlRecord r,
        IFmlBoardBinding board,
        FmlArtwork art,
        Dictionary<int, string> theme,
        FmlImportReport report)
    {
        // The reel number is zero-based: reel 0 is shown and named as reel 1.
        int reel = (int)r.Int(5);

        // A missing, zero or negative count falls back to the default, so neither stops nor steps
        // can be zero when they are divided below.
        int stops = r.SpecificInt(1) is > 0 and var st
            ? (int)st : DefaultStops;
        int steps = r.SpecificInt(2) is > 0 and var o
            ? (int)o : DefaultSteps;
        int inView = r.SpecificInt(19) is > 0 and var w
            ? (int)w : DefaultInView;

        // Where the component has neither its own word nor the common word, the band counts as
        // horizontal.
        bool horizontal = Horizontal(r);
        bool reversed = Reversed(r);

        // Where the board keys the reel's first stop into the theme, the
        // reel's slices are named after the component's offset as well.
        bool themed = board.ReelStopKey(reel, 0) is int first && theme.ContainsKey(first);
        // Two band components on the same reel number then get different file names, e.g. reel 0
        // at offset 0x1A0 gives "reel1-at1A0".
        string name = themed
            ? string.Create(
                CultureInfo.InvariantCulture, $"reel{reel + 1}-at{r.Offset:X}")
            : string.Create(CultureInfo.InvariantCulture, $"reel{reel + 1}");

        var picture = r.Image(9);
        (int Width, int Height)? n = art.Size(picture);
        // Only a picture whose size is known and that is at least as tall as it is wide is sliced.
        // Slice files are numbered from stop00.
        var slices = n is { Height: var height, Width: var width } && height >= width
            ? art.Slices(
                picture, stops, s => string.Create(
                    CultureInfo.InvariantCulture, $"{name}-stop{s:D2}.png"))
            : null;

        // The band is used only where it slices, its steps cover its stops
        // and the board has a key for every stop.
        bool settled = slices is not null && steps >= stops
                    && board.StepsPerStop(1) > 0
                    && Enumerable.Range(0, stops).All(s => board.ReelStopKey(reel, s) is not null);

        // A themed reel keeps its slices in its own symbol map. Otherwise they are written into
        // the shared theme, where a later reel with the same keys overwrites them.
        var symbols = settled && themed ? new Dictionary<int, string>() : null;
        string? band = null;
        if (settled)
        {
            // The settled check already found a key for every stop, so each lookup here has a
            // value.
            for (int s = 0; s < stops; s++)
            {
                (symbols ?? theme)[board.ReelStopKey(reel, s)!.Value] = slices![s];
            }

            band = horizontal
                ? art.AddSideBySide(picture, stops, $"{name}-band.png")
                : art.Add(picture, $"{name}-band.png");
        }
        else
        {
            report.Note(string.Create(
                CultureInfo.InvariantCulture,
                $"band reel {reel + 1}: {stops} stops on {steps} steps, " +
                $"band {(slices is null ? "unreadable" : "not drawable on this board")}; " +
                $"it shows stop numbers"));
        }

        // The lamps under its window, row by row.
        var list = r.LampList;
        // There is one entry per row, even where a row has no lamp, so an entry's index is always
        // its row.
        var rowLamps = Enumerable.Range(0, inView).Select(row =>
        {
            return RowLamp(list, row) is not { } link ? null : board.Lamp(link);
        }).ToArray();

        // Row lamps are used only when word 6 is set and at least one row has a lamp.
        bool lit = r.SpecificInt(6) != 0 && rowLamps.Any(static l => l is not null);

        // The lamp mask, where the rows are lamp-controlled.
        (string Path, double Darken)? shading = lit
            ? art.Shading(r.Image(7), string.Create(
                CultureInfo.InvariantCulture, $"reel{reel + 1}-lampmask.png"))
            : null;

        // Steps per stop come from steps over stops. For example, 320 steps over 16 stops is 20;
        // an offset of 40 against a term of 0, not reversed, with 3 in view, gives 40/20 − 1 = 1
        // symbol.
        return new ReelElement
        {
            Name = string.Create(CultureInfo.InvariantCulture, $"Reel {reel + 1}"),
            ReelIndex = reel,
            SymbolsInView = Math.Round(inView + 2 * Margin(r, art, picture, stops, horizontal), 4),
            SymbolOffset = Math.Round(
                SymbolOffset(board.ReelDrawTerm(r), (int)r.SpecificInt(3), reversed,
                    (double)steps / stops, inView), 4),
            Reversed = reversed != board.ReelPositionsRunBackwards,
            Orientation = horizontal ? ReelOrientation.Horizontal : ReelOrientation.Vertical,
            SymbolFit = ReelSymbolFit.Stretch,
            ShowPositionLabels = !settled,
            ShowPayline = false,
            RowLamps = lit ? rowLamps : null,
            SymbolTheme = symbols,
            BandImage = band,
            Artwork = band is null ? ReelArtwork.Text : ReelArtwork.Image,
            LitRowShading = shading?.Path,
            UnlitDim = shading?.Darken,
            WindowColour = "#FF000000",
        };
    }

    /// <summary>
    /// How far the band is turned, in symbols, for the reel's draw term and
    /// offset, centred on the middle of the window.
    /// </summary>
    public static double SymbolOffset(
        int term, int offset, bool reversed, double stepsPerStop, int inView)
        => (reversed ? term - offset : offset - term) / stepsPerStop - (inView - 1) / 2d;

    /// <summary>
    /// Whether the band comes across the window rather than down it.
    /// </summary>
    /// <remarks>
    /// The component's own word for this, where it has one, and otherwise
    /// the common partial-draw word.
    /// </remarks>
    public static bool Horizontal(FmlRecord r)
        => r.Specific.ContainsKey(10)
            ? r.SpecificInt(10) != 0
            : !r.Common.ContainsKey(76) || r.Int(76) != 0;

    /// <summary>
    /// Whether the stopping positions run against the way the symbols do.
    /// </summary>
    /// <remarks>
    /// The component's own word for it, where it gave one, and otherwise the
    /// common reversed word.
    /// </remarks>
    public static bool Reversed(FmlRecord r)
    {
        // The component's word 11 takes precedence over the common word 64.
        return r.Specific.ContainsKey(11)
            ? r.SpecificInt(11) != 0
            : r.Int(64) != 0;
    }

    /// <summary>Which lamp is under a given row of the window.</summary>
    /// <remarks>
    /// The first candidate entry of the lamp list that is set, for rows below
    /// six by steps of six, and otherwise by fours, with entry forty past the
    /// row as the last resort.
    /// </remarks>
    public static int? RowLamp(IReadOnlyList<int> list, int row)
    {
        ArgumentNullException.ThrowIfNull(list);

        // Row 2 tries entries 2, 8, 14, 20 and then 42. Row 7 tries 28, 29, 30, 31 and then 47.
        int[] candidates = row < 6
            ? [row, row + 6, row + 12, row + 18, row + 40]
            : [row * 4, row * 4 + 1, row * 4 + 2, row * 4 + 3, row + 40];

        foreach (int c in candidates)
        {
            // Entries past the end of a short list are skipped, and a negative entry means no lamp
            // is set.
            if (c < list.Count && list[c] >= 0)
            {
                return list[c];
            }
        }

        // No candidate set means the row has no lamp.
        return null;
    }

    /// <summary>
    /// How far, in symbols, the picture stands past the window at each end
    /// of it.
    /// </summary>
    /// <remarks>
    /// The component's own margin, taken over the size of one symbol's
    /// picture: its width where the band runs across, and otherwise its
    /// height over the stops.
    /// </remarks>
    private static double Margin(
        FmlRecord r, FmlArtwork art, FmlImage picture, int stops, bool horizontal)
    {
        long above = r.SpecificInt(25);
        // A margin of zero or less, or a picture of unknown size, gives no margin.
        if (above <= 0 || art.Size(picture) is not { } size)
        {
            return 0;
        }

        var (width, height) = size;
        // For example, a vertical band 1600 high with 16 stops is 100 per symbol. A margin of 24
        // is then 0.24 symbols, and 0.48 is added to the symbols in view.
        double onePicture = horizontal ? width : (double)height / stops;
        // A zero-sized picture gives 0 rather than dividing by zero.
        return onePicture > 0 ? above / onePicture : 0;
    }
}
