using System.IO.Compression;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sellaren.Core.Storage;
using Sellaren.Layout;

namespace Sellaren.WinUI;

/// <summary>Writes raw sound ROM bytes into a .sellaren archive and keeps the bundle's profile.json in step.</summary>
internal static class BundleSoundRomWriter
{
    /// <summary>
    /// Stores <paramref name="bytes"/> under <paramref name="storedName"/>, first deleting the bundle's existing
    /// sound ROM (as the scanner finds it) and any entry of the same name, then points <c>soundRom</c> in
    /// profile.json at the new name. The archive is rebuilt through <see cref="AtomicFile"/> so a crash leaves
    /// the previous bundle whole.
    /// </summary>
    public static bool Write(string bundlePath, string storedName, byte[] bytes)
    {
        try
        {
            return AtomicFile.Update(
                bundlePath,
                tmpPath =>
                {
                    using var stream = File.Open(tmpPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    // Declared after the stream so it is disposed first; the zip's central
                    // directory is written on dispose, before the stream closes.
                    using var archive = new ZipArchive(stream, ZipArchiveMode.Update);

                    // Computed before the new entry is written, so the scan sees only the ROMs already in the bundle.
                    var roms = archive.Entries.Where(e => !e.FullName.Contains('/') && BundleEntries.IsRomName(e.Name)).ToList();
                    var scan = RomScanner.Scan([.. roms.Select(e => e.Name)]);

                    // The existing sound ROM, if the scanner found one, is removed.
                    if (scan.SoundFile is { } obsoleted)
                        roms.FirstOrDefault(e => string.Equals(e.Name, obsoleted, StringComparison.OrdinalIgnoreCase))?.Delete();

                    // And the write target itself, so a re-import of the same ROM replaces it rather than appending a second entry.
                    archive.Entries.FirstOrDefault(e => string.Equals(e.FullName, storedName, StringComparison.OrdinalIgnoreCase))?.Delete();

                    // The block closes the new entry's stream before profile.json is opened.
                    using (var entryStream = archive.CreateEntry(storedName, CompressionLevel.Optimal).Open())
                        entryStream.Write(bytes, 0, bytes.Length);

                    var profile = BundleJsonFieldWriter.FindEntry(archive, "profile.json");
                    // A bundle without profile.json still gets the ROM and reports success.
                    if (profile is null)
                        return true;

                    var rewritten = SetSoundRom(BundleJsonFieldWriter.ReadText(profile), storedName);
                    // A profile whose root isn't a JSON object is left untouched, and the ROM
                    // write still succeeds.
                    if (rewritten is not null)
                        BundleJsonFieldWriter.ReplaceEntry(archive, profile, rewritten);
                    return true;
                });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            // Only these I/O, access, zip and JSON failures become false; any other exception
            // propagates.
            return false;
        }
    }

    /// <summary>Sets <c>soundRom</c>; anything else in the profile is left exactly as it was.</summary>
    public static string? SetSoundRom(string? json, string storedName)
    {
        // Malformed JSON throws JsonException here, which Write turns into false.
        if (json is null || JsonNode.Parse(json) is not JsonObject profile)
            return null;

        profile["soundRom"] = storedName;
        return profile.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }
}
