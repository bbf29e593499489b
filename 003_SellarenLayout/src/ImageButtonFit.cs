namespace Sellaren.Layout;

/// <summary>How a button's picture was drawn against its box.</summary>
public enum ImageButtonFit
{
    /// <summary>The picture fills the box edge to edge.</summary>
    Exact,
    /// <summary>The picture carries the padding the legacy layouts drew around it.</summary>
    LegacyPadded,
}
