namespace Sellaren.Layout;

/// <summary>How a reel is drawn.</summary>
public enum ReelStyle
{
    /// <summary>A band of symbols behind a window.</summary>
    Strip,
    /// <summary>A disc turning behind a slot.</summary>
    Disc,
    /// <summary>A fixed picture of the reel.</summary>
    Static,
    /// <summary>A spinning wheel.</summary>
    Spinner,
    /// <summary>An animated band.</summary>
    Animated,
}
