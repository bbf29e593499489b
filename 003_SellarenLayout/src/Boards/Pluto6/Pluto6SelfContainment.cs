using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Sellaren.Core.Boards.Pluto6.Memory;
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Layout.Boards.Pluto6.Format;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Pluto6;

using RomBinding = Sellaren.Layout.Boards.Pluto6.Format.RomBinding;

/// <summary>
/// Pluto 6's part of making an opened layout carry its own programs.
/// </summary>
/// <remarks>
/// ROM files and card folders a layout names but does not carry are found
/// on disk, checked against the digests the layout records, and packed into
/// the bundle under <c>ROMs/embedded/</c>.
/// </remarks>
public static class Pluto6SelfContainment
{
    /// <summary>
    /// The largest card folder that will be packed: 512 MiB, which the messages report as 512 MB.
    /// Weight stops counting just past it.
    /// </summary>
    private const long MaxCardBytes = 512L * 1024 * 1024;

    /// <summary>
    /// The same walk is used to weigh a folder and to pack it, so the size checked matches what is
    /// carried. Reparse points are not followed, and unreadable entries are skipped rather than
    /// thrown on.
    /// </summary>
    private static readonly EnumerationOptions Walk = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>
    /// Whether the layout carries everything it names, finds the rest on
    /// disk, or misses something.
    /// </summary>
    public static BundleContainment Containment(LayoutBundle bundle, string? sourcePath)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        // A layout with no Pluto 6 section names nothing for this board to carry.
        var section = Pluto6BundleSection.Read(bundle.Manifest);
        if (section is null)
        {
            return BundleContainment.SelfContained;
        }

        var containment = BundleContainment.SelfContained;

        // ROMs are checked before card folders. The first thing that cannot be found ends the
        // check as FilesMissing.
        foreach (var rom in section.Roms)
        {
            if (Carries(bundle.OtherEntries, rom.Path, directory: false))
            {
                continue;
            }

            if (RomResolver.ResolveFile(rom.Path, sourcePath, rom.Sha256 ?? rom.DesignedFor?.Sha256) is null)
            {
                return BundleContainment.FilesMissing;
            }

            containment = BundleContainment.FilesOnDisk;
        }

        // Despite the variable name, this walks card-folder references: each program's own card
        // plus the section default. A null or empty reference means no card.
        foreach (var rom in section.Roms
            .Select(rom => rom.CompactFlashPath)
            .Append(section.CompactFlashPath))
        {
            if (rom is null || rom.Length == 0 || Carries(bundle.OtherEntries, rom, directory: true))
            {
                continue;
            }

            if (FindCard(rom, sourcePath, out _) is null)
            {
                return BundleContainment.FilesMissing;
            }

            containment = BundleContainment.FilesOnDisk;
        }

