namespace Sellaren.Layout.Editing.Bloom;

/// <summary>
/// Builds the glow key behind a lit lamp from a picture: its shining parts, blurred on a
/// coarse padded grid, cut away over the picture's own art, and scaled so the brightest
/// cell is 255. The stamped artwork and the editor's preview both go through here, so the
/// two never disagree.
/// </summary>
public static class BloomMask
{
    /// <summary>The longest side of the working grid.</summary>
    public const int MaxGridSide = 48;

    /// <summary>Brightness at which a pixel is taken to be shining.</summary>
    public const double LitThreshold = 0.35;

    /// <summary>
    /// The smallest share of the source pixels that have to be transparent for the source's
    /// alpha, rather than its brightness, to say where its art is.
    /// </summary>
    public const double ShapedFraction = 0.05;

    /// <summary>
    /// The share of the brightest pixel's light at which a pixel counts fully as art, when
    /// the source has too few transparent pixels to be shaped by its alpha.
    /// </summary>
    public const double BrightnessCutShare = 0.5;

    /// <summary>Three passes of a box filter approximate a gaussian.</summary>
    private const int BlurPasses = 3;

    /// <summary>
    /// Light is the brightest channel over 255, from 0 to 1, so pure red (255, 0, 0) reads as 1.0
    /// even though its luma is far lower.
    /// </summary>
    private static double Lit(double red, double green, double blue) => Math.Max(red, Math.Max(green, blue)) / 255.0;

    /// <summary>
    /// The shining parts of a straight-alpha bgra picture, as a key: 0 where there is no
    /// light and 255 at the brightest, with a gradient that reaches past the picture on every
    /// side. <paramref name="padding"/> is measured in grid cells.
    /// </summary>
    /// <presumption name="bgra">
    /// <paramref name="bgra"/> holds at least sourceWidth * sourceHeight straight-alpha
    /// pixels in bgra byte order and both sizes are positive. A shorter span, a non-positive
    /// size or detail, or a negative padding yields <c>null</c>.
    /// </presumption>
    /// <postcondition>
    /// The result has (gridWidth + 2 * padding) * detail by (gridHeight + 2 * padding) * detail
    /// cells, its brightest cell is 255, and its colour is the average colour of the shining
    /// cells, each weighted by how bright it is. With no shining cell, or nothing left after
    /// the cut-out, the result is <c>null</c>.
    /// </postcondition>
    /// <param name="bgra">The source pixels, bgra as the editor's render target is.</param>
    /// <param name="sourceWidth">The source width in pixels.</param>
    /// <param name="sourceHeight">The source height in pixels.</param>
    /// <param name="gridWidth">The width of the working grid, in cells.</param>
    /// <param name="gridHeight">The height of the working grid, in cells.</param>
    /// <param name="padding">Cells of the grid on every side, without light, for the blur to spread into.</param>
    /// <param name="detail">Finished cells per grid cell, for a mask smoother than the grid it is sampled on.</param>
    public static BloomMaskResult? Build(
        ReadOnlySpan<byte> bgra,
        int sourceWidth,
        int sourceHeight,
        int gridWidth,
        int gridHeight,
        int padding,
        int detail = 1)
    {
        // Every bad input gives null rather than an exception, so a caller only has to check for
        // null.
        if (sourceWidth <= 0 || sourceHeight <= 0 || gridWidth <= 0 || gridHeight <= 0 || padding < 0
            || detail <= 0 || bgra.Length < sourceWidth * sourceHeight * 4)
        {
            return null;
        }

        // The lit grid sits padding cells in from every edge. For example, a 48 by 30 grid with
        // padding 6 becomes 60 by 42.
        int totalWidth = gridWidth + 2 * padding;
        int totalHeight = gridHeight + 2 * padding;
        double[] cells = new double[totalWidth * totalHeight];
        double red = 0;
        double green = 0;
        double blue = 0;
        double weight = 0;
        double brightest = 0;

        // A cell's light is taken from its brightest channel, so a saturated colour counts as
        // lit rather than being judged by its luma.
        for (int row = 0; row < gridHeight; row++)
        {
            for (int column = 0; column < gridWidth; column++)
            {
                double lit = Sample(bgra, sourceWidth, sourceHeight, column, row, gridWidth, gridHeight,
                    out double lit_red, out double lit_green, out double lit_blue);
                if (lit <= 0)
                {
                    continue;
                }

                // Cells in the padding, and unlit cells, stay zero until the blur spreads light
                // into them.
                cells[(row + padding) * totalWidth + column + padding] = lit;
                brightest = Math.Max(brightest, lit);
                // Each cell's colour counts in proportion to its light, so bright cells set the
                // glow's colour more than dim ones do.
                red += lit_red * lit;
                green += lit_green * lit;
                blue += lit_blue * lit;
                weight += lit;
            }
        }

        // Only cells above the threshold add to brightest and weight, so both are zero exactly
        // when nothing shines.
        if (brightest <= 0 || weight <= 0)
        {
            return null;
        }

        // The blur runs on the coarse grid, where it is cheap, and spreads into the padding.
        int radius = Math.Max(1, padding / 2);
        // The radius is half the padding and at least 1. Three box passes reach three radii out:
        // padding 6 gives radius 3, which reaches 9 cells, and whatever would pass the padded edge
        // is dropped because that edge counts as zero.
        Blur(cells, totalWidth, totalHeight, radius);

        // The blurred grid is put on one detail times finer, interpolating between the cells,
        // so the falloff reads as smooth rather than blocky.
        int width = totalWidth * detail;
        int height = totalHeight * detail;

        // With detail 1 this returns cells itself, so halo and cells are then the same array.
        double[] halo = Upscale(cells, totalWidth, totalHeight, detail);

        // The glow is cut away over the picture's own art, so it shows around it.
        double[] hole = Hole(bgra, sourceWidth, sourceHeight);

        // The cut-out comes after the blur, so glow that spread inward over the art is removed and
        // only a ring around it is left. With a 40 by 20 grid, padding 4 and detail 2, the halo is
        // 96 by 56, and the 80 by 40 box starts 8 cells in.
        CutOut(halo, width, gridWidth * detail, gridHeight * detail, padding * detail,
            hole, sourceWidth, sourceHeight);

        double brightest_halo = 0;

        foreach (double value in halo)
        {
            brightest_halo = Math.Max(brightest_halo, value);
        }

        // This can happen when the padding is zero and the art covers every cell of the box.
        if (brightest_halo <= 0)
        {
            return null;
        }

        byte[] values = new byte[halo.Length];

        for (int index = 0; index < halo.Length; index++)
        {
            // Every cell is scaled against the brightest one. A cell at 0.3 when the brightest is
            // 0.6 gives 127.5, which rounds to 128.
            values[index] = (byte)Math.Clamp(Math.Round(halo[index] / brightest_halo * 255.0), 0, 255);
        }

        // The colour sums already have alpha folded in, so a half-transparent pixel adds half of
        // its colour.
        return new BloomMaskResult(
            values,
            width,
            height,
            (byte)Math.Clamp(Math.Round(red / weight), 0, 255),
            (byte)Math.Clamp(Math.Round(green / weight), 0, 255),
            (byte)Math.Clamp(Math.Round(blue / weight), 0, 255));
    }

