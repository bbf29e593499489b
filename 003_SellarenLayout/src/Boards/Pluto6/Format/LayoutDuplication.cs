using Sellaren.Core.Boards.Pluto6.Memory;
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Core.Boards.Pluto6.Programs.Mining;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// Turns one layout into another layout that runs a different game.
///
/// <para>The copy gets a fresh identity and a name taken from its file. Its single main
/// binding points at the new program, a plug fitment the new program no longer accepts is
/// dropped, and the original program is recorded as what the design was built for.</para>
/// </summary>
public static class LayoutDuplication
{
    /// <summary>Default name of a customisation: the source's name with the conventional marker.</summary>
    public static string DefaultCopyName(string? sourceName)
    {
        // "  Reels " gives "Reels (copy)"; null or blank gives "Layout (copy)".
        return string.IsNullOrWhiteSpace(sourceName) ? "Layout (copy)" : sourceName.Trim() + " (copy)";
    }

    /// <summary>
    /// Computes the customisation without writing the bundle: the manifest it would publish,
    /// the packed card faces, and the report that would precede it. A program the store does
    /// not know yet is mined and saved as a user record.
    ///
    /// <para><paramref name="sourceBundlePath"/> lets the layout's original program be
    /// resolved and keeps the copy from overwriting the source. Null when the source is not
    /// a file on disk.</para>
    /// </summary>
    public static Plan Prepare(
        LayoutManifest source,
        string? sourceBundlePath,
        string programPath,
        string destinationPath,
        ProgramRecordStore store)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        ArgumentNullException.ThrowIfNull(store);

        var warnings = new List<string>();

        // Exactly one binding, and it must be the main one; anything else stops here, before any
        // file is touched.
        if (source.Roms.Count != 1 || source.Roms[0].Role != RomRole.Main)
        {
            throw new LayoutDuplicationException(source.Roms.Count == 0
                ? "This layout declares no game program, so there is nothing to replace."
                : $"This layout is a linked cabinet ({source.Roms.Count} boards). Duplicating " +
                "with a new ROM covers single-board layouts only.");
        }

        var binding = source.Roms[0];
        // The full path is what later comparisons and the stored binding path use.
        var program = Path.GetFullPath(programPath);
        if (!File.Exists(program))
        {
            throw new LayoutDuplicationException($"There is no program file at '{program}'.");
        }

        // Paths are compared ignoring case; with no source file this check is skipped.
        if (sourceBundlePath is not null &&
            string.Equals(Path.GetFullPath(sourceBundlePath), Path.GetFullPath(destinationPath), StringComparison.OrdinalIgnoreCase))
        {
            throw new LayoutDuplicationException("The copy must be a new file; the original layout is never rewritten.");
        }

        string digest;
        try
        {
            // This is the digest of the loaded image, not of the file's bytes (see FileSha256
            // below). Two files holding the same image share it.
            digest = S19Image.Load(program).Sha256;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or ArgumentException or UnauthorizedAccessException or NotSupportedException)
        {
            throw new LayoutDuplicationException($"'{Path.GetFileName(program)}' could not be read as a Pluto 6 program: {ex.Message}", ex);
        }

        var folder = CardRoots.RootOfFile(program)
            ?? throw new LayoutDuplicationException(
                $"'{program}' has no card folder above it. A program sits inside its card, " +
                $"for example <card>\\Game\\dram.s19, beside its sound and location files.");

        // A folder holding nothing but the program only warns; the copy still proceeds.
        if (!Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any(file =>
            !string.Equals(file, program, StringComparison.OrdinalIgnoreCase)))
        {
            warnings.Add(
                "The folder holds only the program. Its sound and location files are missing, so the machine " +
                "may be silent, and some programs will not boot without them.");
        }

        var seededHere = false;
        ProgramRecord? seeded = null;
        // The mined record is saved before the role check below, so a program rejected there still
        // stays in the store.
        if (!store.TryGet(digest, out seeded) || seeded is null)
        {
            try
            {
                seeded = new ProgramRecordSeeder().Mine(program);
                store.SaveUser(seeded);
                seededHere = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
            {
                // A failed mine is not fatal: the title falls back to the file name, and the role
                // and plug checks are skipped.
                seeded = null;
                warnings.Add($"No starter record could be mined for the program: {ex.Message}");
            }
        }

        if (seeded?.Role is ProgramRole.Slave or ProgramRole.Expansion)
        {
            throw new LayoutDuplicationException(
                $"'{seeded.Title}' is a {seeded.Role.ToString().ToLowerInvariant()} of a linked " +
                "cabinet, and a single-board layout cannot run one. Use File > New Linked Cabinet for it.");
        }

        var title = seeded?.Title ?? Path.GetFileName(program);

        // Without a resolvable original image known to the store, the source layout's name stands
        // in as the original title.
        var originalDigest = OriginalImageDigest(binding, sourceBundlePath);
        string originalTitle;
        if (originalDigest is not null && store.TryGet(originalDigest, out var originalRecord) && originalRecord is not null)
        {
            originalTitle = originalRecord.Title;
        }
        else
        {
            originalTitle = source.Name;
        }
        // A null original digest never counts as the same image.
        var sameImage = originalDigest is not null && string.Equals(originalDigest, digest, StringComparison.OrdinalIgnoreCase);
        if (sameImage)
        {
            warnings.Add(
                "This is the same program the layout already runs, in a different copy of the file. The copy is bound " +
                "to this file; nothing else changes.");
        }

        // The fitment is dropped only when both it and the program's accepted plugs are known and
        // they disagree.
        var fitmentNoLongerMatch = binding.Fitment is { } fitment
            && seeded?.Plugs is { } accepted && !Accepts(accepted, fitment);

        // A fresh identity, named after the destination file.
        var manifest = source with
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = Path.GetFileNameWithoutExtension(destinationPath),
            CompactFlashPath = null,
        };

