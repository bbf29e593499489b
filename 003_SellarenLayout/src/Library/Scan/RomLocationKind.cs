namespace Sellaren.Layout.Library.Scan;

/// <summary>Where a ROM a layout names was found.</summary>
public enum RomLocationKind
{
    NotFound,
    /// <summary>A loose file beside the layout.</summary>
    File,
    /// <summary>A member of a zip beside the layout.</summary>
    ZipMember,
    /// <summary>In a zip not yet on this machine.</summary>
    InCloudZip,
    /// <summary>Inside the layout bundle itself.</summary>
    InsideBundle,
}
