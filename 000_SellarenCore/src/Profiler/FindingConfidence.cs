namespace Sellaren.Core.Profiler;

/// <summary>How sure a profile finding is.</summary>
public enum FindingConfidence
{
    /// <summary>Carried over from the donor profile unchanged.</summary>
    Inherited,
    /// <summary>Worked out from this ROM itself.</summary>
    Derived,
    /// <summary>Could not be determined.</summary>
    Unknown,
}