    private static double Sample(
        ReadOnlySpan<byte> bgra,
        int sourceWidth,
        int sourceHeight,
        int column,
        int row,
        int gridWidth,
        int gridHeight,
        out double red,
        out double green,
        out double blue)
    {
        // Each cell takes the share of the source it covers, so a detail far smaller than a
        // cell still adds up rather than being missed between the pixels that were sampled.
        int left = (int)((long)column * sourceWidth / gridWidth);
        // Neighbouring cells share edges, so when the source is at least as large as the grid,
        // each pixel belongs to exactly one cell. With a source 100 wide and a grid 48 wide,
        // column 0 covers pixels 0 and 1, and column 1 covers pixels 2 and 3. The long cast keeps
        // column * sourceWidth from overflowing.
        int right = (int)((long)(column + 1) * sourceWidth / gridWidth);
        int top = (int)((long)row * sourceHeight / gridHeight);
        int bottom = (int)((long)(row + 1) * sourceHeight / gridHeight);
        // When the grid is finer than the source, a cell can come out empty. With a source 10 wide
        // and a grid 48 wide, column 1 gives left 0 and right 0. Forcing at least one pixel makes
        // neighbouring cells reuse the same pixel.
        right = Math.Max(right, left + 1);
        bottom = Math.Max(bottom, top + 1);

        double pixel_red = 0;
        double pixel_green = 0;
        double pixel_blue = 0;
        double lit = 0;
        int pixels = 0;

        for (int y = top; y < bottom && y < sourceHeight; y++)
        {
            for (int x = left; x < right && x < sourceWidth; x++)
            {
                int offset = (y * sourceWidth + x) * 4;
                byte source_blue = bgra[offset];
                byte source_green = bgra[offset + 1];
                byte source_red = bgra[offset + 2];
                // A transparent pixel adds no light or colour but still counts in pixels, so thin
                // art over transparency is diluted by the share of the cell it covers.
                double alpha = bgra[offset + 3] / 255.0;
                pixel_red += source_red * alpha;
                pixel_green += source_green * alpha;
                pixel_blue += source_blue * alpha;
                lit += Lit(source_red, source_green, source_blue) * alpha;
                pixels++;
            }
        }

        if (pixels == 0)
        {
            red = green = blue = 0;
            return 0;
        }

        red = pixel_red / pixels;
        green = pixel_green / pixels;
        blue = pixel_blue / pixels;
        // For example, a share of 0.675 ramps to (0.675 - 0.35) / 0.65 = 0.5.
        double share = lit / pixels;

        // Light above the threshold ramps from nothing to one.
        return share <= LitThreshold ? 0.0 : (share - LitThreshold) / (1.0 - LitThreshold);
    }

