using System.Security.Cryptography;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Harness.Profiler;

namespace Sellaren.Layout.Boards.Electrocoin;

/// <summary>
/// The local reference ROMs the Profiler proves a profile from: game layouts on the shelf and
/// checkout profiles paired with loose ROM files. Files marked offline or cloud-only are skipped.
/// </summary>
public sealed class ElectrocoinProfileReferences
{
    readonly Dictionary<string, string> _bundleBySha;

    ElectrocoinProfileReferences(IReadOnlyList<ProfilerReference> references, Dictionary<string, string> bundleBySha)
    {
        References = references;
        _bundleBySha = bundleBySha;
    }

    /// <summary>The references, deduplicated by ROM image: the same game shelved twice is one candidate.</summary>
    public IReadOnlyList<ProfilerReference> References { get; }

    public static ElectrocoinProfileReferences Load(string? layoutsFolder, string? romsFolder,
        BundleProfileHeals? heals = null)
    {
        var references = new List<ProfilerReference>();
        // Case-insensitive so a caller's upper-case hex digest finds the lower-case keys Sha
        // produces.
        var bundleBySha = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);      // SHA-256 -> .sellaren path
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The Layouts folder: each Electrocoin bundle with a game ROM and a profile that validates
        // against it is a reference.
        if (layoutsFolder is not null && Directory.Exists(layoutsFolder))
        {
            foreach (var path in Enumerable.Where(Enumerable.SelectMany(BundleExtensions.Accepted,
                ext => Files(layoutsFolder, "*" + ext)), IsLocal))
            {
                try
                {
                    var bundle = LayoutBundleReader.ReadFile(path);
                    if (bundle.Manifest.Board != "electrocoin") continue;
                    if (bundle.GameRom() is not { } rom || string.IsNullOrWhiteSpace(bundle.ProfileJson)) continue;

                    // The profile is validated before the SHA is claimed, so a bundle that fails
                    // does not block a later valid copy of the same ROM.
                    var profile = BundleProfileLoader.LoadValidated(rom, bundle.ProfileJson, heals);
                    var sha = Sha(rom);
                    // The first valid bundle per ROM wins; later duplicates are neither referenced
                    // nor recorded in bundleBySha.
                    if (!seen.Add(sha)) continue;

                    references.Add(new ProfilerReference(profile.Name, rom, profile, bundle.ProfileJson));
                    bundleBySha[sha] = path;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Not a readable Electrocoin layout with a valid profile; skipped.
                }
            }

            // Proven profiles in the Layouts folder's profiles/ subfolder, paired with their ROMs.
            AddCheckoutProfiles(Path.Combine(layoutsFolder, "profiles"), romsFolder, references, seen);
        }

        // Proven profiles in the checkout beside the ROMs folder.
        if (romsFolder is not null)
        {
            // GetFullPath resolves a relative ROMs folder before its parent is taken; a root
            // folder has no parent and is skipped.
            var fromCheckout = Path.GetDirectoryName(Path.GetFullPath(romsFolder));
            if (fromCheckout is not null)
                AddCheckoutProfiles(Path.Combine(fromCheckout, "Layouts", "profiles"), romsFolder,
                    references, seen);
        }

        return new ElectrocoinProfileReferences(references, bundleBySha);
    }

    public string? BundleFor(string romSha256) => _bundleBySha.GetValueOrDefault(romSha256);

    /// <summary>
    /// Hashes every reference's ROM again on each call.
    /// </summary>
    public ProfilerReference? ExactlyFor(string romSha256)
        => References.FirstOrDefault(r => string.Equals(Sha(r.Rom), romSha256, StringComparison.OrdinalIgnoreCase));

    public static string Sha(byte[] rom) => Convert.ToHexString(SHA256.HashData(rom)).ToLowerInvariant();

    /// <summary>
    /// The checkout's proven profiles, each paired with the local ROM whose SHA-256 it declares.
    /// A file that fails to load or does not pair is skipped.
    /// </summary>
    static void AddCheckoutProfiles(string? profilesFolder, string? romsFolder,
        List<ProfilerReference> references, HashSet<string> seen)
    {
        // Directory.Exists gives false for null, so a null profiles folder returns here.
        if (romsFolder is null || !Directory.Exists(romsFolder) || !Directory.Exists(profilesFolder)) return;

        // SHA-256 -> local ROM bytes, for pairing a profile's declared sha256 to its game's own ROM.
        var romBySha = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in Enumerable.Where(Files(romsFolder, "*.rom"), IsLocal))
        {
            // ROMs with the same hash overwrite each other harmlessly, and one that cannot be read
            // is left out.
            try { var rom = File.ReadAllBytes(path); romBySha[Sha(rom)] = rom; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        foreach (var path in Enumerable.Where(Files(profilesFolder, "*.profile.json"), IsLocal))
        {
            try
            {
                var json = File.ReadAllText(path);
                var profile = RomProfileJson.Deserialize(json);
                // A profile is dropped if it declares no SHA, no local ROM has that SHA, or the
                // ROM is already a reference.
                if (profile.DeclaredRomSha256 is not { } sha || !romBySha.TryGetValue(sha, out var rom)
                    || !seen.Add(sha)) continue;
                references.Add(new ProfilerReference(profile.Name, rom, profile, json));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }
    }

    static bool IsLocal(string path)
    {
        try
        {
            // These attributes mark a file whose data is not fully present locally, so it is left
            // unread.
            // (RecallOnDataAccess 0x400000 and RecallOnOpen 0x40000 are Windows' own bits, which the
            // FileAttributes enum does not name.)
            const FileAttributes Unreadable = FileAttributes.Offline | (FileAttributes)0x400000
                                              | (FileAttributes)0x40000;
            // An error reading attributes counts as not local.
            return (File.GetAttributes(path) & Unreadable) == 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    static IReadOnlyList<string> Files(string folder, string pattern)
    {
        // Only the top folder is searched; a folder that cannot be listed gives no files instead
        // of an exception.
        try { return Directory.GetFiles(folder, pattern); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }
}
