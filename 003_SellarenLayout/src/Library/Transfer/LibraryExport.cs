using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Sellaren.Layout.Library.Transfer;

/// <summary>The library as it leaves this one: what an export file carries and an import takes in.</summary>
/// <remarks>
/// <para>
/// This is the shape of <b>data</b> — annotation, never the machine under it. The payload is records
/// only: this is not a backup format. The import refuses any file whose format is not this one.
/// </para>
/// <para>
/// Everything here is the user's own annotation: shelves, favourites, tags, corrections, decisions,
/// play history and the watched folders they live in.
/// </para>
/// </remarks>
public sealed record LibraryExport
{
    /// <summary>The file's identifying format, matched exactly on import.</summary>
    public string Format { get; init; } = LibraryExportFile.Format;

    /// <summary>The file's schema version: this build reads only the one it writes.</summary>
    public int Version { get; init; } = LibraryExportFile.Version;

    /// <summary>When the file was made, UTC.</summary>
    public DateTime ExportedUtc { get; init; }

    /// <summary>The watched folders the annotated machines live in.</summary>
    public IReadOnlyList<string> Roots { get; init; } = Array.Empty<string>();

    /// <summary>The lit titles.</summary>
    public IReadOnlyList<ExportedFavourite> Favourites { get; init; } = Array.Empty<ExportedFavourite>();

    /// <summary>What was played.</summary>
    public IReadOnlyList<ExportedHistory> History { get; init; } = Array.Empty<ExportedHistory>();

    /// <summary>The tags sewn to titles.</summary>
    public IReadOnlyList<ExportedTag> Tags { get; init; } = Array.Empty<ExportedTag>();

    /// <summary>The per-title corrections to what the layout said.</summary>
    public IReadOnlyList<ExportedEdit> Edits { get; init; } = Array.Empty<ExportedEdit>();

    /// <summary>The catalogue decisions made on titles.</summary>
    public IReadOnlyList<ExportedDecision> Decisions { get; init; } = Array.Empty<ExportedDecision>();

    /// <summary>The shelves, each with the machines it holds.</summary>
    public IReadOnlyList<ExportedShelf> Shelves { get; init; } = Array.Empty<ExportedShelf>();

    /// <summary>Whether arcades and TVs were kept out of the exported junk set.</summary>
    public bool ArcadeLibrariesMoved { get; init; }

    /// <summary>One-line caption of what the file holds, for a button.</summary>
    public string Summary()
    {
        List<string> parts = [];
        // The helper is a static local, so it cannot capture and the list is passed to it. Zero
        // counts add nothing.
        static void add(int count, string one, string many, ref List<string> parts)
        {
            // The count is formatted with the current culture, so 1234 reads "1,234" in en-US.
            // Only exactly 1 takes the singular.
            if (count > 0) parts.Add(string.Create(CultureInfo.CurrentCulture, $"{count:N0} {(count == 1 ? one : many)}"));
        }

        // A file can set a list to JSON null, which replaces the empty default, so each count
        // treats null as zero.
        add(Shelves?.Count ?? 0, "shelf", "shelves", ref parts);
        add(Edits?.Count ?? 0, "correction", "corrections", ref parts);
        add(Decisions?.Count ?? 0, "catalogue decision", "catalogue decisions", ref parts);
        add(Favourites?.Count ?? 0, "favourite", "favourites", ref parts);
        add(Tags?.Count ?? 0, "tag", "tags", ref parts);
        add(History?.Count ?? 0, "play history entry", "play history entries", ref parts);
        add(Roots?.Count ?? 0, "watched folder", "watched folders", ref parts);
        // Parts keep the order of the add calls, so 2 shelves, 1 tag and 3 favourites read "2
        // shelves, 3 favourites and 1 tag".
        return parts.Count == 0
            ? "nothing yet"
            : parts.Count == 1 ? parts[0] : string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1];
    }
}

/// <summary>The file's own shape: read and write, JSON, with a format and version it will not argue with.</summary>
public static class LibraryExportFile
{
    /// <summary>The identifying format an export file declares.</summary>
    public const string Format = "sellaren-library-export";

    /// <summary>The schema this build reads and writes.</summary>
    public const int Version = 1;

    /// <summary>The file name the export opens with.</summary>
    public const string DefaultFileName = "library-export.json";