        return containment;
    }

    /// <summary>
    /// Carries every program <paramref name="bundle"/> still names, asking
    /// <paramref name="locator"/> for each one it cannot find.
    /// </summary>
    public static async Task<LayoutBundle> CompleteAsync(
        LayoutBundle bundle,
        string? sourcePath,
        IMissingFileLocator locator,
        ProgramRecordStore store)
    {
        ArgumentNullException.ThrowIfNull(locator);
        // Begin throws when there is no section or no ROM. Every later index into roms and digests
        // can rely on at least one entry.
        var (section, work) = Begin(bundle, sourcePath, store);

        var roms = new List<RomBinding>(section.Roms.Count);
        var digests = new List<string>(section.Roms.Count);

        foreach (var binding in section.Roms)
        {
            // Disk work runs off the caller's context. ConfigureAwait(true) brings each
            // continuation back to it, so the locator is always called there.
            var packed = await Task.Run(() => PackFound(binding, work)).ConfigureAwait(true);

            // The user is asked again until a picked file passes the checks. Each retry is shown
            // the previous problem. A null answer ends the whole completion with NotSupplied.
            while (packed.Binding is null)
            {
                var missing = Missing(binding, work);

                var answer = await locator.LocateAsync(missing, packed.Problem).ConfigureAwait(true)
                    ?? throw NotSupplied(missing, work);

                packed = await Task.Run(() => PackPicked(binding, answer, work)).ConfigureAwait(true);
            }

            roms.Add(packed.Binding);
            // PackFound and PackPicked return an image digest whenever they return a binding, so
            // this cannot be null here.
            digests.Add(packed.ImageSha256!);
        }

        return await Task.Run(() => Finish(bundle, section, roms, digests, work)).ConfigureAwait(true);
    }

    /// <summary>
    /// Carries every program <paramref name="bundle"/> still names, from
    /// places it can reach on its own.
    /// </summary>
    /// <exception cref="ImportIncompleteException">
    /// Any program it could not find. Its message is one the supplying
    /// product can show the user as it stands.
    /// </exception>
    public static LayoutBundle CompleteFromDisk(
        LayoutBundle bundle,
        string? sourcePath,
        ProgramRecordStore store)
    {
        var (section, work) = Begin(bundle, sourcePath, store);

        var roms = new List<RomBinding>(section.Roms.Count);
        var digests = new List<string>(section.Roms.Count);

        foreach (var binding in section.Roms)
        {
            var packed = PackFound(binding, work);
            if (packed.Binding is null)
            {
                // A null problem means the resolver found nothing. A non-null one means it found a
                // copy that failed the checks.
                throw new ImportIncompleteException(
                    packed.Problem ?? $"'{work.LayoutName}' needs {Missing(binding, work).FileName}, which is not here.");
            }

            roms.Add(packed.Binding);
            digests.Add(packed.ImageSha256!);
        }

        return Finish(bundle, section, roms, digests, work);
    }

    // The bundle the rest of this file works on: the section being carried,
    // the entries still to be added to it, and the name every caller wants
    // reported when it cannot be.
    private static (Pluto6BundleSection Section, Work Work) Begin(
        LayoutBundle bundle,
        string? sourcePath,
        ProgramRecordStore store)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(store);

        var name = bundle.Manifest.Name;

        var section = Pluto6BundleSection.Read(bundle.Manifest)
            ?? throw new ImportIncompleteException($"'{name}' carries no Pluto 6 section, so it names no program to run.");

        if (section.Roms.Count == 0)
        {
            throw new ImportIncompleteException($"'{name}' names no program to run.");
        }

        // Added entries go into this copy, so the incoming bundle's dictionary is never changed.
        // The source path is made full so IsBelow compares like with like.
        var work = new Work(
            LayoutName: name,
            SourcePath: sourcePath is null ? null : Path.GetFullPath(sourcePath),
            Entries: new Dictionary<string, byte[]>(bundle.OtherEntries, StringComparer.OrdinalIgnoreCase),
            Store: store);

        return (section, work);
    }

    private static LayoutBundle Finish(
        LayoutBundle bundle,
        Pluto6BundleSection section,
        List<RomBinding> roms,
        List<string> digests,
        Work work)
    {
        // Every card folder a program names is carried and named from where
        // it now sits in the bundle.
        for (var i = 0; i < roms.Count; i++)
        {
            var cardPath = roms[i].CompactFlashPath;
            if (cardPath is not null && cardPath.Length > 0)
            {
                roms[i] = roms[i] with { CompactFlashPath = PackCard(cardPath, work) };
            }
        }

        var defaults = section.CompactFlashPath;
        // An empty default card reference is kept as it was.
        var cardDefaults = defaults is { Length: > 0 } ? PackCard(defaults, work) : section.CompactFlashPath;

        var carried = section with { Roms = roms, CompactFlashPath = cardDefaults };

        var profile = CarryRecords(carried, bundle.Manifest.Name, digests, bundle.ProfileJson, work);

        var manifest = carried.WriteTo(bundle.Manifest);
        // Records must be carried first, because the inputs offered come from the profile that
        // CarryRecords may have just filled in.
        manifest = HiTechPanelInputs.Rebind(manifest, work.Entries, OfferedInputs(profile));

        // Something the layout now carries has to be announced.
        if (work.Entries.Count > 0
            && !manifest.RequiredFeatures.Contains("embeddedContent"))
        {
            manifest = manifest with
            {
                RequiredFeatures = [.. manifest.RequiredFeatures, "embeddedContent"],
            };
        }

        return LayoutBundle.Rebuild(
            manifest,
            new Dictionary<string, byte[]>(bundle.Assets, StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, byte[]>(bundle.Roms, StringComparer.OrdinalIgnoreCase),
            profile,
            new Dictionary<string, string>(bundle.VariantProfiles),
            work.Entries,
            null);
    }

    /// <summary>
    /// Carries the program record behind every ROM the layout runs, taking
    /// from the store any that the profile does not already supply.
    /// </summary>
    private static string? CarryRecords(
        Pluto6BundleSection section,
        string layoutName,
        IReadOnlyList<string> digests,
        string? profile,
        Work work)
    {
        // digests were built in the same order as section.Roms, so the host index points at the
        // host ROM's digest.
        var host = HostIndex(section, layoutName);
        var profileSha = ProfileSha(profile);

        // Only an empty profile is filled from the store. A non-empty profile that will not parse
        // is kept as it stands.
        if (profileSha is null && string.IsNullOrEmpty(profile))
        {
            if (work.Store.TryGet(digests[host], out var record) && record is not null)
            {
                profile = ProgramRecordJson.Serialize(record);
                profileSha = record.Sha256;
            }
        }

        // The profile's own record is not duplicated. An entry already in the bundle is not
        // overwritten. A digest the store does not know is skipped without error.
        foreach (var digest in digests.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (string.Equals(digest, profileSha, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var path = RecordEntry(digest);
            if (work.Entries.ContainsKey(path))
            {
                continue;
            }

            if (!work.Store.TryGet(digest, out var carried) || carried is null)
            {
                continue;
            }

            // UTF-8 without a byte-order mark.
            work.Entries[path] = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
                .GetBytes(ProgramRecordJson.Serialize(carried));
        }

        return profile;
    }

    private static int HostIndex(Pluto6BundleSection section, string layoutName)
    {
        var host = section.ToManifest(layoutName).HostBoard();
        // With no host board, or no ROM matching it, the first ROM counts as host. Math.Max turns
        // FindIndex's -1 into 0.
        return host is null
            ? 0
            : Math.Max(0, section.Roms.ToList().FindIndex(rom => rom.Board == host.Board && rom.Role == host.Role));
    }

    // The inputs the profile's buttons draw on.
    private static IReadOnlySet<string> OfferedInputs(string? profile)
    {
        var offered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (profile is not { Length: > 0 })
        {
            return offered;
        }

        try
        {
            foreach (var button in ProgramRecordJson.Deserialize(profile).Buttons ?? Array.Empty<ProgramButtonDefinition>())
            {
                offered.Add(button.Input);
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or ArgumentException)
        {
            // A profile that will not read says nothing.
        }

        return offered;
    }

    private static string? ProfileSha(string? profile)
    {
        if (profile is not { Length: > 0 })
        {
            return null;
        }

        try
        {
            return ProgramRecordJson.Deserialize(profile).Sha256;
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The first 16 characters of the digest, upper-cased: "ab12cd34ef56ab78…" becomes
    /// "ROMs/programs/AB12CD34EF56AB78.json". A shorter digest is used whole.
    /// </summary>
    private static string RecordEntry(string digest)
        => "ROMs/programs/" + digest[..Math.Min(16, digest.Length)].ToUpperInvariant() + ".json";

    // -- One ROM ----------------------------------------------------------

    /// <summary>
    /// Carries the binding as-is when the layout already does, else as
    /// <see cref="RomResolver"/> finds it.
    /// </summary>
    private static Packed PackFound(RomBinding binding, Work work)
    {
        // Saved paths may use backslashes. Bundle keys use forward slashes.
        var entry = binding.Path.Replace('\\', '/');

        if (Carries(work.Entries, entry, directory: false))
        {
            // A program the bundle already carries is used as it is. Only its image digest is
            // worked out.
            return new Packed(binding, ImageOf(work.Entries[entry]), null);
        }

        var found = RomResolver.ResolveFile(
            entry,
            work.SourcePath,
            binding.Sha256 ?? binding.DesignedFor?.Sha256);

        if (found is null)
        {
            // All three null means nothing was found and there is no problem to show.
            return new Packed(null, null, null);
        }

        var packed = PackPicked(binding, found, work);
        if (packed.Binding is not null)
        {
            return packed;
        }

        // The copy the resolver found is not the one the saved layout named.
        return packed with { Problem = $"The copy found at '{found}' is not the one the layout needs. {packed.Problem}" };
    }

    /// <summary>
    /// Packs the file at <paramref name="path"/> — and only that file: the
    /// resolver is not consulted afresh, so a named file that does not match
    /// is answered with a refusal.
    /// </summary>
    private static Packed PackPicked(RomBinding binding, string path, Work work)
    {
        var trusted = Check(
            path,
            binding.Sha256 ?? binding.DesignedFor?.Sha256,
            binding.DesignedFor?.ImageSha256);

        if (trusted.Image is null)
        {
            return new Packed(null, null, trusted.Problem);
        }

        // The whole card folder holding the program is carried, not just the file. The binding
        // then points at the file's place inside the bundle.
        var carriedPath = PackProgramCard(binding.Path.Replace('\\', '/'), Path.GetFullPath(path), work);

        return new Packed(
            carriedPath.Equals(binding.Path, StringComparison.Ordinal) ? binding : binding with { Path = carriedPath },
            trusted.Image.Sha256,
            null);
    }

    private static MissingFile Missing(RomBinding binding, Work work)
        => new(
            work.LayoutName,
            binding.Path.Replace('\\', '/'),
            null,
            binding.Sha256 ?? binding.DesignedFor?.Sha256);

    private static ImportIncompleteException NotSupplied(MissingFile missing, Work work)
        => new(
            $"'{work.LayoutName}' needs {missing.FileName}, which was not supplied, so the layout was not made " +
            "self-contained. Open it again once you have the file.");

    /// <summary>
    /// <paramref name="fileSha"/> over the bytes, then the file parsed and
    /// <paramref name="imageSha"/> over what it runs as; a problem comes back
    /// where an image does not.
    /// </summary>
    private static (S19Image? Image, string? Problem) Check(string path, string? fileSha, string? imageSha)
    {
        var named = Path.GetFileName(path);

        try
        {
            // Each digest check runs only when the layout records that digest. With neither
            // recorded, any file that parses is accepted.
            if (fileSha is { Length: > 0 })
            {
                var hash = FileSha256(path);
                if (!string.Equals(hash, fileSha, StringComparison.OrdinalIgnoreCase))
                {
                    return (null, $"'{named}' has SHA-256 {hash}; the layout needs {fileSha.ToUpperInvariant()}.");
                }
            }

            var image = S19Image.Load(path);
            if (imageSha is { Length: > 0 } && !string.Equals(image.Sha256, imageSha, StringComparison.OrdinalIgnoreCase))
            {
                return (null, $"'{named}' is a different program from the one the layout was made for.");
            }

            return (image, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or FormatException or ArgumentException or NotSupportedException)
        {
            return (null, $"'{named}' could not be read as a Pluto 6 program: {exception.Message}");
        }
    }

    // -- A card folder ----------------------------------------------------

    /// <summary>
    /// Carries the card folder a program file sits in and answers with the
    /// program's reference inside the bundle.
    /// </summary>
    /// <remarks>
    /// Where the reference already names a card root and the file sits at
    /// the same place under it, that root's name is kept.
    /// </remarks>
    private static string PackProgramCard(string reference, string programPath, Work work)
    {
        var root = CardRoot(programPath, work.LayoutName);
        var relative = Path.GetRelativePath(root, programPath).Replace('\\', '/');

        var named = IsRooted(reference) ? null : CardRoots.RootOfReference(reference);
        // The existing root name is kept only when the reference already reads as that root plus
        // the file's path under it.
        var preferred = named is not null && EmbeddedCards.IsCardName(named)
            && string.Equals($"{named}/{relative}", reference, StringComparison.OrdinalIgnoreCase)
            ? named
            : null;

        var claimed = Claim(root, preferred, work);

        if (named is not null)
        {
            // Card references under the same root follow it here.
            work.Moved[named] = claimed;
        }

        return $"{claimed}/{relative}";
    }

    /// <summary>
    /// The folder a program's own tree is carried from: the card root its
    /// file sits under if there is a usable one, otherwise the folder that
    /// holds it.
    /// </summary>
    private static string CardRoot(string programPath, string layoutName)
    {
        var folder = Path.GetDirectoryName(programPath)
            ?? throw new ImportIncompleteException($"'{layoutName}': '{programPath}' has no folder.");

        var root = CardRoots.RootOfFile(programPath);
        // A drive root is never packed. A card root over the limit falls back to the folder
        // holding the file, which must pass the same two checks.
        if (root is not null && !IsDriveRoot(root) && Weight(root) <= MaxCardBytes)
        {
            return Path.TrimEndingDirectorySeparator(root);
        }

        if (IsDriveRoot(folder) || Weight(folder) > MaxCardBytes)
        {
            throw new ImportIncompleteException(
                $"'{layoutName}': the folder holding {Path.GetFileName(programPath)} is over {MaxCardBytes / 1048576} MB, " +
                "which is no card. Put the program's own card folder somewhere on its own and choose it from there.");
        }

        return Path.TrimEndingDirectorySeparator(folder);
    }

    /// <summary>
    /// Carries a card folder the way the bundle addresses other card folders,
    /// and answers with the reference its bindings should carry from here on.
    /// </summary>
    /// <remarks>
    /// A folder the bundle already carries is left as named; one under a
    /// root already moved follows that root; any other is looked for with
    /// <see cref="FindCard"/>.
    /// </remarks>
    private static string PackCard(string reference, Work work)
    {
        var normalised = reference.Replace('\\', '/').TrimEnd('/');
        if (Carries(work.Entries, normalised, directory: true))
        {
            return reference;
        }

        // Only a whole segment matches: the "/" stops a root named "A" from matching "AB/x".
        foreach (var (named, mapped) in work.Moved)
        {
            if (string.Equals(normalised, named, StringComparison.OrdinalIgnoreCase))
            {
                return mapped;
            }

            if (normalised.StartsWith(named + "/", StringComparison.OrdinalIgnoreCase))
            {
                // With "A" mapped to "ROMs/embedded/A-2", the reference "A/sub" becomes
                // "ROMs/embedded/A-2/sub".
                return mapped + normalised[named.Length..];
            }
        }

        var found = FindCard(normalised, work.SourcePath, out var refusal);
        if (found is null)
        {
            throw refusal is null
                ? new ImportIncompleteException(
                    $"'{work.LayoutName}' names the card folder '{reference}', which is not inside the layout or beside it, " +
                    "so it was not made self-contained. Put that folder beside the layout at the same path and open it again.")
                : new ImportIncompleteException(
                    $"'{work.LayoutName}' names the card folder '{reference}', which {refusal}. SELLAREN packs a card only from " +
                    "inside the layout or a folder beside it, so the layout was not made self-contained.");
        }

        if (Weight(found) > MaxCardBytes)
        {
            throw new ImportIncompleteException(
                $"'{work.LayoutName}': the card folder '{reference}' is over {MaxCardBytes / 1048576} MB, which is no card.");
        }

        // A reference that is itself a card name keeps that name; any other
        // gets a free root from Claim.
        var preferred = !IsRooted(normalised) && EmbeddedCards.IsCardName(normalised) ? normalised : null;
        return Claim(Path.TrimEndingDirectorySeparator(found), preferred, work);
    }

    /// <summary>
    /// The machine's copy of a card folder, accepted only from inside the
    /// layout's own folder or the card cache.
    /// </summary>
    private static string? FindCard(string reference, string? sourcePath, out string? refusal)
    {
        refusal = null;
        var normalised = reference.Replace('\\', '/').TrimEnd('/');

        if (IsRooted(normalised))
        {
            refusal = "is a full path rather than one inside the layout";
            return null;
        }

        // This refuses "..", "." and empty segments such as a doubled slash. A trailing slash is
        // trimmed first, so "a/" passes.
        if (normalised.Split('/').Any(segment => segment is ".." or "." or ""))
        {
            refusal = "climbs out of, or names, the layout's own folder";
            return null;
        }

        var found = RomResolver.ResolveDirectory(normalised, sourcePath);
        if (found is null)
        {
            return null;
        }

        var layoutFolder = sourcePath is null ? null : Path.GetDirectoryName(Path.GetFullPath(sourcePath));
        // The resolver may find a folder anywhere. Only one under the layout's folder or the card
        // cache is accepted.
        if ((layoutFolder is not null && IsBelow(found, layoutFolder))
            || IsBelow(found, RomResolver.CardCacheRoot()))
        {
            return found;
        }

        // A folder of the same name found elsewhere on the machine is not
        // one the layout gets to claim.
        refusal = "is found only outside the layout's own folder";
        return null;
    }

    private static bool IsBelow(string path, string folder)
    {
        // The trailing separator stops "C:\games" from accepting "C:\games2".
        var rooted = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(rooted, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds every file under a folder, once, at a root that names nothing a
    /// bundle already carries.
    /// </summary>
    private static string Claim(string folder, string? preferred, Work work)
    {
        // Each folder is packed once. A later request for the same folder gets the root it was
        // first given.
        if (work.Claimed.TryGetValue(folder, out var existing))
        {
            return existing;
        }

        // A preferred root is used as given. Otherwise a free one is made from the folder's name.
        var root = preferred ?? FreeRoot(Path.GetFileName(folder), work);

        foreach (var file in Directory.EnumerateFiles(folder, "*", Walk))
        {
            var relative = Path.GetRelativePath(folder, file).Replace('\\', '/');
            // A file at a key that already exists replaces it.
            work.Entries[$"{root}/{relative}"] = File.ReadAllBytes(file);
        }

        work.Claimed[folder] = root;
        return root;
    }

    private static string FreeRoot(string name, Work work)
    {
        var preferred = $"ROMs/embedded/{Sanitise(name)}";
        var candidate = preferred;
        // Tries "ROMs/embedded/Card", then "Card-2", "Card-3" and so on, until a name is neither
        // claimed nor already carried.
        for (var suffix = 2; work.Claimed.ContainsValue(candidate) || Carries(work.Entries, candidate, directory: true); suffix++)
        {
            candidate = $"{preferred}-{suffix}";
        }

        return candidate;
    }

    // -- Shared -----------------------------------------------------------

    private static bool Carries(IReadOnlyDictionary<string, byte[]> entries, string reference, bool directory)
    {
        // A rooted reference never counts as carried. A folder is carried when any entry lies
        // under it. A file is carried only when its key matches.
        var normalised = reference.Replace('\\', '/').TrimEnd('/');
        if (IsRooted(normalised))
        {
            return false;
        }

        return directory
            ? entries.Keys.Any(entry => entry.Replace('\\', '/').StartsWith(normalised + "/", StringComparison.OrdinalIgnoreCase))
            : entries.ContainsKey(normalised);
    }

    // Rooted as the platform's own path parser sees it.
    private static bool IsRooted(string reference)
        => Path.IsPathRooted(reference.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// The image digest of a program carried as bytes.
    /// </summary>
    private static string ImageOf(byte[] bytes)
    {
        using var stream = new StreamReader(new MemoryStream(bytes));
        var records = new List<string>();

        while (stream.ReadLine() is { } line)
        {
            records.Add(line);
        }

        return S19Image.Parse(records).Sha256;
    }

    /// <summary>
    /// Bytes a folder weighs, stopping once it is known to be over the limit
    /// — the hundreds of megabytes what is checked can well be.
    /// </summary>
    private static long Weight(string folder)
    {
        long total = 0;
        foreach (var file in Directory.EnumerateFiles(folder, "*", Walk))
        {
            total += new FileInfo(file).Length;
            if (total > MaxCardBytes)
            {
                break;
            }
        }

        return total;
    }

    /// <summary>
    /// Whether the folder is the root of a drive, such as <c>C:\</c>.
    /// </summary>
    private static bool IsDriveRoot(string folder)
    {
        var full = Path.GetFullPath(folder);
        // The second test catches full paths that still end in a separator after trimming, which
        // the first test's form can miss.
        return string.Equals(Path.GetPathRoot(full), full, StringComparison.OrdinalIgnoreCase)
            || Path.GetFileName(Path.TrimEndingDirectorySeparator(full)).Length == 0;
    }

    private static string FileSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static string Sanitise(string name)
    {
        // Characters Windows refuses in file names become '-', and trailing dots and spaces go:
        // "Game: v1." becomes "Game- v1". A name left empty becomes "card".
        var chars = name.Select(c => c is '<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*' ? '-' : c).ToArray();
        var trimmed = new string(chars).Trim().TrimEnd('.');

        return trimmed.Length == 0 ? "card" : trimmed;
    }

    /// <summary>
    /// One ROM ready to carry, with the location the layout records and the
    /// digest of its image.
    /// </summary>
    private sealed record Packed(RomBinding? Binding, string? ImageSha256, string? Problem);

    /// <summary>
    /// The state of one completion: the layout, the entries being carried,
    /// and where each folder and root has gone.
    /// </summary>
    private sealed record Work(
        string LayoutName,
        string? SourcePath,
        Dictionary<string, byte[]> Entries,
        ProgramRecordStore Store)
    {
        // Folder already carried -> the root it was carried under.
        public Dictionary<string, string> Claimed { get; } = new(StringComparer.OrdinalIgnoreCase);

        // Named root -> where its tree is carried, for card references
        // under the same root.
        public Dictionary<string, string> Moved { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
