using Sellaren.Core.Boards.Electrocoin;

namespace Sellaren.WinUI.Updates;

/// <summary>The published layout corrections table, fetched with the manifest.</summary>
public static partial class UpdateChecker
{
    /// <summary>
    /// Puts the corrections table the manifest publishes into the layouts folder and has
    /// <paramref name="heals"/> load it; false when none is published, there is no layouts folder,
    /// or the table could not be fetched or loaded.
    /// </summary>
    public static async Task<bool> TryRefreshHealsAsync(UpdateManifest manifest, string? layoutsFolder, BundleProfileHeals heals,
        CancellationToken cancel = default)
    {
        if (!Uri.TryCreate(manifest.CorrectionsUrl, UriKind.Absolute, out var address) || layoutsFolder is null || !Directory.Exists(layoutsFolder))
            return false;
        string target = Path.Combine(layoutsFolder, BundleProfileHeals.FileName);
        try
        {
            byte[] table = await Http.GetByteArrayAsync(address, cancel);
            await File.WriteAllBytesAsync(target + ".download", table, cancel);
            File.Move(target + ".download", target, overwrite: true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            OpenLog.Write($"update: the corrections table at {address} was not fetched: {ex.Message}");
            return false;
        }
        return heals.TryLoadFromLayoutsFolder(layoutsFolder);
    }
}
