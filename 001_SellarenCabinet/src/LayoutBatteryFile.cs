namespace Sellaren.Cabinet;

/// <summary>
/// The writable RAM-clear file the cabinet resolves for one layout,
/// so the terminal shows the file the machine persists to.
///
/// <para>
/// The layout is read, its manifest takes the given id, and the
/// board's platform names the file.  A layout that cannot be read,
/// names no board, or names a board no platform knows yields
/// <c>null</c>.
/// </para>
/// </summary>
public static class LayoutBatteryFile
{
    public static string? Of(string layoutPath, string? layoutId)
    {
        // A blank path throws instead of returning null.
        ArgumentException.ThrowIfNullOrWhiteSpace(layoutPath);

        Sellaren.Layout.LayoutBundle bundle;
        try
        {
            bundle = Sellaren.Layout.LayoutBundleReader.ReadFile(layoutPath);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A layout that cannot be read names no board and
            // therefore no file: the layout's own load is where the
            // problem is reported.
            return null;
        }

        if (string.IsNullOrEmpty(bundle.Manifest.Board))
        {
            return null;
        }

        // The given id replaces the manifest's own, even when it is null, before the platform
        // names the file. This way the path follows the id the cabinet uses.
        bundle.Manifest = bundle.Manifest with { Id = layoutId };
        try
        {
            // Failures from both the platform lookup and the path lookup give null.
            return CabinetPlatforms.For(bundle.Manifest.Board).BatteryPathFor(bundle, layoutPath);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A board the platform contract does not know names
            // no file — the layout's own load reports that.
            return null;
        }
    }
}
