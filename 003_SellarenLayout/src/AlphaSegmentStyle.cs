namespace Sellaren.Layout;

/// <summary>
/// How the cells of an alphanumeric display are shaped and placed, in logical pixels.
/// </summary>
public sealed record AlphaSegmentStyle
{
    /// <summary>
    /// Valid values are 0 to 2. Other values render with set 1.
    /// </summary>
    public int Charset { get; init; } = 1;
    public bool SixteenSegment { get; init; } = true;

    /// <summary>Cell pitch in logical pixels.</summary>
    public double CellPitch { get; init; } = 14d;

    /// <summary>Where the first cell starts.</summary>
    public double FirstCellX { get; init; }
    public double Thickness { get; init; } = 2d;
    /// <summary>
    /// Half the gap is cut from each end of every segment.
    /// </summary>
    public double Gap { get; init; }
    public double HorizontalMargin { get; init; } = 5d;
    public double VerticalMargin { get; init; } = 4d;
    public double SlantDegrees { get; init; } = 5d;
    /// <summary>
    /// Measured as a percentage of the cell pitch from the cell's start.
    /// </summary>
    public double CentrePercent { get; init; } = 48d;
    public string UnlitColour { get; init; } = "#222222";
}
