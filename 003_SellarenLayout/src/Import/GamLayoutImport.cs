namespace Sellaren.Layout.Import;

/// <summary>
/// The one rule for using a set's GAM, so an automatic open and a re-import obey it alike: the GAM names
/// the layout to show, and the plain glass is used only when that exact FML cannot be imported.
/// </summary>
public static class GamLayoutImport
{
    /// <summary>
    /// The imported layout the GAM names — no fallback. When the GAM names no layout, both are <c>null</c>;
    /// when the named file is missing or cannot be imported, the status says why and the caller keeps the
    /// plain glass.
    /// </summary>
    public static (FmlImport? Import, string? Status) Import(string gamPath, GamFile gam, IFmlBoardBinding binding)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);
        ArgumentNullException.ThrowIfNull(gam);
        ArgumentNullException.ThrowIfNull(binding);

        string? named = gam.Layout;
        // An empty Layout value counts as no layout, so there is no status and no error.
        if (named is not { Length: > 0 })
        {
            return (null, null);
        }

        string? file = SetFolder.Find(gamPath, named);
        // A file that exists but is not an FML is reported the same way as a missing one.
        if (file is null || !FmlImporter.IsLayoutFile(file))
        {
            return (null, $"Its layout {named} is not a readable .fml in the set's folder, so the plain glass is shown.");
        }

        try
        {
            return (new FmlImporter(null).Import(file, binding), null);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or UnauthorizedAccessException or ArgumentException or FormatException or SixLabors.ImageSharp.ImageFormatException)
        {
            return (null, $"Its layout {named} could not be imported ({ex.Message}), so the plain glass is shown.");
        }
    }
}