        // Sha256 here hashes the file bytes. DesignedFor keeps the old binding's file hash
        // alongside the original image digest, which may be null.
        var customised = binding with
        {
            Path = program.Replace('\\', '/'),
            Sha256 = FileSha256(program),
            CompactFlashPath = null,
            Fitment = fitmentNoLongerMatch ? null : binding.Fitment,
            // Records the program the design was built for; a copy of the same image keeps
            // the stamp it already had.
            DesignedFor = sameImage
                ? binding.DesignedFor
                : new RomProvenance
                {
                    Title = originalTitle,
                    Sha256 = binding.Sha256,
                    ImageSha256 = originalDigest,
                },
        };
        // The copy always has exactly one binding.
        manifest = manifest with { Roms = new[] { customised } };

        var portable = PortableFaces.Make(manifest);
        // Any face that cannot be packed fails the whole duplication before anything is written.
        if (portable.Skipped.Count > 0)
        {
            throw new LayoutDuplicationException(
                "The program's card could not be packed into the copy: " + string.Join(" ", portable.Skipped));
        }

        var report = RomReplacementReport.Compute(portable.Manifest, digest, store, originalTitle, title, fitmentNoLongerMatch, seededHere);

        // The returned manifest is the packed one, not the manifest built above.
        return new Plan(portable.Manifest, portable, report, warnings, digest);
    }

    /// <summary>Computes the customisation and writes it: the bundle, its embedded content, then the program's record.</summary>
    /// <remarks>
    /// <para>Program files are never rewritten here. Everything the duplication adds is
    /// written into the <i>new</i> file at <paramref name="destinationPath"/>.</para>
    /// </remarks>
    public static Plan Write(LayoutBundle source, string? sourceBundlePath, string programPath, string destinationPath, ProgramRecordStore store)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Prepare throws before any file is written, so a rejected duplication leaves no partial
        // bundle.
        var plan = Prepare(source.Manifest, sourceBundlePath, programPath, destinationPath, store);

        // The program's record travels in the manifest when the store knows it.
        var programs = store.TryGet(plan.ImageSha256, out var record) && record is not null
            ? (IEnumerable<ProgramRecord>)new[] { record }
            : Array.Empty<ProgramRecord>();

        // Nothing is carried: the destination is always a new bundle. The assets are copied into a
        // new dictionary.
        LayoutBundleWriter.WriteFile(
            new LayoutBundle(LayoutFeatures.WithProgramRecords(plan.Manifest, programs), new Dictionary<string, byte[]>(source.Assets)),
            destinationPath,
            Array.Empty<string>());
        if (plan.Portable.Entries.Count > 0)
        {
            // The destination is both read and written, appending to the bundle just saved.
            EmbeddedContentWriter.Append(destinationPath, destinationPath, plan.Portable.Entries);
        }

        // Embedded last, after the embedded content has been appended.
        BundleProgramRecords.Embed(destinationPath, new[] { plan.ImageSha256 }, store);

        return plan;
    }

    private static bool Accepts(ProgramPlugSet accepted, PlugFitmentOverride fitment)
    {
        // A key the fitment leaves null accepts anything. A fitment setting only StakeKey matches
        // when that one key equals the program's.
        return (fitment.PercentageKey is null || fitment.PercentageKey == accepted.PercentageKey)
            && (fitment.StakeKey is null || fitment.StakeKey == accepted.StakeKey)
            && (fitment.JackpotKey is null || fitment.JackpotKey == accepted.JackpotKey);
    }

    /// <summary>
    /// Digest of the image the layout's main binding points at, resolved through
    /// <see cref="RomResolver"/>; null when no readable file is found.
    /// </summary>
    private static string? OriginalImageDigest(RomBinding binding, string? sourceBundlePath)
    {
        // Null means no file was found for the binding, so there is no digest.
        var resolved = RomResolver.ResolveFile(binding.Path, sourceBundlePath, binding.Sha256);
        if (resolved is null)
        {
            return null;
        }

        try
        {
            return S19Image.Load(resolved).Sha256;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or ArgumentException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Hex SHA-256 of a file.</summary>
    private static string FileSha256(string path)
    {
        using var stream = File.OpenRead(path);
        // Convert.ToHexString yields uppercase hex.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>Result of <see cref="Prepare"/>: what would be written, and the case it argues.</summary>
    public sealed record Plan(
        LayoutManifest Manifest,
        PortableFaces.Plan Portable,
        RomReplacementReport Report,
        IReadOnlyList<string> Warnings,
        string ImageSha256);
}

/// <summary>A customisation that cannot be applied to this layout at all.</summary>
public sealed class LayoutDuplicationException : Exception
{
    public LayoutDuplicationException(string message) : base(message)
    {
    }

    public LayoutDuplicationException(string message, Exception inner) : base(message, inner)
    {
    }
}
