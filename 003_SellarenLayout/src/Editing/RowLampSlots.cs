namespace Sellaren.Layout.Editing;

/// <summary>One slot on a row-lamp ladder: its position, and the bulb sitting in it if there is one.
/// <see cref="Index"/> is negative where the reel has no bulb at a fixed position, which is a slot you
/// can add one to.</summary>
public readonly record struct RowLampSlot(double Position, int Index)
{
    /// <summary>Whether a bulb is stored in this slot, as opposed to a place one could be added.</summary>
    public bool IsStored => Index >= 0;
}

/// <summary>Reading and growing a reel's row-lamp ladder, screen-free so the Inspector tests without
/// building a connected window. The ladder is the fixed slots plus whatever lamps the reel carries.</summary>
public static class RowLampSlots
{
    /// <summary>The fixed slots, in reading order down a vertical ladder's symbol and along a horizontal
    /// one's. A disc has none.</summary>
    public static IReadOnlyList<double> FixedPositions { get; } = [-1, 0, 1];

    /// <summary>Every slot of <paramref name="reel"/>: the fixed slots first where they exist, then
    /// any other lamp in the order it is stored.</summary>
    public static IReadOnlyList<RowLampSlot> For(ReelElement reel)
    {
        ArgumentNullException.ThrowIfNull(reel);
        IReadOnlyList<ReelRowLamp> lamps = reel.EffectiveRowLamps;
        var slots = new List<RowLampSlot>();
        var used = new HashSet<int>();
        bool fixedSlots = reel.Style != ReelStyle.Disc;
        if (fixedSlots)
        {
            foreach (double position in FixedPositions)
            {
                // -1 marks an empty fixed slot, which is one a bulb can be added to.
                int index = -1;
                for (int i = 0; i < lamps.Count; i++)
                {
                    // The used set lets each lamp fill at most one slot. If two lamps share a
                    // fixed position, the first fills the slot and the second is listed later as
                    // an extra.
                    if (!used.Contains(i) && lamps[i].Position == position) { index = i; break; }
                }
                if (index >= 0) used.Add(index);
                slots.Add(new RowLampSlot(position, index));
            }
        }
        for (int i = 0; i < lamps.Count; i++)
        {
            // Leftover lamps keep their stored order, including duplicates of fixed positions.
            if (!used.Contains(i)) slots.Add(new RowLampSlot(lamps[i].Position, i));
        }
        return slots;
    }

    /// <summary>The position a fresh bulb would take: the win line where it is free, then whole steps
    /// either side of it, nearest first, so repeated Adds spread out rather than stacking. Fixed slots
    /// count as taken except on a disc.</summary>
    public static double NextFreePosition(ReelElement reel)
    {
        ArgumentNullException.ThrowIfNull(reel);
        var taken = new HashSet<double>(reel.EffectiveRowLamps.Select(row => row.Position));
        // Fixed positions count as taken even when empty, so an empty ladder's first fresh bulb
        // goes to -2, then 2, then -3.
        if (reel.Style != ReelStyle.Disc) taken.UnionWith(FixedPositions);
        // The taken set is finite, so some step always finds a free position.
        for (int step = 0; ; step++)
        {
            // Positions are tried in the order 0, -1, 1, -2, 2 and onwards, nearest the win line
            // first.
            foreach (double position in step == 0 ? new[] { 0.0 } : [-step, step])
            {
                if (!taken.Contains(position)) return position;
            }
        }
    }

    /// <summary>The label the Inspector shows for a slot's position. A vertical ladder reads top, middle
    /// and bottom; a horizontal one reads left, centre and right. A disc reads round its own win line.</summary>
    public static string Label(ReelElement reel, double position)
    {
        ArgumentNullException.ThrowIfNull(reel);
        // A disc's other positions print to one decimal place at most, so 2 reads "Slot lamp (2)"
        // and 1.5 reads "Slot lamp (1.5)".
        if (reel.Style == ReelStyle.Disc) return position == 0 ? "Slot lamp (win line)" : $"Slot lamp ({position:0.#})";
        string? along = position switch
        {
            -1 => reel.Orientation == ReelOrientation.Horizontal ? "left" : "top",
            0 => reel.Orientation == ReelOrientation.Horizontal ? "centre, win line" : "middle, win line",
            1 => reel.Orientation == ReelOrientation.Horizontal ? "right" : "bottom",
            _ => null
        };
        // Any position outside the fixed three, for example 2, reads "Row lamp at 2".
        return along == null ? $"Row lamp at {position:0.#}" : $"Row lamp ({along})";
    }
}
