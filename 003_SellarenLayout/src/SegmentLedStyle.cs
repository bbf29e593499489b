namespace Sellaren.Layout;

/// <summary>A colour preset for seven-segment digits.</summary>
public enum SegmentLedStyle
{
    Red,
    Amber,
    Green,
    Blue,
    White,
}
