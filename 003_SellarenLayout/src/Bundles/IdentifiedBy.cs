namespace Sellaren.Layout.Bundles;

/// <summary>What told a board that a program is its own.</summary>
public enum IdentifiedBy
{
    /// <summary>The .gam's System line.</summary>
    GamSystem,
    /// <summary>The program's hash is one the board knows.</summary>
    KnownProgram,
    /// <summary>The program's bytes.</summary>
    Content,
}
