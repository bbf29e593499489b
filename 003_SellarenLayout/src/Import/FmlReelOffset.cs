namespace Sellaren.Layout.Import;

/// <summary>
/// Where a reel's band stands in a layout's reel record, in the reel's own steps: the band start the
/// record saved (own property 3), turned by the term the board's drawing adds.
/// </summary>
public static class FmlReelOffset
{
    private const int BandProperty = 3;

    /// <summary>The band start the record saved.</summary>
    public static int Band(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return (int)record.SpecificInt(BandProperty);
    }

    /// <summary>The record's reel offset: its band start with <paramref name="cabinetOffset"/> added, mirrored for a reversed reel.</summary>
    public static int Of(FmlRecord record, bool reversed, int cabinetOffset = 0) => Of(reversed, cabinetOffset, Band(record));

    /// <summary>The reel offset of a band start: <paramref name="band"/> plus the term, or the term less the band for a reversed reel.</summary>
    public static int Of(bool reversed, int cabinetOffset, int band) => reversed ? cabinetOffset - band : band + cabinetOffset;

    /// <summary>
    /// The band start of a reel saved standing at <paramref name="stop"/>: the record's band turned on by
    /// that many stops of <paramref name="steps"/> / <paramref name="stops"/> steps, back for a reversed
    /// reel, kept within one turn.
    /// </summary>
    public static int SavedBand(FmlRecord record, bool reversed, int steps, int stops, int stop)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (steps <= 0 || stops <= 0)
        {
            return Band(record);
        }

        int turn = stop * (steps / stops) * (reversed ? -1 : 1);
        return ((Band(record) + turn) % steps + steps) % steps;
    }
}
