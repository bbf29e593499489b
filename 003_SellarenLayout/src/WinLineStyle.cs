namespace Sellaren.Layout;

/// <summary>How a pay line's cumulative payout is presented.</summary>
public enum WinLineStyle
{
    /// <summary>No line is drawn.</summary>
    None,
    /// <summary>A line across the winning symbols.</summary>
    Line,
}
