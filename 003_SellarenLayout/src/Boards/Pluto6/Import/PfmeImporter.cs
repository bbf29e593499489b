using System.IO.Compression;
using System.Text;
using System.Text.Json;

using Sellaren.Core.Boards.Pluto6.Content;
using Sellaren.Core.Money;
using Sellaren.Layout.Boards.Pluto6.Format;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Pluto6.Import;

/// <summary>
/// Reads a PFME <c>.pfme</c> cabinet into a SELLAREN <see cref="LayoutBundle"/>.
/// </summary>
/// <remarks>
/// <para>
/// The archive is read with the PFME format's own reader, and its manifest is mapped element by
/// element rather than re-serialised. The mapping is where the real work - and the real loss - is.
/// </para>
/// <para>
/// Entries the typed model does not claim travel with the bundle, and the host program record
/// filed under <c>ROMs/programs/</c> becomes the bundle's profile.
/// </para>
/// </remarks>
public static class PfmeImporter
{
    /// <summary>
    /// Only records lying directly in this folder count; a record in a subfolder below it is never
    /// taken as the host program.
    /// </summary>
    private const string ProgramsFolder = "ROMs/programs/";

    /// <summary>Reads a PFME cabinet with no content hotfixes applied.</summary>
    public static PfmeImportResult Import(Stream stream) => Import(stream, ContentHotfixTable.Empty);

    /// <summary>Reads a PFME cabinet and corrects its styling values.</summary>
    /// <param name="stream">The <c>.pfme</c> cabinet.</param>
    /// <param name="hotfixes">The reconciled corrections to apply.</param>
    public static PfmeImportResult Import(Stream stream, ContentHotfixTable hotfixes)
    {
        // Both are required. Callers with no corrections pass ContentHotfixTable.Empty, as the
        // one-argument overload does.
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(hotfixes);

        // The reader needs a known length, which on a network or compressed stream we may not
        // have; copying once up front also keeps the carry pass a second, independent read
        // of the same bytes rather than of a stream the reader has already consumed to the end.
        using var buffered = new MemoryStream();
        stream.CopyTo(buffered);
        // Rewind so the reader starts at the first byte of the copy.
        buffered.Position = 0;

        // The reader applies the hotfixes itself, so every value mapped below is already
        // corrected.
        var source = Format.LayoutBundleReader.Read(buffered, hotfixes);

        // The correction count and applied fingerprint come from the reader's result.
        var report = new PfmeImportReport
        {
            LayoutCorrections = source.Hotfix.Applied,
            CorrectionFingerprint = source.Hotfix.Fingerprint,
        };
        // One mapper serves the base elements and every skin, so all their losses gather in this
        // one report.
        var mapper = new PfmeElementMapper(report);

        var bundle = new LayoutBundle(
            MapManifest(source.Manifest, mapper, report),
            new Dictionary<string, byte[]>(source.Assets, StringComparer.OrdinalIgnoreCase),
            null, null);

        // The reader has consumed the copy; the carry pass reopens it as a zip from the start.
        buffered.Position = 0;
        // This must run before the profile lookup and the embeddedContent check below, because
        // both read OtherEntries, which this pass fills.
        CarryUnownedEntries(buffered, bundle, report);
        bundle.ProfileJson = HostProgramRecord(source.Manifest, bundle.OtherEntries);

        // A bundle that carries entries of its own declares them as a required feature.
        if (bundle.OtherEntries.Count > 0)
            bundle.Manifest = bundle.Manifest with
            {
                RequiredFeatures = [.. bundle.Manifest.RequiredFeatures, "embeddedContent"],
            };

        return new PfmeImportResult(bundle, report);
    }

