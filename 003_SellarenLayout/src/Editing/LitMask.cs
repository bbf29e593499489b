namespace Sellaren.Layout.Editing;

/// <summary>
/// Finds the area a lit picture actually lights, by comparing it with the same
/// picture as the unlit board shows it.
/// </summary>
public static class LitMask
{
    /// <summary>The coverage of <paramref name="lit"/>, measured against <paramref name="unlit"/>.</summary>
    public static LitMaskResult Coverage(
        ReadOnlySpan<byte> lit, int width, int height,
        ReadOnlySpan<byte> unlit, int unlitWidth, int unlitHeight,
        LitMaskSettings settings)
    {
        // Both pictures are BGRA, four bytes per pixel, alpha last.
        Check(lit, width, height, "lit");
        Check(unlit, unlitWidth, unlitHeight, "unlit");
        ArgumentNullException.ThrowIfNull(settings);

        int pixels = width * height;
        int threshold = settings.ClampedThreshold;
        int feather = settings.ClampedFeather;

        // How far each pixel lit itself from the board, in the channel that moved
        // farthest, smoothed over its neighbours so a noisy lamp keeps its body.
        // A pixel the picture never covered keeps nothing.
        int[] difference = Smooth(Difference(lit, width, height, unlit, unlitWidth, unlitHeight), width, height);
        // Specks are dropped before holes are filled, so filling works on the cleaned core and a
        // filled hole is never removed again.
        bool[] core = new bool[pixels];
        for (int i = 0; i < pixels; i++)
        {
            core[i] = difference[i] >= threshold;
        }

        // A negative SpeckPixels means automatic. 0 or 1 keeps every patch.
        int speck = settings.SpeckPixels >= 0 ? settings.SpeckPixels : AutoSpeck(width, height);
        DropSpecks(core, width, height, speck);
        // Holes up to a quarter of the picture are filled, 2000 pixels for 100 by 80.
        FillHoles(core, width, height, pixels / 4);

        var coverage = new byte[pixels];
        int covered = 0;
        foreach (bool inside in core)
        {
            if (inside)
            {
                covered++;
            }
        }

        // With no core the distance transform would leave every pixel far away, so an all-zero
        // coverage is returned directly.
        if (covered == 0)
        {
            return new LitMaskResult(coverage, width, height, 0);
        }

        // Feathered by distance from the core, so the edge softens.
        float[] distance = DistanceFrom(core, width, height);
        // Adding 1 gives even a feather of 0 a one-pixel soft edge. With feather 2, fade is 3, and
        // a pixel at distance 1 gets x 2/3 and alpha 189.
        float fade = feather + 1f;
        for (int i = 0; i < pixels; i++)
        {
            float distanceIn = distance[i];
            // Core pixels have distance 0 and stay fully covered.
            if (distanceIn <= 0)
            {
                coverage[i] = 255;
                continue;
            }

            if (distanceIn >= fade)
            {
                continue;
            }

            // A smooth step, so there is no ring where full bright gives way.
            double x = 1 - distanceIn / fade;
            // The term 3x²−2x³ stays within 0 to 1 for x in (0, 1], so the byte cast cannot wrap.
            coverage[i] = (byte)Math.Round(255 * x * x * (3 - 2 * x));
        }

        return new LitMaskResult(coverage, width, height, covered);
    }

    /// <summary>
    /// Writes a coverage into a picture's alpha.
    ///
    /// When <paramref name="fromSolid"/> is set, each pixel's alpha becomes the
    /// coverage itself; otherwise the picture's own alpha is multiplied by the
    /// coverage. The colour channels are left as they are.
    /// </summary>
    public static void Apply(Span<byte> lit, int width, int height, ReadOnlySpan<byte> coverage, bool fromSolid)
    {
        Check(lit, width, height, "lit");

        int pixels = width * height;
        // Longer coverage is allowed; only the first width*height bytes are read.
        if (coverage.Length < pixels)
        {
            throw new ArgumentException(
                $"A {width} by {height} picture needs {pixels} coverage bytes; got {coverage.Length}.",
                nameof(coverage));
        }

        for (int i = 0; i < pixels; i++)
        {
            int alpha = fromSolid ? 255 : lit[i * 4 + 3];
            // The +127 rounds instead of truncating: alpha 200 at coverage 128 gives 100.
            lit[i * 4 + 3] = (byte)((alpha * coverage[i] + 127) / 255);
        }
    }

