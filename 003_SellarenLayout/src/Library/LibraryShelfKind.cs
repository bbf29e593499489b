namespace Sellaren.Layout.Library;

/// <summary>What a library shelf holds.</summary>
public enum LibraryShelfKind
{
    /// <summary>The games a saved search finds.</summary>
    Search,
    /// <summary>The games put on it by hand.</summary>
    List,
    /// <summary>The games an arcade grid opens.</summary>
    Arcade,
}
