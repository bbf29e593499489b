using System.Collections.Immutable;

using System.Text.Json;

using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Pluto6.Content;
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Layout.Boards.Pluto6.Format;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Pluto6.Import;

/// <summary>
/// The PFME half of <see cref="IImportPlatform"/>: reads a PFME <c>.pfme</c> cabinet into a SELLAREN
/// <see cref="LayoutBundle"/>.
/// </summary>
public sealed class PfmeImportPlatform :
    IImportPlatform
{
    public const string Extension = ".pfme";
    public const int LedDigitsChannel = 256;

    public IReadOnlyList<string> Extensions { get; } = [Extension];
    public string Board => "pluto6";
    public string SourceName => "PFME";

    /// <summary>
    /// Claims a manifest that names no board and lists at least one ROM with a path.
    /// </summary>
    public bool ClaimsManifest(JsonElement manifest)
    {
        // Any "board" property, even a null one, stops the claim. At least one rom must be an
        // object with a non-empty string path.
        return manifest.ValueKind == JsonValueKind.Object
            && !manifest.TryGetProperty("board", out _)
            && manifest.TryGetProperty("roms", out var roms)
            && roms.ValueKind == JsonValueKind.Array
            && roms.EnumerateArray().Any(rom => rom.ValueKind == JsonValueKind.Object
                && rom.TryGetProperty("path", out var p)
                && p.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(p.GetString()));
    }

    /// <summary>
    /// The report is discarded here; ImportWithNotes keeps it.
    /// </summary>
    public LayoutBundle Import(Stream stream)
        => ImportReported(stream).Bundle;

    /// <summary>
    /// P1-03: the conversion also reports what did not carry across. <see cref="Import"/> throws
    /// all of it away, which is how a PFME open used to look identical to a SELLAREN one.
    /// </summary>
    public (LayoutBundle Bundle, ImportNotes Notes) ImportWithNotes(Stream stream)
    {
        var result = ImportReported(stream);
        return (result.Bundle, PfmeImportNotes.From(result.Report, result.Bundle.Manifest.Name));
    }

    private static PfmeImportResult ImportReported(Stream stream)
    {
        // Heals may be null. With no table for it, the import runs uncorrected.
        var heals = PublishedCorrections.Heals;
        var hotfixes = Pluto6Corrections.TableFor(heals)
            ?? ContentHotfixTable.Empty;
        var result = PfmeImporter.Import(stream, hotfixes);

        // Logged only when the reader actually changed values.
        if (result.Report.LayoutCorrections > 0)
        {
            heals?.Log?.Invoke($"imported layout {result.Bundle.Manifest.Id}: corrected by " +
                $"{result.Report.CorrectionFingerprint} " +
                $"({result.Report.LayoutCorrections} value(s))");
        }

        return result;
    }

    /// <summary>
    /// Converted means <b>self-contained</b>: a program the layout needs must arrive IN the file
    /// or not run at all.
    /// </summary>
    public bool SelfContainsOnOpen => true;

    public Task<LayoutBundle> SelfContainAsync(LayoutBundle bundle, string sourcePath, IMissingFileLocator locator)
        => Pluto6SelfContainment.CompleteAsync(bundle, sourcePath, locator, ProgramRecordStore.Default);
}