    /// <summary>
    /// How much of each source pixel is art the glow is cut away from: the pixel's own alpha
    /// when enough of the source is transparent to be shaped by it, and otherwise its light
    /// against a share of the brightest pixel's.
    /// </summary>
    /// <presumption name="bgra">
    /// <paramref name="bgra"/> holds at least <paramref name="sourceWidth"/> times
    /// <paramref name="sourceHeight"/> straight-alpha pixels in bgra byte order.
    /// </presumption>
    /// <postcondition>
    /// One value per source pixel, from 0 where there is no art to 1 over art, or all zero
    /// when the source is neither shaped nor lit.
    /// </postcondition>
    private static double[] Hole(ReadOnlySpan<byte> bgra, int sourceWidth, int sourceHeight)
    {
        int length = sourceWidth * sourceHeight;
        double[] cells = new double[length];
        int shaped = 0;
        double brightest = 0;

        for (int index = 0; index < length; index++)
        {
            int offset = index * 4;

            // A pixel counts as transparent below half alpha, meaning under 128.
            if (bgra[offset + 3] < 128)
            {
                shaped++;
            }

            // This is the same threshold ramp as in Sample, applied per pixel with alpha folded
            // in.
            double share = Lit(bgra[offset + 2], bgra[offset + 1], bgra[offset]) * (bgra[offset + 3] / 255.0);
            cells[index] = share <= LitThreshold ? 0.0 : (share - LitThreshold) / (1.0 - LitThreshold);
            brightest = Math.Max(brightest, cells[index]);
        }

        // With 1000 pixels, 50 or more under half alpha hand the decision to alpha, and the
        // brightness ramp above is thrown away.
        if (shaped >= ShapedFraction * length)
        {
            for (int index = 0; index < length; index++)
            {
                cells[index] = bgra[index * 4 + 3] / 255.0;
            }

            return cells;
        }

        // All cells are zero here, so nothing is cut. Returning early also keeps cut from being
        // zero below.
        if (brightest <= 0)
        {
            return cells;
        }

        // Nothing is shaped by alpha, so a pixel counts as art by its light against this
        // share of the brightest pixel.
        double cut = brightest * BrightnessCutShare;
        for (int index = 0; index < length; index++)
        {
            // For example, brightest 0.8 gives cut 0.4, so a pixel at 0.2 counts as 0.5 art and
            // anything at 0.4 or above counts as full art.
            cells[index] = Math.Min(1, cells[index] / cut);
        }

        return cells;
    }

    /// <summary>
    /// Cuts the glow away in place over the box that holds the source, each cell keeping one
    /// minus the mean of <paramref name="hole"/> over the source pixels it covers.
    /// </summary>
    /// <presumption name="halo">
    /// <paramref name="halo"/> is <paramref name="haloWidth"/> cells across, the box lies
    /// <paramref name="inset"/> cells in from its edge, and <paramref name="hole"/> holds one
    /// value per source pixel.
    /// </presumption>
    /// <postcondition>
    /// Every cell of the box holds its value times one minus the share of its source that
    /// <paramref name="hole"/> reads as art.
    /// </postcondition>
    private static void CutOut(
        double[] halo,
        int haloWidth,
        int boxWidth,
        int boxHeight,
        int inset,
        double[] hole,
        int sourceWidth,
        int sourceHeight)
    {
        for (int row = 0; row < boxHeight; row++)
        {
            // top is always below sourceHeight, so bottom is at least top + 1 and every cell
            // covers at least one pixel. That means the division by pixels below never divides by
            // zero.
            int top = (int)((long)row * sourceHeight / boxHeight);
            int bottom = Math.Min(sourceHeight, Math.Max(top + 1, (int)((long)(row + 1) * sourceHeight / boxHeight)));

            for (int column = 0; column < boxWidth; column++)
            {
                int left = (int)((long)column * sourceWidth / boxWidth);
                int right = Math.Min(sourceWidth, Math.Max(left + 1, (int)((long)(column + 1) * sourceWidth / boxWidth)));

                double art = 0;
                int pixels = 0;

                for (int source_row = top; source_row < bottom; source_row++)
                {
                    for (int source_column = left; source_column < right; source_column++)
                    {
                        art += hole[source_row * sourceWidth + source_column];
                        pixels++;
                    }
                }

                // art / pixels lies between 0 and 1, so a cell fully over art ends at zero and a
                // cell with no art keeps its glow.
                halo[(row + inset) * haloWidth + column + inset] *= 1.0 - art / pixels;
            }
        }
    }

