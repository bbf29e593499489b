/*
 * Builds a plain-text report of every machine the user has edited or given a match decision for,
 * then writes it out. Build gathers those subjects from the store's edits and decisions and counts
 * the ones not keyed "fp:" as unidentified. Each "fp:" subject that still has present library
 * entries becomes one machine, with its copies, catalogue match, decisions and edits. Copy works
 * out each copy's game ROM sizes and CRCs through the RomLocator and the ROM cache. WriteText then
 * prints a report that Build produced.
 */
using System.Globalization;
using Sellaren.Layout.Library.Catalogue;
using Sellaren.Layout.Library.Identity;
using Sellaren.Layout.Library.Scan;
using Sellaren.Layout.Library.Store;

namespace Sellaren.Layout.Library.Transfer;

/// <summary>Gathers the machines the user has looked at or fixed into a report laid out as the
/// library-corrections.txt file.</summary>
public static class LibraryCorrections
{
    /// <summary>The file name the corrections are gathered into.</summary>
    public const string DefaultFileName = "library-corrections.txt";

    /// <summary>Gathers every machine the user has looked at or fixed into a single list obtained
    /// from SELLAREN's cache and database.</summary>
    public static LibraryCorrectionsReport Build(LibraryStore store, ILibraryFileSystem files)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(files);

        IReadOnlyList<LibraryUserEdit> edits = store.LoadEdits();
        IReadOnlyList<LibraryMatchDecision> decisions = store.LoadDecisions();

        // The set ignores case, so a subject that is both edited and decided is counted and listed
        // once.
        HashSet<string> subjects = new(
            edits.Select(e => e.Subject).Concat(decisions.Select(d => d.Subject)),
            StringComparer.OrdinalIgnoreCase);
        // Subjects without the "fp:" prefix have no fingerprint to join against entries, so they
        // are only counted and never listed.
        int unidentified = subjects.Count(s => !s.StartsWith("fp:", StringComparison.Ordinal));

        IReadOnlyDictionary<string, RomCacheEntry> cache = store.LoadRomCache();
        RomLocator locator = new(files, cache);
        IReadOnlyDictionary<string, DatMatch> matches = store.LoadMatches();

        // Only entries still present and fingerprinted are kept, keyed by the same subject form
        // that edits and decisions use; indexing the lookup with an unknown subject gives an empty
        // sequence rather than throwing.
        ILookup<string, LibraryEntry> entriesOf = store
            .LoadEntries()
            .Where(e => e.MissingSinceUtc is null && e.Fingerprint is not null)
            .ToLookup(e => LibrarySubject.ForFingerprint(e.Fingerprint), StringComparer.OrdinalIgnoreCase);

        List<LibraryCorrection> machines = [];
        foreach (string subject in subjects.Where(s => s.StartsWith("fp:", StringComparison.Ordinal)))
        {
            // Sorting by path makes copies[0], which supplies the title, the copy whose path comes
            // first alphabetically.
            LibraryEntry[] copies = entriesOf[subject].OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase).ToArray();
            if (copies.Length == 0)
            {
                // No present copy of this machine is left in the library.
                continue;
            }

