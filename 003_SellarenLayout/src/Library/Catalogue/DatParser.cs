using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Sellaren.Layout.Library.Catalogue;

/// <summary>
/// Reads a clrmamepro catalogue into the handful of things the filer needs.
/// The grammar is nested <c>key ( ... )</c> blocks; the parser takes the top
/// level and each <c>game</c>'s name and rom lines, and ignores the names in
/// any other block, since they would otherwise shadow a game's.
/// </summary>
public static partial class DatParser
{
    /// <summary>Opens the catalogue at <paramref name="path"/>, reading into a zip.</summary>
    public static DatCatalogue ReadFile(string path, DateTime importedUtc)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Size and timestamp come from this file, so for a zip they are the archive's, not the
        // entry's.
        var info = new FileInfo(path);
        DatFile file;
        if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var archive = ZipFile.OpenRead(path);
            // Matched on the entry's own file name, so a .dat in any folder of the zip counts.
            var dats = archive.Entries.Where(e =>
                    e.Name.EndsWith(".dat", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (dats.Count != 1)
                throw new InvalidDataException(dats.Count == 0
                    ? "The zip holds no .dat catalogue."
                    : $"The zip holds {dats.Count} .dat files; choose the one catalogue itself.");
            using var stream = dats[0].Open();
            file = Parse(stream);
        }
        else
        {
            using var stream = File.OpenRead(path);
            file = Parse(stream);
        }
        // When the version holds no date, Dated falls back to the day of this UTC write time.
        var modified = info.LastWriteTimeUtc;
        return new DatCatalogue(new DatCatalogueInfo
        {
            Path = info.FullName,
            Size = info.Length,
            ModifiedUtc = modified,
            Description = file.Description,
            Version = file.Version,
            Author = file.Author,
            Dated = DateFromVersion(file.Version) ?? DateOnly.FromDateTime(modified),
            SetCount = file.Sets.Count,
            RomCount = file.Sets.Sum(s => s.Roms.Count),
            ImportedUtc = importedUtc
        }, file.Sets);
    }

    /// <summary>Parses a catalogue's text from <paramref name="stream"/>.</summary>
    public static DatFile Parse(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Latin1 maps every byte to a character, so no input fails to decode; a byte order mark,
        // if present, picks its own encoding and is not read as text.
        using var reader = new StreamReader(stream, System.Text.Encoding.Latin1, true);
        string? description = null, version = null, author = null;
        var sets = new List<DatSet>();
        string? section = null, name = null;
        var roms = new List<DatRom>();
        for (string? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
        {
            var trimmed = line.Trim();
            if (section is null)
            {
                // Only a line ending in "(" opens a block: "Game (" gives "game", and a lone "("
                // is skipped. Lines outside any block are dropped.
                if (trimmed.EndsWith('(') && trimmed.Length > 1)
                {
                    section = trimmed[..^1].Trim().ToLowerInvariant();
                    (name, roms) = (null, []);
                }
                continue;
            }
            if (trimmed == ")") { Close(); continue; }
            // Rom lines leave here in every block, so outside a game they are dropped rather than
            // read as pairs.
            if (trimmed.StartsWith("rom ", StringComparison.Ordinal) ||
                trimmed.StartsWith("rom(", StringComparison.Ordinal))
            {
                if (section == "game" && RomLine().Match(trimmed) is { Success: true } rom &&
                    uint.TryParse(rom.Groups["crc"].Value,
                        System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out var crc))
                {
                    // A size too large for long becomes 0 rather than dropping the ROM.
                    var size = long.TryParse(rom.Groups["size"].Value,
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 0;
                    roms.Add(new DatRom(rom.Groups["name"].Value, size, crc));
                }
                continue;
            }
            // The rest of the block's own pairs.
            if (KeyValue().Match(trimmed) is not { Success: true } kv) continue;
            var key = kv.Groups["k"].Value;
            var value = kv.Groups["v"].Value;
            // A repeated name keeps the last. Keys must be lower case to match at all.
            if (section == "game" && key == "name") name = value;
            else if (section == "clrmamepro") switch (key)
            {
                case "description": description = value; break;
                case "version": version = value; break;
                case "author": author = value; break;
            }
        }
        // A block still open at end of input is never closed, so its game is lost.
        return new DatFile(description, version, author, sets);

        void Close()
        {
            // A game without a name line is dropped; one without ROMs is kept.
            if (section == "game" && name is not null) sets.Add(DatSet.FromName(name, roms.ToArray()));
            section = null;
        }
    }

    /// <summary>
    /// Pulls an eight-digit <c>yyyyMMdd</c> date out of a catalogue's version
    /// string. A number with any other digits around it is ignored rather than
    /// guessed.
    /// </summary>
    public static DateOnly? DateFromVersion(string? version)
        => version is not null && VersionDate().Match(version) is { Success: true } match &&
           DateOnly.TryParseExact(match.Groups["d"].Value, "yyyyMMdd",
               System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.None, out var date)
            ? date : null;

    [GeneratedRegex("^(?<k>[a-z]+)\\s+\"(?<v>.*)\"\\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex KeyValue();

    /// <summary>
    /// The three fields must come in this order. A CRC longer than eight hex digits fails the
    /// trailing \b, and the line is dropped.
    /// </summary>
    [GeneratedRegex("\\bname\\s+\"(?<name>.+?)\"\\s+size\\s+(?<size>\\d+)\\s+crc\\s+(?<crc>[0-9a-fA-F]{1,8})\\b", RegexOptions.CultureInvariant)]
    private static partial Regex RomLine();

    /// <summary>
    /// Runs of nine or more digits never match. Only the first eight-digit run is tried, and if it
    /// is not a real calendar day the result is null.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(?<d>\d{8})(?!\d)", RegexOptions.CultureInvariant)]
    private static partial Regex VersionDate();
}
