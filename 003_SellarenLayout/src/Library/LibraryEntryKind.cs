namespace Sellaren.Layout.Library;

/// <summary>What kind of file a library entry is.</summary>
public enum LibraryEntryKind
{
    /// <summary>A layout bundle or another openable layout.</summary>
    Bundle,
    /// <summary>A .gam program description with its board's files.</summary>
    Gam,
    /// <summary>A machine of the gallery.</summary>
    Machine,
}