    /// <summary>
    /// Makes every pixel of a BGRA picture fully opaque; returns how many pixels it
    /// changed.
    /// </summary>
    public static int MakeSolid(Span<byte> bgra)
    {
        int changed = 0;
        // Index 3, stepping 4, visits each pixel's alpha byte.
        for (int i = 3; i < bgra.Length; i += 4)
        {
            if (bgra[i] != 255)
            {
                bgra[i] = 255;
                changed++;
            }
        }

        return changed;
    }

    /// <summary>True when any pixel sees through.</summary>
    public static bool HasSeeThrough(ReadOnlySpan<byte> bgra)
    {
        for (int i = 3; i < bgra.Length; i += 4)
        {
            if (bgra[i] != 255)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The lit picture laid over the unlit board by its own alpha, with the board
    /// scaled to the lit picture's size; the result is fully opaque.
    /// </summary>
    public static byte[] Composite(
        ReadOnlySpan<byte> lit, int width, int height,
        ReadOnlySpan<byte> unlit, int unlitWidth, int unlitHeight)
    {
        Check(lit, width, height, "lit");
        Check(unlit, unlitWidth, unlitHeight, "unlit");

        var bgra = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            // The board is sampled nearest-neighbour at pixel centres. Lit 100 high over a board
            // 200 high maps y 10 to row 21. The clamp keeps the last row in range.
            int bgY = Math.Clamp((int)((y + 0.5) * unlitHeight / height), 0, unlitHeight - 1);
            for (int x = 0; x < width; x++)
            {
                int bgX = Math.Clamp((int)((x + 0.5) * unlitWidth / width), 0, unlitWidth - 1);
                int l = (y * width + x) * 4;
                int b = (bgY * unlitWidth + bgX) * 4;
                int alpha = lit[l + 3];
                for (int channel = 0; channel < 3; channel++)
                {
                    // A rounded "over" blend: alpha 0 shows the board, 255 shows the lit pixel.
                    // The board's own alpha is not used.
                    bgra[l + channel] = (byte)((lit[l + channel] * alpha + unlit[b + channel] * (255 - alpha) + 127) / 255);
                }

                bgra[l + 3] = 255;
            }
        }

        return bgra;
    }

    /// <summary>A few pixels for a small emblem, growing for larger pictures.</summary>
    public static int AutoSpeck(int width, int height) => Math.Max(3, width * height / 400);

    /// <summary>
    /// The size of each pixel's largest channel change against the board, taking the
    /// closest match within one pixel in any direction, so a picture cropped a
    /// fraction of a pixel off does not light its own edges.
    /// </summary>
    private static int[] Difference(
        ReadOnlySpan<byte> lit, int width, int height,
        ReadOnlySpan<byte> unlit, int unlitWidth, int unlitHeight)
    {
        var difference = new int[width * height];
        // Same-sized pictures skip the scaling arithmetic.
        bool direct = unlitWidth == width && unlitHeight == height;

        for (int y = 0; y < height; y++)
        {
            int bgY = direct ? y : Math.Clamp((int)((y + 0.5) * unlitHeight / height), 0, unlitHeight - 1);
            for (int x = 0; x < width; x++)
            {
                int bgX = direct ? x : Math.Clamp((int)((x + 0.5) * unlitWidth / width), 0, unlitWidth - 1);
                int l = (y * width + x) * 4;
                // A transparent lit pixel keeps difference 0, so it never joins the core.
                if (lit[l + 3] == 0)
                {
                    continue;
                }

                // The outer loop stops at the next row once an exact match is found, since nothing
                // can beat 0.
                int best = int.MaxValue;
                bool matched = false;
                for (int dy = -1; dy <= 1 && best > 0; dy++)
                {
                    int sy = bgY + dy;
                    if (sy < 0 || sy >= unlitHeight)
                    {
                        continue;
                    }

                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int sx = bgX + dx;
                        if (sx < 0 || sx >= unlitWidth)
                        {
                            continue;
                        }

                        int b = (sy * unlitWidth + sx) * 4;
                        // Transparent board pixels are not compared. If no neighbour is opaque,
                        // the difference stays 0.
                        if (unlit[b + 3] == 0)
                        {
                            continue;
                        }

                        // Largest change over blue, green and red, ignoring alpha: (10,200,30)
                        // against (12,180,30) gives 20.
                        int change = Math.Abs(lit[l] - unlit[b]);
                        change = Math.Max(change, Math.Abs(lit[l + 1] - unlit[b + 1]));
                        change = Math.Max(change, Math.Abs(lit[l + 2] - unlit[b + 2]));
                        best = Math.Min(best, change);
                        matched = true;
                    }
                }

                difference[y * width + x] = matched ? best : 0;
            }
        }

        return difference;
    }

