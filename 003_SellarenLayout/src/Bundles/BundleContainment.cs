namespace Sellaren.Layout.Bundles;

/// <summary>Whether a bundle carries every file it needs. <see cref="AlreadyContained"/> is <see cref="SelfContained"/>
/// and <see cref="CanRepack"/> is <see cref="FilesOnDisk"/>.</summary>
public enum BundleContainment
{
    /// <summary>Everything is inside the bundle.</summary>
    SelfContained,
    /// <summary>Some files are beside it on disk and can be packed in.</summary>
    FilesOnDisk,
    /// <summary>Some files can be found nowhere.</summary>
    FilesMissing,
    /// <summary>It is one unit of a linked layout.</summary>
    Linked,
    AlreadyContained = SelfContained,
    CanRepack = FilesOnDisk,
}
