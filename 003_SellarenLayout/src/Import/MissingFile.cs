namespace Sellaren.Layout.Import;

/// <summary>One file a layout pointed at and found missing.</summary>
public sealed record MissingFile(
    string LayoutName,
    string Reference,
    long? Size,
    string? Sha256)
{
    /// <summary>The file part of the reference, without the folder it pointed into.</summary>
    public string FileName
    {
        get
        {
            // Backslashes become slashes so that both styles split alike. A trailing slash is
            // dropped, so "art/reels/" gives "reels". With no slash, the whole reference is the
            // name.
            var trimmed = Reference.Replace('\\', '/').TrimEnd('/');
            var slash = trimmed.LastIndexOf('/');

            return slash < 0 ? trimmed : trimmed[(slash + 1)..];
        }
    }
}