    /// <summary>
    /// A 3x3 mean of the difference, averaged over the neighbours inside the picture:
    /// a noisy lamp still holds a body where each pixel alone dips under the
    /// threshold.
    /// </summary>
    private static int[] Smooth(int[] values, int width, int height)
    {
        var smoothed = new int[values.Length];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int total = 0;
                int counted = 0;
                for (int dy = -1; dy <= 1; dy++)
                {
                    int sy = y + dy;
                    if (sy < 0 || sy >= height)
                    {
                        continue;
                    }

                    for (int dx = -1; dx <= 1; dx++)
                    {
                        int sx = x + dx;
                        if (sx < 0 || sx >= width)
                        {
                            continue;
                        }

                        total += values[sy * width + sx];
                        counted++;
                    }
                }

                // Rounded mean over neighbours inside the picture: 4 at a corner, 6 on an edge, 9
                // inside. The pixel itself is always counted, so counted is never 0.
                smoothed[y * width + x] = (total + counted / 2) / counted;
            }
        }

        return smoothed;
    }

    /// <summary>Removes patches smaller than <paramref name="speck"/> pixels, in 8-connected terms.</summary>
    private static void DropSpecks(bool[] core, int width, int height, int speck)
    {
        // Every patch has at least one pixel, so a limit of 1 or less drops nothing.
        if (speck <= 1)
        {
            return;
        }

        // Lit patches join diagonally while holes join only straight, so a ring closed only at its
        // corners still encloses its hole.
        foreach (List<int> patch in Patches(core, width, height, wanted: true, eightWay: true))
        {
            if (patch.Count < speck)
            {
                foreach (int index in patch)
                {
                    core[index] = false;
                }
            }
        }
    }

    /// <summary>
    /// Fills the holes inside the lamp, no larger than <paramref name="largest"/>
    /// pixels, while keeping any gap that reaches the picture's edge.
    /// </summary>
    private static void FillHoles(bool[] core, int width, int height, int largest)
    {
        foreach (List<int> patch in Patches(core, width, height, wanted: false, eightWay: false))
        {
            if (patch.Count > largest)
            {
                continue;
            }

            bool open = false;
            foreach (int index in patch)
            {
                int x = index % width;
                int y = index / width;
                // A patch touching the border is outside the lamp. Without this check a small
                // background region at the edge would be filled.
                if (x == 0 || y == 0 || x == width - 1 || y == height - 1)
                {
                    open = true;
                    break;
                }
            }

            if (!open)
            {
                foreach (int index in patch)
                {
                    core[index] = true;
                }
            }
        }
    }

    /// <summary>The connected patches of pixels whose flag is <paramref name="wanted"/>, as pixel indices.</summary>
    private static List<List<int>> Patches(bool[] flags, int width, int height, bool wanted, bool eightWay)
    {
        var patches = new List<List<int>>();
        var visited = new bool[flags.Length];
        var stack = new Stack<int>();

        // An explicit stack, marked at push time, visits each pixel once and keeps even a
        // picture-wide patch off the call stack.
        for (int start = 0; start < flags.Length; start++)
        {
            if (visited[start] || flags[start] != wanted)
            {
                continue;
            }

            var patch = new List<int>();
            visited[start] = true;
            stack.Push(start);
            while (stack.Count > 0)
            {
                int index = stack.Pop();
                patch.Add(index);
                int px = index % width;
                int py = index / width;
                for (int dy = -1; dy <= 1; dy++)
                {
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dy == 0)
                        {
                            continue;
                        }

                        if (!eightWay && dx != 0 && dy != 0)
                        {
                            continue;
                        }

                        int nx = px + dx;
                        int ny = py + dy;
                        if (nx < 0 || ny < 0 || nx >= width || ny >= height)
                        {
                            continue;
                        }

                        int next = ny * width + nx;
                        if (visited[next] || flags[next] != wanted)
                        {
                            continue;
                        }

                        visited[next] = true;
                        stack.Push(next);
                    }
                }
            }

            patches.Add(patch);
        }

        return patches;
    }

    /// <summary>
    /// A two-pass chamfer distance transform: straight neighbours count 3, diagonals
    /// 4 (a 3-4 mask), divided back out to roughly Euclidean distance.
    /// </summary>
    private static float[] DistanceFrom(bool[] core, int width, int height)
    {
        // A quarter of int.MaxValue leaves room to add 3 or 4 without overflow.
        const int Far = int.MaxValue / 4;
        var cost = new int[core.Length];
        for (int i = 0; i < core.Length; i++)
        {
            cost[i] = core[i] ? 0 : Far;
        }

        // This forward pass takes left and upper neighbours; the backward pass takes right and
        // lower. Together they cover all eight.
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x;
                int best = cost[index];
                if (x > 0)
                {
                    best = Math.Min(best, cost[index - 1] + 3);
                }

                if (y > 0)
                {
                    best = Math.Min(best, cost[index - width] + 3);
                    if (x > 0)
                    {
                        best = Math.Min(best, cost[index - width - 1] + 4);
                    }

                    if (x < width - 1)
                    {
                        best = Math.Min(best, cost[index - width + 1] + 4);
                    }
                }

                cost[index] = best;
            }
        }

        for (int y = height - 1; y >= 0; y--)
        {
            for (int x = width - 1; x >= 0; x--)
            {
                int index = y * width + x;
                int best = cost[index];
                if (x < width - 1)
                {
                    best = Math.Min(best, cost[index + 1] + 3);
                }

                if (y < height - 1)
                {
                    best = Math.Min(best, cost[index + width] + 3);
                    if (x < width - 1)
                    {
                        best = Math.Min(best, cost[index + width + 1] + 4);
                    }

                    if (x > 0)
                    {
                        best = Math.Min(best, cost[index + width - 1] + 4);
                    }
                }

                cost[index] = best;
            }
        }

        var distance = new float[core.Length];
        for (int i = 0; i < core.Length; i++)
        {
            // Dividing by 3 gives pixels: a straight step is 1, a diagonal 4/3, near √2.
            distance[i] = cost[i] / 3f;
        }

        return distance;
    }

    private static void Check(ReadOnlySpan<byte> bgra, int width, int height, string name)
    {
        // Sizes must be positive. The span may be longer than width*height*4; the extra bytes are
        // ignored.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(width, 0, nameof(width));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(height, 0, nameof(height));
        if (bgra.Length < width * height * 4)
        {
            throw new ArgumentException(
                $"A {width} by {height} BGRA8 image needs {width * height * 4} bytes; got {bgra.Length}.",
                name);
        }
    }
}