    /// <summary>
    /// Base elements and each skin are mapped separately. RequiredFeatures is computed last, from
    /// the finished manifest.
    /// </summary>
    private static LayoutManifest MapManifest(Format.LayoutManifest source, PfmeElementMapper mapper, PfmeImportReport report)
    {
        // A PFME skin differs from the live styling only in the fields it redefines. Left as PFME
        // wrote it, such a skin reads its UNDEFINED fields from the base's skin - which SELLAREN does
        // not have - and renders with no artwork at all.
        var skins = new List<LayoutSkin>();
        foreach (var skin in source.Skins)
        {
            var visuals = CabinetSkinVisuals.Resolve(source, skin.Id);
            skins.Add(new LayoutSkin
            {
                Id = skin.Id.ToString("N"),
                Name = skin.Name,
                BackgroundColour = PfmeColours.Normalise(skin.BackgroundColour, report),
                Elements = MapElements(visuals.Elements, mapper),
                ExtensionData = Copy(skin.ExtensionData),
            });
        }

        // SchemaVersion is always 1 here, whatever the source declared.
        var result = new LayoutManifest
        {
            SchemaVersion = 1,
            // A PFME cabinet is always a Pluto 6 layout.
            Board = "pluto6",
            Id = source.Id,
            Name = source.Name,
            Generator = source.Generator,
            CanvasWidth = source.CanvasWidth,
            CanvasHeight = source.CanvasHeight,
            BackgroundColour = PfmeColours.Normalise(source.BackgroundColour, report),
            WinLineStyle = source.WinLineStyle,
            WinLineThickness = source.WinLineThickness,
            Groups = source.Groups,
            Elements = MapElements(source.Elements, mapper),
            Skins = skins,
            ExtensionData = Copy(source.ExtensionData),
        };
        // The Pluto 6 section is written before features are computed, so any feature it implies
        // is counted.
        result = Pluto6BundleSection.From(source).WriteTo(result);

        // This replaces any RequiredFeatures set earlier. Import later appends embeddedContent,
        // which this list cannot know about.
        return result with { RequiredFeatures = LayoutFeatures.Required(result) };
    }

    /// <summary>
    /// Elements the mapper returns null for are left out. Coin keys are assigned per list, so a
    /// skin's elements and the base elements are keyed independently.
    /// </summary>
    private static List<LayoutElement> MapElements(IEnumerable<Format.LayoutElement> elements, PfmeElementMapper mapper)
    {
        var mapped = new List<LayoutElement>();
        foreach (var source in elements)
        {
            var element = mapper.Map(source);
            if (element is not null) mapped.Add(element);
        }
        KeyCoinSlots(mapped);
        return mapped;
    }

    private static void KeyCoinSlots(List<LayoutElement> elements)
    {
        // Maps (board, unmodified key) to the index of the first coin button holding it. TryAdd
        // keeps the first, so a later duplicate never owns a key.
        var owners = new Dictionary<(int Board, int Key), int>();
        for (var i = 0; i < elements.Count; i++)
        {
            // Only unmodified keys take part; a chord with modifiers is never claimed and never
            // cleared.
            if (elements[i] is not ButtonElement { Key: { Modifiers: 0 } key } button) continue;
            // A button counts as a coin slot when any of Coin, CoinChannel or CoinPence is set.
            if (button.Coin is null && button.CoinChannel is null && button.CoinPence is null) continue;
            owners.TryAdd((button.BoardIndex, key.Key), i);
        }

        for (var i = 0; i < elements.Count; i++)
        {
            // Unkeyed buttons get the standard key for their coin, and a channel with no
            // denomination is taken as 10p. Two unkeyed 10p slots on board 0: the first gets the
            // key, the second stays unkeyed.
            if (elements[i] is not ButtonElement { Key: null } button) continue;
            var coin = button.Coin ?? (button.CoinChannel is not null ? CoinDenomination.TenPence : null);
            if (coin is null) continue;
            if (owners.TryAdd((button.BoardIndex, StandardCoinKeys.For(coin.Value)),
                i)) elements[i] = button with { Key = new KeyChord(StandardCoinKeys.For(coin.Value), 0) };
        }

        // Coin input is the STANDARD MAPPING, the same in both directions. A GAME input on a
        // standard coin key shadows the coin channel, so a key already owned by a coin slot is
        // taken off every other button.
        for (var i = 0; i < elements.Count; i++)
        {
            // A slot keeps its own key because owner equals i. Of two coin slots that already
            // shared one key, the later loses it too.
            if (elements[i] is not ButtonElement button || button.Key is not { Modifiers: 0 } key) continue;
            if (owners.TryGetValue((button.BoardIndex, key.Key), out var owner) && owner != i)
                elements[i] = button with { Key = null };
        }
    }

