using System.Text.Json;
using Sellaren.Core.Boards.Pluto6.Programs;

namespace Sellaren.Core.Boards.Pluto6.Reels;

/// <summary>
/// The reel-strip library a build ships (<c>reel-strips.json</c>): the catalogued programs'
/// strips and the pictures of their symbols, used to cross-check a program's record and to draw
/// its reels. What a record says by hand is laid over it.
/// </summary>
public sealed class ReelStripLibrary
{
    private readonly IReadOnlyDictionary<string, LibraryProgram> _programs;

    private ReelStripLibrary(IReadOnlyDictionary<string, LibraryProgram> programs) => _programs = programs;

    /// <summary>Reads a library file.</summary>
    /// <exception cref="JsonException">The file is not a library.</exception>
    public static ReelStripLibrary Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var file = JsonSerializer.Deserialize<LibraryFile>(File.ReadAllBytes(path), Options)
            ?? throw new JsonException("The reel-strip library is null.");
        var programs = new Dictionary<string, LibraryProgram>(StringComparer.OrdinalIgnoreCase);
        foreach (var program in file.Programs ?? [])
        {
            if (string.IsNullOrWhiteSpace(program.Sha256))
            {
                throw new JsonException("A program in the reel-strip library names no image.");
            }

            programs.TryAdd(program.Sha256, program);
        }

        return new ReelStripLibrary(programs);
    }

    /// <summary>Whether the library catalogues the image.</summary>
    public bool IsCatalogued(string sha256, ProgramRecordStore store)
        => !string.IsNullOrEmpty(sha256) && _programs.ContainsKey(sha256);

    /// <summary>Whether the image has strips of its own, in the library or entered on its record.</summary>
    public bool HasOwnBands(string sha256, ProgramRecordStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (_programs.TryGetValue(sha256, out var program) && program.Reels is { Count: > 0 })
        {
            return true;
        }

        return store.TryGet(sha256, out var record)
            && (record.Strips?.Strips.Count > 0 || record.Strips?.Manual?.Count > 0);
    }

    /// <summary>The strips to draw an image's reels with; a null <paramref name="store"/> reads <see cref="ProgramRecordStore.Default"/>.</summary>
    public ReelStripCatalog ForDisplay(string sha256, ProgramRecordStore? store = null)
        => ForImage(sha256, store ?? ProgramRecordStore.Default);

    /// <summary>
    /// The image's strips: for each reel, the strip entered by hand, else the library's, else the
    /// one detected on the program; aligned as the record says, else as the library does. Names
    /// renamed on the record are read over the library's.
    /// </summary>
    public ReelStripCatalog ForImage(string sha256, ProgramRecordStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _programs.TryGetValue(sha256 ?? string.Empty, out var program);
        store.TryGet(sha256 ?? string.Empty, out var record);
        var renames = record?.Strips?.Renames ?? [];
        string Renamed(string bank, string name)
            => renames.FirstOrDefault(rename => rename.Bank == bank && rename.From == name)?.To ?? name;

        var indices = (program?.Reels ?? []).Select(reel => reel.Reel)
            .Concat((record?.Strips?.Strips ?? []).Select(strip => strip.RomReelIndex))
            .Concat((record?.Strips?.Manual ?? []).Select(strip => strip.RomReelIndex))
            .Distinct();
        var reels = new List<ReelStripDefinition>();
        foreach (var index in indices)
        {
            var library = program?.Reels?.FirstOrDefault(reel => reel.Reel == index);
            var handEntered = ProgramReelStripEdit.IsHandEntered(record, index);
            var (bank, symbols) = handEntered || library is null
                ? (ProgramReelStripEdit.BankOf(record, index), ProgramReelStripEdit.EffectiveSymbols(record, index))
                : (library.Bank, [.. library.Symbols.Select(name => Renamed(library.Bank, name))]);
            var aligned = ProgramRecordOverlay.HasHandSetAlignment(record, index)
                || record?.Reels?.Any(reel => reel.RomReelIndex == index) == true;
            reels.Add(new ReelStripDefinition(index, bank, symbols, handEntered,
                aligned ? ProgramReelAlignmentEdit.RestingStepOf(record, index) : library?.RestingStep,
                aligned ? ProgramReelAlignmentEdit.HomeOffsetOf(record, index) : library?.IndexOffset ?? 0));
        }

        var assets = new Dictionary<(string Bank, string Name), string>();
        foreach (var symbol in program?.Symbols ?? [])
        {
            assets.TryAdd((symbol.Bank, Renamed(symbol.Bank, symbol.Name)), symbol.Asset);
        }
        foreach (var symbol in record?.Strips?.ManualSymbols ?? [])
        {
            if (symbol.Asset.Length > 0)
            {
                assets[(symbol.Bank, symbol.Name)] = symbol.Asset;
            }
        }

        var title = program?.Program is { Length: > 0 } named ? named
            : record?.Title is { Length: > 0 } titled ? titled
            : (sha256 ?? string.Empty)[..Math.Min(16, sha256?.Length ?? 0)];
        return new ReelStripCatalog(title, reels, assets);
    }

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    private sealed record LibraryFile(IReadOnlyList<LibraryProgram>? Programs);

    private sealed record LibraryProgram(string Sha256, string Program, IReadOnlyList<LibraryReel>? Reels, IReadOnlyList<ProgramReelSymbolDefinition>? Symbols);

    private sealed record LibraryReel(int Reel, string Bank, IReadOnlyList<string> Symbols, int? RestingStep = null, int IndexOffset = 0);
}