    /// <summary>
    /// CamelCase makes the written keys "format" and "version", the names Read looks for. Enums are
    /// written as their names, not numbers.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>Writes the export as JSON to <paramref name="stream" />.</summary>
    public static void Write(System.IO.Stream stream, LibraryExport export)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(export);
        System.Text.Json.JsonSerializer.Serialize(stream, export, Options);
    }

    /// <summary>Reads an export file, refusing anything that is not one (or is newer than this reader).</summary>
    public static LibraryExport Read(System.IO.Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Only JsonException is wrapped. The InvalidDataExceptions thrown inside the try pass
        // through unchanged, so callers catch a single exception type either way.
        try
        {
            // The root element is valid only while the document lives, so deserialization has to
            // happen inside this using.
            using var document = System.Text.Json.JsonDocument.Parse(stream);
            System.Text.Json.JsonElement root = document.RootElement;
            // The format is checked before deserializing because every list defaults to empty.
            // Without this check, any JSON object would read as a valid export holding nothing.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object
                || !TryGet(root, "format", out System.Text.Json.JsonElement format)
                || format.ValueKind != System.Text.Json.JsonValueKind.String
                || format.GetString() != Format)
            {
                throw new System.IO.InvalidDataException("That file is not a SELLAREN library export.");
            }

            // Only a version above this build's is refused. A missing version, a non-integer one
            // or a lower one passes on to deserialization unchanged.
            if (TryGet(root, "version", out System.Text.Json.JsonElement version)
                && version.TryGetInt32(out int number) && number > Version)
            {
                throw new System.IO.InvalidDataException(
                    $"That file was made by a newer SELLAREN (export version {number}); this one reads version {Version}. "
                    + "Update SELLAREN to import it.");
            }

            return System.Text.Json.JsonSerializer.Deserialize<LibraryExport>(root, Options)
                   ?? throw new System.IO.InvalidDataException("That file is empty.");
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new System.IO.InvalidDataException(
                "That file could not be read as a library export: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// Names are matched ignoring case, as the deserializer does under PropertyNameCaseInsensitive,
    /// so "Format" and "FORMAT" are found here too. If a name appears twice, the first match is
    /// used.
    /// </summary>
    private static bool TryGet(System.Text.Json.JsonElement root, string name, out System.Text.Json.JsonElement value)
    {
        foreach (System.Text.Json.JsonProperty property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }
}

/// <summary>What an import did with a file, in counts: enough to say what the click did.</summary>
/// <remarks>
/// The import says <see cref="ShelvesCreated" /> for a shelf it made and <see cref="ShelvesMerged" />
/// for one whose membership grew, and counts machines added rather than machines that were there.
/// </remarks>
public sealed record LibraryImportReport
{
    /// <summary>Favourites added.</summary>
    public int Favourites { get; init; }

    /// <summary>Play-history entries added.</summary>
    public int History { get; init; }

    /// <summary>Titles given a tag they did not carry.</summary>
    public int Tags { get; init; }

    /// <summary>Titles given a correction.</summary>
    public int Edits { get; init; }

    /// <summary>Titles given a catalogue decision.</summary>
    public int Decisions { get; init; }

    /// <summary>Shelves the importer did not have, made from the file.</summary>
    public int ShelvesCreated { get; init; }

    /// <summary>Shelves that came in under a changed name, because the name is held by a different shelf.</summary>
    public int ShelvesRenamed { get; init; }

    /// <summary>Shelves that arrived already held, whose memberships grew.</summary>
    public int ShelvesMerged { get; init; }

    /// <summary>Shelves left out: the name is not one a shelf can have.</summary>
    public int ShelvesSkipped { get; init; }

    /// <summary>Machines newly placed on shelves.</summary>
    public int Members { get; init; }

    /// <summary>True when the import taught this library nothing it did not already know.</summary>
    public bool IsEmpty =>
        Favourites + History + Tags + Edits + Decisions + ShelvesCreated + ShelvesRenamed + ShelvesMerged + Members == 0;

    /// <summary>One line, counted up: <c>Added 3 new shelves, 12 machines on shelves and 4 favourites.</c></summary>
    public string Summary()
    {
        List<string> parts = [];
        static void add(int count, string one, string many, ref List<string> parts)
        {
            if (count > 0) parts.Add(string.Create(CultureInfo.CurrentCulture, $"{count:N0} {(count == 1 ? one : many)}"));
        }

        // Renamed shelves are new shelves too, so 2 created and 1 renamed read "3 new shelves".
        // The rename is explained again below.
        add(ShelvesCreated + ShelvesRenamed, "new shelf", "new shelves", ref parts);
        add(ShelvesMerged, "shelf with more machines", "shelves with more machines", ref parts);
        add(Members, "machine on shelves", "machines on shelves", ref parts);
        add(Favourites, "favourite", "favourites", ref parts);
        add(Tags, "tag", "tags", ref parts);
        add(Edits, "correction", "corrections", ref parts);
        add(Decisions, "catalogue decision", "catalogue decisions", ref parts);
        add(History, "play history entry", "play history entries", ref parts);

        // The skipped sentence can still follow this one, as in "Nothing new to add. 2 shelves
        // were left out: …".
        string line = parts.Count == 0 ? "Nothing new to add." : "Added " + Join(parts) + ".";
        if (ShelvesRenamed > 0)
        {
            line += ShelvesRenamed == 1
                ? " One shelf's name was taken by a different shelf, so it came in as \"(imported)\"."
                : string.Create(CultureInfo.CurrentCulture, $" {ShelvesRenamed:N0} shelves' names were taken by different shelves, so they came in as \"(imported)\".");
        }

        // Skipped shelves are not part of IsEmpty, so an import can be empty and still report
        // this.
        if (ShelvesSkipped > 0)
        {
            line += string.Create(CultureInfo.CurrentCulture,
                $" {ShelvesSkipped:N0} {(ShelvesSkipped == 1 ? "shelf was" : "shelves were")} left out: the name is not one a shelf can have.");
        }

        return line;
    }

    /// <summary>
    /// One part stands alone. Three read "a, b and c".
    /// </summary>
    private static string Join(List<string> parts) =>
        parts.Count == 1 ? parts[0] : string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1];
}