    /// <summary>
    /// Null and empty both come back as null, so an empty extension map is never carried.
    /// </summary>
    private static Dictionary<string, JsonElement>? Copy(IDictionary<string, JsonElement>? extra)
        => extra is { Count: > 0 } ? new Dictionary<string, JsonElement>(extra) : null;

    // Entries the typed model does not claim are CARRIED, not dropped: a bundle edited and
    // resaved here keeps its extras rather than silently losing them.
    private static void CarryUnownedEntries(Stream archiveBytes, LayoutBundle bundle, PfmeImportReport report)
    {
        // leaveOpen keeps the buffer alive; the using in Import disposes it.
        using var archive = new System.IO.Compression.ZipArchive(archiveBytes, ZipArchiveMode.Read, leaveOpen: true);
        foreach (var entry in archive.Entries)
        {
            // Directory entries have an empty Name and carry no bytes.
            if (entry.Name.Length == 0) continue;
            // Normalised so the checks below and the stored keys always use '/'.
            var path = entry.FullName.Replace('\\', '/');

            if (string.Equals(path, "layout.json", StringComparison.OrdinalIgnoreCase)
                || Format.BundleEntries.IsAssetName(path))
                continue;                        // the typed model's own paths (assets are hash-canonicalised)
            // Any ".." in the path drops the entry, including a file name such as "a..b".
            if (path.Contains("..", StringComparison.Ordinal)) { report.DroppedEntries.Add(path + ": path traversal"); continue; }

            var topLevel = path.IndexOf('/') < 0;
            if (topLevel && (string.Equals(path, "profile.json", StringComparison.OrdinalIgnoreCase)
                             || BundleEntries.IsVariantProfileName(path)))
            {
                report.DroppedEntries.Add(path + ": clashes with a SELLAREN profile entry");
                continue;
            }

            // Each carried entry is held whole in memory.
            using var stream = entry.Open();
            using var mem = new MemoryStream();
            stream.CopyTo(mem);
            // Top-level ROM images join the bundle's ROMs; everything else rides along untouched.
            if (topLevel && BundleEntries.IsRomName(path))
                bundle.Roms[path] = mem.ToArray();
            else
                bundle.OtherEntries[path] = mem.ToArray();
        }
    }

    /// <summary>
    /// The host program record filed under <c>ROMs/programs/</c>, as the bundle's profile text.
    /// </summary>
    /// <remarks>
    /// The record named after the designed-for image digest wins; failing that, a lone record is
    /// taken, and several unnamed ones give none.
    /// </remarks>
    private static string? HostProgramRecord(Format.LayoutManifest source,
        IReadOnlyDictionary<string, byte[]> entries)
    {
        // Matching ignores case. "ROMs/programs/abc.json" qualifies; "ROMs/programs/x/abc.json"
        // does not.
        var records = entries
            .Where(e => e.Key.StartsWith(ProgramsFolder, StringComparison.OrdinalIgnoreCase)
                && e.Key.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                && e.Key.IndexOf('/', ProgramsFolder.Length) < 0)
            .ToList();
        if (records.Count == 0) return null;

        // The record is named after the first 16 characters of the digest. A shorter or absent
        // digest falls through to the lone-record rule.
        var digest = source.HostBoard()?.DesignedFor?.ImageSha256;
        if (digest is { Length: >= 16 })
        {
            var name = digest[..16];
            foreach (var (path, bytes) in records)
            {
                if (string.Equals(Path.GetFileNameWithoutExtension(path), name, StringComparison.OrdinalIgnoreCase))
                    return Decode(bytes);
            }
        }

        return records.Count == 1 ? Decode(records[0].Value) : null;
    }

    /// <summary>
    /// GetString keeps a leading byte-order mark as U+FEFF, so it is trimmed so the profile text
    /// starts with the JSON itself.
    /// </summary>
    private static string Decode(byte[] bytes)
        => new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
}