    /// <summary>Each grid cell becomes factor by factor cells, interpolated bilinearly between cell centres.</summary>
    /// <presumption name="cells">
    /// <paramref name="cells"/> holds width * height cells and factor is positive. A factor of
    /// one returns the cells themselves.
    /// </presumption>
    private static double[] Upscale(double[] cells, int width, int height, int factor)
    {
        if (factor == 1)
        {
            return cells;
        }

        int bigWidth = width * factor;
        int bigHeight = height * factor;
        double[] big = new double[bigWidth * bigHeight];

        for (int y = 0; y < bigHeight; y++)
        {
            // This maps the centre of a fine cell to grid coordinates. With factor 2, fine row 0
            // maps to -0.25 and fine row 1 maps to 0.25.
            double grid_y = (y + 0.5) / factor - 0.5;
            // Floor rather than truncation sends -0.25 to -1. The clamps then blend the edge row
            // with itself, so the border stays flat instead of shifting.
            int row = (int)Math.Floor(grid_y);
            double blend_y = grid_y - row;
            int lower_row = Math.Clamp(row + 1, 0, height - 1);
            row = Math.Clamp(row, 0, height - 1);

            for (int x = 0; x < bigWidth; x++)
            {
                double grid_x = (x + 0.5) / factor - 0.5;
                int column = (int)Math.Floor(grid_x);
                double blend_x = grid_x - column;
                int right = Math.Clamp(column + 1, 0, width - 1);
                column = Math.Clamp(column, 0, width - 1);

                double top = cells[row * width + column] + (cells[row * width + right] - cells[row * width + column]) * blend_x;
                double bottom = cells[lower_row * width + column]
                    + (cells[lower_row * width + right] - cells[lower_row * width + column]) * blend_x;
                big[y * bigWidth + x] = top + (bottom - top) * blend_y;
            }
        }

        return big;
    }

    /// <summary>An approximating gaussian blur in place: a horizontal then a vertical box pass, repeated.</summary>
    /// <presumption name="cells">
    /// <paramref name="cells"/> holds width * height cells, which may all be zero; radius is
    /// non-negative and a radius of zero leaves the cells untouched.
    /// </presumption>
    /// <postcondition>
    /// Every cell is a mean of the cells around it, cells past the edge counting as zero.
    /// None of them is negative.
    /// </postcondition>
    private static void Blur(double[] cells, int width, int height, int radius)
    {
        // The horizontal pass writes into scratch and the vertical pass writes back into cells, so
        // cells holds the result after every pair of passes.
        double[] scratch = new double[cells.Length];

        for (int pass = 0; pass < BlurPasses; pass++)
        {
            BoxPass(cells, scratch, width, height, radius, horizontal: true);
            BoxPass(scratch, cells, width, height, radius, horizontal: false);
        }
    }

    /// <presumption name="source">
    /// <paramref name="source"/> and <paramref name="destination"/> hold width * height cells and differ.
    /// </presumption>
    /// <postcondition>
    /// Every destination cell is the mean of the 2 radius + 1 source cells around it on its
    /// line, those past the edge counting as zero.
    /// </postcondition>
    private static void BoxPass(double[] source, double[] destination, int width, int height, int radius, bool horizontal)
    {
        int lines = horizontal ? height : width;
        int cells = horizontal ? width : height;

        for (int line = 0; line < lines; line++)
        {
            for (int along = 0; along < cells; along++)
            {
                double total = 0;
                int count = 0;

                for (int offset = -radius; offset <= radius; offset++)
                {
                    int position = along + offset;

                    // Positions past the edge still count toward the mean as zeros, so the glow
                    // fades toward the grid's edge instead of piling up there.
                    if (position < 0 || position >= cells)
                    {
                        count++;
                        continue;
                    }

                    total += horizontal ? source[line * width + position] : source[position * width + line];
                    count++;
                }

                // count is always 2 * radius + 1, for example 7 for radius 3.
                double average = total / count;

                if (horizontal)
                {
                    destination[line * width + along] = average;
                }
                else
                {
                    destination[along * width + line] = average;
                }
            }
        }
    }
}

/// <summary>
/// One finished bloom key: each cell's share of the glow, the brightest of them at 255, and
/// the colour of the lit parts, averaged from the pixels themselves.
/// </summary>
/// <param name="Alpha">0 is no light at all and 255 is the brightest light.</param>
/// <param name="Width">Cells across: the grid and twice the padding, times the detail.</param>
/// <param name="Height">Cells down: the grid and twice the padding, times the detail.</param>
public readonly record struct BloomMaskResult(byte[] Alpha, int Width, int Height, byte Red, byte Green, byte Blue);
