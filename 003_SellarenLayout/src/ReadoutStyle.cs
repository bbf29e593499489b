namespace Sellaren.Layout;

/// <summary>How a stats panel shows its figures.</summary>
public enum ReadoutStyle
{
    /// <summary>Seven-segment digits in the panel's own chrome.</summary>
    Segmented,
    /// <summary>Segment digits in reverse order, without chrome or caption.</summary>
    Rhythmic,
    /// <summary>Plain LED digits.</summary>
    Led,
}
