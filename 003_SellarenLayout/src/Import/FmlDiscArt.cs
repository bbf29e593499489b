using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Sellaren.Layout.Import;

/// <summary>The printed pictures an overlay leaves for the backdrop beneath it.</summary>
internal static class FmlDiscArt
{
    /// <summary>The key colour an overlay marks its see-through parts with.</summary>
    public static readonly Rgba32 Transparent = new(201, 177, 211);

    /// <summary>Overlays in order from the back, each stretched to the given size.
    /// <c>null</c> when there is nothing to draw.</summary>
    public static Image<Rgba32>? Overlay(IEnumerable<Image<Rgba32>> layers,
                                         int width, int height)
    {
        // The image is made only on the first drawable layer, so no layers, only null ones, or a
        // size below 1 returns null. The caller owns the result.
        Image<Rgba32>? result = null;
        foreach (var layer in layers)
        {
            if (layer is null || width < 1 || height < 1) continue;
            result ??= new Image<Rgba32>(width, height);
            // Nearest-neighbour keeps key-coloured pixels exact. A blending sampler would mix them
            // with their neighbours, and they would no longer equal Transparent.
            using var fitted = layer.Clone(
                c => c.Resize(new ResizeOptions { Size = new Size(width, height),
                                                  Mode = ResizeMode.Stretch,
                                                  Sampler = KnownResamplers.NearestNeighbor }));
            result.Mutate(c => c.DrawImage(fitted, new Point(0, 0), 1f));
        }
        return result;
    }

    /// <summary>The ring an overlay's picture shows through, as distances from the
    /// centre where 1 is the picture's edge: from the first ring that is not hole out
    /// to the next ring that is hole again, or without limit where none follows.
    /// <c>null</c> where no pixel of the overlay has the transparent key colour.</summary>
    public static (double Inner, double Outer)? Window(Image<Rgba32> overlay)
    {
        var halfX = overlay.Width / 2.0;
        var halfY = overlay.Height / 2.0;
        // One ring per pixel of the shorter half.
        var unit = Math.Min(halfX, halfY);

        // Distances run from the centre to a corner.
        var bins = (int)Math.Ceiling(Math.Sqrt(2) * unit) + 1;
        // For example, at 100 × 60 the unit is 30 and there are ceil(42.43) + 1 = 44 bins. The
        // corner pixel reaches about 1.395, which is bin 41, so the index stays in range.
        var all = new int[bins];
        var holes = new int[bins];
        var any = false;
        overlay.ProcessPixelRows(rows =>
        {
            for (var y = 0; y < rows.Height; y++)
            {
                var row = rows.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    var bin = (int)(Distance(x, y, halfX, halfY) * unit);
                    all[bin]++;
                    if (row[x] != Transparent) continue;
                    holes[bin]++;
                    any = true;
                }
            }
        });
        if (!any) return null;

        // A ring is hole where at least half of it is, so one stray pixel in the
        // middle of the drawing does not move the window. The outer limit is where
        // the drawing ends.
        bool hole(int ring) => all[ring] > 0 && holes[ring] * 2 >= all[ring];
        // A ring with no pixels counts as drawing, and a ring that is exactly half key colour
        // counts as hole. Where every ring is hole, Inner lands past the corners and Cut clears
        // the whole picture.
        var first = 0;
        while (first < bins && hole(first)) first++;
        var inner = first;
        while (inner < bins && !hole(inner)) inner++;
        // For example, with unit 30, first 12 and inner 27 the result is (0.4, 0.9).
        return (first / unit, inner < bins ? inner / unit : double.PositiveInfinity);
    }

    /// <summary>Clears everything outside the viewport, <paramref name="window" /> as
    /// <see cref="Window" /> reports one.</summary>
    public static void Cut(Image<Rgba32> picture, (double Inner, double Outer) window)
    {
        // Distances are scaled to this picture's own size, so a window taken from an overlay also
        // fits a picture of another size.
        var halfX = picture.Width / 2.0;
        var halfY = picture.Height / 2.0;
        picture.ProcessPixelRows(rows =>
        {
            for (var y = 0; y < rows.Height; y++)
            {
                var row = rows.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    var d = Distance(x, y, halfX, halfY);
                    // The range is half-open: a pixel at exactly Inner is kept, and one at exactly
                    // Outer is cleared.
                    if (d >= window.Inner && d < window.Outer) continue;
                    row[x] = new Rgba32(0, 0, 0, 0);
                }
            }
        });
    }

    /// <summary>Makes the overlay's key colour truly transparent, reporting whether
    /// any other visible pixel remains.</summary>
    public static bool ClearTransparent(Image<Rgba32> overlay)
    {
        var shows = false;
        overlay.ProcessPixelRows(rows =>
        {
            for (var y = 0; y < rows.Height; y++)
            {
                var row = rows.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    ref var p = ref row[x];
                    // The three-argument constructor gives Transparent full alpha, and equality
                    // compares all four channels. A key pixel that is partly transparent is
                    // therefore left alone and counts as showing.
                    if (p == Transparent) p = new Rgba32(0, 0, 0, 0);
                    else if (p.A != 0) shows = true;
                }
            }
        });
        return shows;
    }

    /// <summary>How far from the centre a point reaches, the picture's edge being 1.</summary>
    private static double Distance(int x, int y, double halfX, double halfY)
    {
        // Measured from the pixel's centre.
        var dx = (x + 0.5 - halfX) / halfX;
        // Each axis is scaled by its own half, so on a non-square picture equal distances trace an
        // ellipse. Edge midpoints come out near 1 and corners near √2.
        var dy = (y + 0.5 - halfY) / halfY;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
