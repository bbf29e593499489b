namespace Sellaren.Layout.Editing;

/// <summary>
/// Keeps only the part of an image that lies inside a drawn outline.
///
/// This is what the outline element's picture button is for: the outline is the answer to "draw the
/// window yourself where there is nothing to place a rectangle against", so the picture it makes is
/// not a square with the shape drawn across it but the image wearing that shape - the reel shows
/// through exactly as far as the outline goes, and the rest of the picture is gone.
///
/// The mask is the vector shape rasterised once, not re-evaluated against a pixel array on every
/// projection: the outline can be hundreds of vertices and a picture millions of pixels. The shape is
/// straight lines between points, so its coverage is collected by scanning each pixel row on sixteen
/// sub-rows and measuring each crossing against the pixel columns rather than rounding it to a
/// pixel. Rounding would put an error of up to one whole pixel on every boundary that passes through
/// a pixel, ragged at the art.
/// </summary>
public static class OutlineMask
{
    /// <summary>Sub-rows per pixel row - 16, so a boundary can land anywhere in a row to 1/16 of one.</summary>
    public const int SubRows = 16;

    /// <summary>
    /// Coverage of each pixel by a closed outline, as 0..255 - the image's own alpha, by which a
    /// picture element is masked.
    ///
    /// The outline is closed implicitly by the edge from its last point back to its first, which is
    /// equivalent to the element repeating that point: a zero-length edge contributes no winding.
    /// The non-zero rule is the drawn shape's own fill rule.
    /// </summary>
    public static byte[] Coverage(IReadOnlyList<(double X, double Y)> outline, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(outline);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(width, 0);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(height, 0);

        // The coverage is row-major, one byte per pixel. An outline of fewer than three points
        // covers nothing.
        var coverage = new byte[width * height];
        if (outline.Count < 3)
        {
            return coverage;
        }

        var edges = new List<Edge>(outline.Count);
        for (var i = 0; i < outline.Count; i++)
        {
            // For the first point, the previous point is the last one, which supplies the closing
            // edge.
            var (ax, ay) = outline[i == 0 ? outline.Count - 1 : i - 1];
            var (bx, by) = outline[i];
            // A horizontal edge is never crossed by a sample line and would divide by zero in its
            // slope. Edges with non-finite ends are dropped as well.
            if (ay != by && double.IsFinite(ax) && double.IsFinite(ay) && double.IsFinite(bx) && double.IsFinite(by))
            {
                edges.Add(new Edge(ax, ay, bx, by));
            }
        }

        const int subRows = SubRows;
        var coverageSum = new double[width];
        var active = new List<Edge>();
        var crossings = new List<(double X, int Winding)>();
        for (var row = 0; row < height; row++)
        {
            active.Clear();
            foreach (var edge in edges)
            {
                // Only edges that overlap this row's strip, from row to row + 1, are scanned for
                // its sub-rows.
                if (edge.Bottom > row && edge.Top < row + 1)
                {
                    active.Add(edge);
                }
            }

            if (active.Count == 0)
            {
                continue;
            }

            // The sums are reset only for rows that are scanned; skipped rows keep their coverage
            // bytes at zero.
            Array.Clear(coverageSum);
            for (var sub = 0; sub < subRows; sub++)
            {
                // Samples sit at sub-row centres, so row 10 is sampled at 10.03125, 10.09375, and
                // so on up to 10.96875.
                var y = row + (sub + 0.5) / subRows;
                crossings.Clear();
                foreach (var edge in active)
                {
                    // Each edge is half-open at its bottom, so a vertex shared by two edges is
                    // crossed once, not twice.
                    if (y >= edge.Top && y < edge.Bottom)
                    {
                        crossings.Add((edge.XAt(y), edge.Winding));
                    }
                }

                // A single crossing cannot bound a span.
                if (crossings.Count < 2)
                {
                    continue;
                }

                crossings.Sort(static (a, b) => a.X.CompareTo(b.X));
                var winding = 0;
                var from = 0.0;
                foreach (var (x, edgeWinding) in crossings)
                {
                    var previous = winding;
                    winding += edgeWinding;
                    // Non-zero rule: a span opens when the winding leaves zero and closes when it
                    // returns to zero. Overlapping loops therefore fill once rather than
                    // cancelling.
                    if (previous == 0 && winding != 0)
                    {
                        from = x;
                    }
                    else if (previous != 0 && winding == 0)
                    {
                        AddSpan(coverageSum, from, x);
                    }
                }
            }

            var offset = row * width;
            for (var x = 0; x < width; x++)
            {
                // Each sub-row adds at most 1 per pixel. A pixel fully covered on 12 of its 16
                // sub-rows gives 0.75, which becomes 191.
                var clamped = Math.Clamp(coverageSum[x] / subRows, 0, 1);
                coverage[offset + x] = (byte)Math.Round(clamped * 255);
            }
        }

        return coverage;
    }

