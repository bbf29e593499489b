namespace Sellaren.Layout.Editing.Bloom;

/// <summary>The artwork's outline: a round shape, or the union of the lamp's cells. Anything outside it
/// is cleared to transparency. Screen-free so the cut is tested without a surface.</summary>
public static class ArtworkMask
{
    /// <summary>A key that changes whenever the shape does: "round" when round is set, otherwise the
    /// cells' bounds when there are any, or nothing.</summary>
    public static string Signature(IReadOnlyList<LampCell>? cells, bool round) => round ? "round" : cells is not { Count: > 0 }
        ? string.Empty
        : string.Join(";", cells.Select(cell => string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{cell.X:F4},{cell.Y:F4},{cell.Width:F4},{cell.Height:F4}")));

    /// <summary>Whether the shape holds anything back at all: without it the artwork is cut as a
    /// rectangle, which it already is.</summary>
    public static bool IsShaped(IReadOnlyList<LampCell>? cells, bool round) => round || cells is { Count: > 0 };

    /// <summary>Clears every pixel the shape leaves uncovered, through to transparency. A round shape
    /// takes precedence over the cells. Returns the count of pixels cleared.</summary>
    public static int Apply(Span<byte> bgra, int width, int height, IReadOnlyList<LampCell>? cells, bool round)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(width, 0);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(height, 0);
        // The span may be longer than needed; only the first width * height * 4 bytes are read or
        // written.
        if (bgra.Length < width * height * 4)
            throw new ArgumentException(
                $"A {width} by {height} BGRA8 image needs {width * height * 4} bytes; got {bgra.Length}.", nameof(bgra));
        // An unshaped mask leaves the pixels untouched and reports nothing cleared.
        if (!IsShaped(cells, round)) return 0;
        int cleared = 0;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // A round shape wins: the cells are not consulted when round is set.
                bool inside = round ? InsideEllipse(x, y, width, height) : InsideCells(x, y, width, height, cells!);
                if (inside) continue;
                int index = (y * width + x) * 4;
                // Only alpha is zeroed and colour bytes are left as they were. Pixels that are
                // already transparent are not counted, so the result is the number actually
                // changed.
                if (bgra[index + 3] == 0) continue;
                bgra[index + 3] = 0;
                cleared++;
            }
        }
        return cleared;
    }

    /// <summary>Centres of texels count, so a round cut through a row or column of texels keeps to its own
    /// edge rather than biting into it.</summary>
    private static bool InsideEllipse(int x, int y, int width, int height)
    {
        double dx = (x + 0.5) / width - 0.5;
        double dy = (y + 0.5) / height - 0.5;
        // The ellipse fills the image, with radius 0.5 in unit space, hence 0.25. For example, in
        // a 4 by 4 image, pixel (0, 0) gives 0.28125 and is cleared.
        return dx * dx + dy * dy <= 0.25;
    }

    private static bool InsideCells(int x, int y, int width, int height, IReadOnlyList<LampCell> cells)
    {
        // Cells are in fractions of the image. Their right and bottom edges are exclusive, so a
        // texel centre lying exactly on one falls outside that cell.
        double u = (x + 0.5) / width, v = (y + 0.5) / height;
        foreach (LampCell cell in cells)
        {
            if (u >= cell.X && u < cell.X + cell.Width && v >= cell.Y && v < cell.Y + cell.Height) return true;
        }
        return false;
    }
}
