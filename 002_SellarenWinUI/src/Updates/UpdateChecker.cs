using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Sellaren.WinUI.Updates;

/// <summary>
/// Talks to the update server: reads its manifest, fetches the published corrections table, and
/// downloads and starts a release's installer. The server's address is a setting, the
/// <c>SELLAREN_UPDATE_MANIFEST</c> environment variable; without it nothing is asked.
/// </summary>
public static partial class UpdateChecker
{
    /// <summary>The environment variable naming the manifest's address.</summary>
    public const string ManifestAddressVariable = "SELLAREN_UPDATE_MANIFEST";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private static readonly JsonSerializerOptions ManifestJson = new(JsonSerializerDefaults.Web);

    /// <summary>The manifest's address, or null when none is set.</summary>
    public static Uri? ManifestAddress =>
        Uri.TryCreate(Environment.GetEnvironmentVariable(ManifestAddressVariable)?.Trim(), UriKind.Absolute, out var address) ? address : null;

    /// <summary>The published manifest, or null when no address is set or the server cannot be read.</summary>
    public static Task<UpdateManifest?> FetchManifestAsync(CancellationToken cancel = default) =>
        ManifestAddress is { } address ? FetchManifestAsync(address, cancel) : Task.FromResult<UpdateManifest?>(null);

    /// <summary>The manifest at <paramref name="address"/>; null when it cannot be read or names no version and installer.</summary>
    internal static async Task<UpdateManifest?> FetchManifestAsync(Uri address, CancellationToken cancel)
    {
        try
        {
            var manifest = await Http.GetFromJsonAsync<UpdateManifest>(address, ManifestJson, cancel);
            return manifest is { Version.Length: > 0, InstallerUrl.Length: > 0, InstallerSha256.Length: > 0 } ? manifest : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            OpenLog.Write($"update: the manifest at {address} could not be read: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Downloads the manifest's installer, checks it against the published hash and starts it.
    /// Null once the installer runs; otherwise the sentence that says why it did not.
    /// </summary>
    public static async Task<string?> DownloadAndLaunchAsync(UpdateManifest manifest, IProgress<double> progress, CancellationToken cancel)
    {
        if (!Uri.TryCreate(manifest.InstallerUrl, UriKind.Absolute, out var address))
            return "The update names no installer that can be downloaded.";
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SELLAREN-update")).FullName;
        string installer = Path.Combine(folder, Path.GetFileName(address.LocalPath) is { Length: > 0 } name ? name : "setup.exe");
        try
        {
            using var response = await Http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancel);
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;
            await using (var source = await response.Content.ReadAsStreamAsync(cancel))
            await using (var file = File.Create(installer))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancel)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancel);
                    done += read;
                    if (total > 0) progress.Report((double)done / total.Value);
                }
            }
            await using (var check = File.OpenRead(installer))
            {
                string hash = Convert.ToHexString(await SHA256.HashDataAsync(check, cancel));
                if (!string.Equals(hash, manifest.InstallerSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(installer);
                    return "The downloaded update did not match the published one, so it was not started. Try again later.";
                }
            }
            using var started = Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            return started is null ? "The update's installer did not start." : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
                                       or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            OpenLog.Write($"update: {address} was not installed: {ex.Message}");
            return "The update could not be downloaded: " + ex.Message;
        }
    }
}
