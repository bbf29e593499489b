namespace Sellaren.Layout.Editing;

/// <summary>Which part of a lamp spot a drag takes.</summary>
public enum LampSpotPart
{
    /// <summary>The spot itself.</summary>
    Move,
    /// <summary>The edge of its lit core.</summary>
    Radius,
    /// <summary>The edge of its glow.</summary>
    Feather,
}