    /// <summary>
    /// Multiplies each pixel's alpha by its coverage, in place, leaving the colour channels as they
    /// are. Returns the number of pixels that end the operation with some alpha left.
    /// </summary>
    public static int Apply(Span<byte> bgra, int width, int height, ReadOnlySpan<byte> coverage)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(width, 0);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(height, 0);

        var pixels = width * height;
        if (bgra.Length < pixels * 4)
        {
            throw new ArgumentException($"A {width} by {height} BGRA8 image needs {pixels * 4} bytes; got {bgra.Length}.", nameof(bgra));
        }

        if (coverage.Length < pixels)
        {
            throw new ArgumentException($"A {width} by {height} image needs {pixels} coverage bytes; got {coverage.Length}.", nameof(coverage));
        }

        var visible = 0;
        for (var i = 0; i < pixels; i++)
        {
            var alphaIndex = (i * 4) + 3;
            // This is a rounded multiply: alpha 200 with coverage 128 gives (25600 + 127) / 255 =
            // 100.
            var alpha = (byte)((bgra[alphaIndex] * coverage[i] + 127) / 255);
            bgra[alphaIndex] = alpha;
            if (alpha != 0)
            {
                visible++;
            }
        }

        return visible;
    }

    /// <summary>
    /// Clips <c>[from, to)</c> to every pixel column it touches, weighted by how much of the column
    /// it actually covers. A fully covered column gains 1; the two ragged ends gain their measured
    /// fraction, which is what makes the edge track coordinates rather than pixel centres.
    /// </summary>
    private static void AddSpan(double[] row, double from, double to)
    {
        // Spans are clipped to the row, so an outline running past the image edge only fills the
        // pixels inside it.
        from = Math.Clamp(from, 0, row.Length);
        to = Math.Clamp(to, 0, row.Length);
        if (to <= from)
        {
            return;
        }

        var firstPixel = (int)Math.Floor(from);
        var lastPixel = (int)Math.Floor(to);
        if (firstPixel == lastPixel)
        {
            row[firstPixel] += to - from;
            return;
        }

        row[firstPixel] += firstPixel + 1 - from;
        for (var x = firstPixel + 1; x < lastPixel; x++)
        {
            row[x]++;
        }

        // The end was clamped to the row length, so lastPixel can equal it, and that column does
        // not exist.
        if (lastPixel < row.Length)
        {
            row[lastPixel] += to - lastPixel;
        }
    }

    /// <summary>
    /// One non-horizontal edge, with its vertical extent, its winding direction (+1 running down,
    /// -1 running up) and the crossing at a height computed as
    /// <c>x = x0 + (y - y0) * (x1 - x0) / (y1 - y0)</c>.
    /// </summary>
    private readonly struct Edge
    {
        private readonly double _x0;
        private readonly double _y0;
        private readonly double _slope;

        public Edge(double ax, double ay, double bx, double by)
        {
            _x0 = ax;
            _y0 = ay;
            _slope = (bx - ax) / (by - ay);
            Top = Math.Min(ay, by);
            Bottom = Math.Max(ay, by);
            // By, which is the later point, decides the direction: an edge running down adds +1
            // and one running up adds -1.
            Winding = by > ay ? 1 : -1;
        }

        public double Top { get; }

        public double Bottom { get; }

        public int Winding { get; }

        public double XAt(double y)
        {
            return _x0 + ((y - _y0) * _slope);
        }
    }
}