            // Decisions map Confirmed to "right" and any other state to "wrong"; decisions are
            // ordered by set name, and edits by the default ordering of their Field.
            machines.Add(new LibraryCorrection(
                copies[0].Title,
                copies.Select(c => Copy(c, locator, cache)).ToList(),
                matches.GetValueOrDefault(subject),
                decisions
                    .Where(d => string.Equals(d.Subject, subject, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(d => d.SetName, StringComparer.OrdinalIgnoreCase)
                    .Select(d => KeyValuePair.Create(d.SetName, d.State == MatchDecisionState.Confirmed ? "right" : "wrong"))
                    .ToList(),
                edits
                    .Where(e => string.Equals(e.Subject, subject, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(e => e.Field)
                    .Select(e => KeyValuePair.Create(e.Field.ToString(), e.Value))
                    .ToList()));
        }

        // Machines are ordered by title, ignoring case, so the numbering in WriteText follows that
        // order.
        return new LibraryCorrectionsReport(
            machines.OrderBy(m => m.Title, StringComparer.OrdinalIgnoreCase).ToList(),
            unidentified,
            store.LoadCatalogueInfo());
    }

    /// <summary>Writes the corrections in the same layout as library-corrections.txt.</summary>
    public static void WriteText(TextWriter writer, LibraryCorrectionsReport report, DateTime nowLocal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(report);

        CultureInfo invariant = CultureInfo.InvariantCulture;
        writer.WriteLine("SELLAREN machine library: corrections for the ROM catalogue");
        writer.WriteLine("Written " + nowLocal.ToString("dd/MM/yyyy HH:mm", invariant));
        // Description and version are joined with ", " and blank ones are skipped; if both are
        // blank, the catalogue file's name is used instead. For example, "Arcade" with a blank
        // version and 12345 sets gives "Arcade (12,345 sets)".
        writer.WriteLine(report.Catalogue is { } version
            ? string.Join(", ", new[] { version.Description, version.Version }.Where(t => !string.IsNullOrWhiteSpace(t))
                  .DefaultIfEmpty(Path.GetFileName(version.Path)))
                + $" ({version.SetCount.ToString("N0", invariant)} sets)"
            : "No ROM catalogue imported");
        writer.WriteLine($"Machines: {report.Machines.Count.ToString("N0", invariant)}");
        // The left-out line is written only when some subjects had no fingerprint.
        if (report.Unidentified > 0)
        {
            writer.WriteLine($"Left out: {report.Unidentified.ToString("N0", invariant)} corrected layouts not yet identified (no checksums to go on)");
        }

        int number = 0;
        foreach (LibraryCorrection machine in report.Machines)
        {
            writer.WriteLine();
            // The pre-increment numbers machines from 1.
            writer.WriteLine($"Machine {++number}: {machine.Title}");
            foreach (LibraryCorrectionCopy copy in machine.Copies)
            {
                // An empty relative folder means the file sits directly in the watched root.
                writer.WriteLine("  Folder: " + (copy.Folder.Length == 0 ? "(the watched folder itself)" : copy.Folder));
                writer.WriteLine("  File: " + copy.File);
                foreach (LibraryCorrectionRom rom in copy.Roms)
                {
                    // Three cases are printed: size and CRC together, CRC alone (for example a zip
                    // CRC with no valid cache entry), or neither. The CRC uses 8 lowercase hex
                    // digits, so 0x1A2B prints as 00001a2b.
                    writer.WriteLine(rom.Crc32 is { } crc && rom.Size is { } size
                        ? $"    ROM {rom.Name}: {size.ToString("N0", invariant)} bytes, CRC32 {crc:x8}"
                        : rom.Crc32 is { } alone
                            ? $"    ROM {rom.Name}: CRC32 {alone:x8}"
                            : $"    ROM {rom.Name}: not checksummed yet");
                }
            }

            // A suggested set takes precedence over candidates; with neither, no catalogue line is
            // written.
            if (machine.Match is { HasSet: true } match)
            {
                writer.WriteLine($"  Catalogue suggested: {match.SetName} ({Verdict(match.Verdict)})");
            }
            else if (machine.Match is { Candidates.Count: > 0 })
            {
                writer.WriteLine("  Catalogue candidates: " + string.Join(", ", machine.Match.Candidates));
            }

            foreach ((string setName, string state) in machine.Decisions)
            {
                writer.WriteLine($"  User says set {setName} is {state}");
            }

            foreach ((string field, string value) in machine.Edits)
            {
                // Field names are lowercased for the sentence.
                writer.WriteLine($"  User says {field.ToLowerInvariant()}: {value}");
            }
        }
    }

    private static LibraryCorrectionCopy Copy(
        LibraryEntry entry,
        RomLocator locator,
        IReadOnlyDictionary<string, RomCacheEntry> cache)
    {
        // When the path has no directory part, the root path stands in; the segments are joined
        // with backslashes, and WriteText prints an empty result as the watched folder itself.
        string folder = Path.GetDirectoryName(entry.Path) ?? entry.RootPath;
        string relative = string.Join('\\', LibraryPaths.Segments(entry.RootPath, folder));

        // Only a .gam lists game ROMs. Where any of them is not found beside it, they are looked
        // for in the program's own set folder instead.
        if (entry.Kind != LibraryEntryKind.Gam || entry.GameRomFiles is not { Count: > 0 } roms)
        {
            // Copies that are not .gam files, or that list no game ROMs, are reported without ROM
            // lines.
            return new LibraryCorrectionCopy(relative, entry.FileName, Array.Empty<LibraryCorrectionRom>());
        }

        string romFolder = folder;
        // A single ROM missing beside the .gam switches the lookup for all of its ROMs to the
        // program folder, but only when ProgramFolder returns one.
        if (roms.Any(n => locator.Locate(folder, n, false).Kind == RomLocationKind.NotFound)
            && Sellaren.Layout.Import.SetFolder.ProgramFolder(entry.Path) is { } programFolder)
        {
            romFolder = programFolder;
        }

        List<LibraryCorrectionRom> list = new(roms.Count);
        foreach (string name in roms)
        {
            RomLocation located = locator.Locate(romFolder, name, false);
            // A cached hash is used only if the located file's size and modified time still equal
            // the cached ones; otherwise the entry is treated as stale.
            RomCacheEntry? inSet = located.CacheKey is { } key && cache.TryGetValue(key, out RomCacheEntry? hit)
                && located.File is { } file && hit.Size == file.Size && hit.ModifiedUtc == file.ModifiedUtc
                ? hit
                : null;
            // Size comes only from a valid cache hit, while the CRC falls back to the zip's
            // recorded CRC, which may also be absent.
            list.Add(new LibraryCorrectionRom(name, inSet?.Hash.Size, inSet is not null ? inSet.Hash.Crc32 : located.ZipCrc32));
        }

        return new LibraryCorrectionCopy(relative, entry.FileName, list);
    }

    /// <summary>
    /// Any verdict other than the three named ones reads as "split".
    /// </summary>
    private static string Verdict(DatVerdict verdict) => verdict switch
    {
        DatVerdict.Unanimous => "every game ROM agreed",
        DatVerdict.AgreePartial => "the ROMs it knows agreed",
        DatVerdict.Majority => "most game ROMs agreed",
        _ => "split",
    };
}
