namespace Sellaren.Layout.Arcade;

/// <summary>A machine that may be placed on an arcade sheet.</summary>
public sealed record ArcadeCandidate(string BundlePath, string DisplayName, string Family, double CanvasAspect,
    string? PhotoSkinId = null)
{
    /// <summary>Whether the machine has a photo skin.</summary>
    public bool IsDx => PhotoSkinId is not null;

    /// <summary>
    /// Only the last path segment, so machines in different folders can share it.
    /// </summary>
    public string FileName => Path.GetFileName(BundlePath);
}
