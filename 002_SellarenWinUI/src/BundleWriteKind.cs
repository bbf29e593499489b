namespace Sellaren.WinUI;

/// <summary>How a change to the open layout's bundle is written, once its destination is resolved.</summary>
internal enum BundleWriteKind
{
    /// <summary>No file can take the change: it lasts for this session only.</summary>
    SessionOnly,

    /// <summary>The layout came from a legacy file: a SELLAREN copy is saved first, and the change lands in it.</summary>
    SaveCopyFirst,

    /// <summary>The legacy layout's SELLAREN copy is already there: it is reported, never written over.</summary>
    TargetTaken,

    /// <summary>The change is written into the open bundle itself.</summary>
    InPlace,
}
