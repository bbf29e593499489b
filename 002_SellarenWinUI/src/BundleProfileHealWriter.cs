using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sellaren.Layout;

namespace Sellaren.WinUI;

/// <summary>
/// Writes the published corrections into a bundle's own profiles, the master's and each station's,
/// so the file carries its fixes and no longer needs correcting on load.
/// </summary>
internal static class BundleProfileHealWriter
{
    /// <summary>
    /// Corrects the profiles of the bundle at <paramref name="bundlePath"/>, which must still hold
    /// the layout <paramref name="layoutId"/>, and writes it back; the bundle as written, or the
    /// reason it could not be.
    /// </summary>
    public static bool TryWrite(string bundlePath, string? layoutId, out LayoutBundle? bundle, out string? failure)
    {
        bundle = null;
        try
        {
            var read = LayoutBundleReader.ReadFile(bundlePath);
            if (!string.Equals(read.Manifest.Id, layoutId, StringComparison.Ordinal))
            {
                failure = "the file now holds another layout";
                return false;
            }
            Heal(read);
            foreach (var node in read.Nodes) Heal(node);
            LayoutBundleWriter.WriteFile(read, bundlePath);
            bundle = read;
            failure = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            failure = ex.Message;
            return false;
        }
    }

    /// <summary>Writes the corrections for the bundle's program into its profile text.</summary>
    private static void Heal(LayoutBundle bundle)
    {
        if (bundle.GameRom() is not { } rom || bundle.ProfileJson is null || JsonNode.Parse(bundle.ProfileJson) is not JsonObject root) return;
        var sha = Convert.ToHexString(SHA256.HashData(rom)).ToLowerInvariant();
        if (App.ProfileHeals.Apply(root, sha, bundle.Manifest.Board, "program") > 0)
            bundle.ProfileJson = root.ToJsonString();
    }
}
