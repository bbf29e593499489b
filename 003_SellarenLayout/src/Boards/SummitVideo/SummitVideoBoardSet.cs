using System.Security.Cryptography;
using System.IO.Compression;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.SummitVideo;
using Sellaren.Layout.Bundles;

namespace Sellaren.Layout.Boards.SummitVideo;

/// <summary>
/// Push-Over's ROM set: the main program and the character ROMs,
/// built either out of plain files or out of the layout bundle.
/// </summary>
public sealed class SummitVideoBoardSet : IBoardSet
{
    public const string BoardKey = "summitvideo";
    public const string ProfileKey = "summitvideo";
    public const string GraphicsEntry = "summitvideo/graphics.rom";

    /// <summary>The main program's chips, in loading order; MAME's <c>ROM_LOAD</c> list exactly.</summary>
    public static IReadOnlyList<string> ProgramFiles { get; } = ["po40.bin", "po41.bin", "po42.bin"];

    /// <summary>
    /// The per-chip SHA-1s taken from MAME's own ROM definition (<c>pushover</c>),
    /// independent of <see cref="SummitVideoProfile"/>,
    /// which only checks the two concatenated images.
    /// </summary>
    public static IReadOnlyDictionary<string, string> MameSha1 { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["po40.bin"] = "93d6b4d5a3c275cc27bece6f1fb1e8be7c6997bf",
        ["po41.bin"] = "a2421807cb38901ec7c24a8c6eecb34677235c21",
        ["po42.bin"] = "8e773cc9503755a24428f9b0bbad1721a38e2c54",
        ["pu5.bin"] = "9c36fa5d369dc5a177501ec302ced1ebaba1102a",
        ["pu6.bin"] = "becb09c8d3a25e5e2104aa46f8142e1954b1fede",
        ["pu7.bin"] = "de7e66bc2f1d82a2db6a48525ed1802ec20cea44",
        ["pu8.bin"] = "b02aceef84860cdc9190b73ffe3fa8173e210682",
        ["prom1.bin"] = "85405a005fa6108e8d5ef5a7a12745ba05109661",
        ["prom2.bin"] = "59da09621f1a3c827bb0c158295ac1744a960aa4",
        ["prom3.bin"] = "05c41988bd1fe18725023a1a67c1b3cae01b2028",
        ["prom4.bin"] = "a44b7a05c0c72592fe6083244c785e9ed1149909",
    };

    /// <summary>The four character maps (<c>pu5</c> through <c>pu8</c>).</summary>
    public static IReadOnlyList<string> GraphicsFiles { get; } = ["pu5.bin", "pu6.bin", "pu7.bin", "pu8.bin"];

    private readonly byte[] _program;
    private readonly byte[] _graphics;

    /// <summary>The chips that don't match their MAME checksums; empty when they all do.</summary>
    public IReadOnlyList<string> Mismatches { get; private init; } = [];

    private SummitVideoBoardSet(string name, SummitVideoProfile profile, byte[] program, byte[] graphics)
    {
        Name = name;
        Profile = profile;
        _program = program;
        _graphics = graphics;
    }

    public string Board => BoardKey;
    public string Name { get; }
    public MoneyProfile? Money { get; init; }

    // The program's byte order.
    public bool MoneyLittleEndian => true;

    /// <summary>Board configuration captured once from validated ROM images.</summary>
    public SummitVideoProfile Profile { get; }

    /// <summary>
    /// Returns a copy, so a caller's writes never reach the image that the profile's checksums
    /// describe.
    /// </summary>
    public byte[] ProgramRom => (byte[])_program.Clone();
    public byte[] GraphicsRom => (byte[])_graphics.Clone();

    /// <summary>
    /// Whether <paramref name="path"/> is a Push-Over set: the directory's program chip, or a
    /// zip carrying it under its usual name.
    /// </summary>
    public static bool IsSet(string path)
    {
        // A path naming the first program chip counts as a set without opening it or looking for
        // the other chips.
        if (string.Equals(Path.GetFileName(path), ProgramFiles[0], StringComparison.OrdinalIgnoreCase)) return true;
        // OpenRead throws InvalidDataException on a corrupt archive, and the catch below turns
        // that into false.
        if (!string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return false;
        try
        {
            using ZipArchive zip = ZipFile.OpenRead(path);
            // Matches on the entry's file name alone, so the chip still counts when it sits in a
            // folder inside the zip.
            return zip.Entries.Any(e => string.Equals(e.Name, ProgramFiles[0], StringComparison.OrdinalIgnoreCase));
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>Reads the ROM files in <paramref name="path"/> — a MAME zip or a directory.</summary>
    public static SummitVideoBoardSet FromFiles(string path)
    {
        // Need throws on the first missing chip in list order, so the message names only that one
        // chip.
        Dictionary<string, byte[]> files = ReadFiles(path);
        byte[] Need(string name) =>
            files.TryGetValue(name, out byte[]? image)
                ? image
                : throw new FileNotFoundException($"The set has no {name}.");
        // Chips are joined in list order, so three 16-byte chips give 48 bytes with po41 starting
        // at offset 16.
        byte[] program = ProgramFiles.SelectMany(Need).ToArray();
        byte[] graphics = GraphicsFiles.SelectMany(Need).ToArray();
        // A chip whose own checksum is known and doesn't match is a warning the
        // caller shows rather than a reason to refuse.
        var mismatches = new List<string>();
        // Only names in the checksum table are checked. Other entries are ignored, and the prom
        // chips are checked only if they were read.
        foreach ((string name, byte[] rom) in files)
        {
            if (MameSha1.TryGetValue(name, out string? sha1)
                && !string.Equals(sha1, SummitVideoProfile.Sha1(rom), StringComparison.OrdinalIgnoreCase))
            {
                mismatches.Add(name);
            }
        }
        // The profile hashes the images as read. Its checksums therefore always match them, even
        // when chips differ, and CreateBoard won't refuse them.
        var profile = new SummitVideoProfile
        {
            ProgramRomSha1 = SummitVideoProfile.Sha1(program),
            GraphicsRomSha1 = SummitVideoProfile.Sha1(graphics),
            Provenance = "ROM placement from MAME's pushover; frame rate and scroll from SelriDor's pushover.js (both unconfirmed)",
        };
        return new SummitVideoBoardSet(
            mismatches.Count == 0 ? "Push-Over" : "Push-Over (files differ from MAME's)",
            profile, program, graphics)
        { Mismatches = mismatches };
    }

    /// <summary>Loads the set a layout bundle carries.</summary>
    public static SummitVideoBoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        byte[] program = RomImage.Decode(bundle.GameRom(variantId) ?? throw new InvalidDataException("The layout has no game ROM."));
        // The character ROMs are used as stored, without RomImage.Decode.
        if (!bundle.OtherEntries.TryGetValue(GraphicsEntry, out byte[]? graphics))
        {
            throw new InvalidDataException("The layout has no character ROMs.");
        }
        SummitVideoProfile profile = ReadProfile(bundle.ProfileJsonFor(variantId))
            ?? throw new InvalidDataException("The layout's profile.json has no summitvideo section.");
        // Only the program is checked here. A bundle whose graphics don't match its profile still
        // loads, and CreateBoard then throws.
        if (!string.Equals(profile.ProgramRomSha1, SummitVideoProfile.Sha1(program), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The layout's Summit video profile was made for a different program ROM.");
        }
        // Money is null when the profile carries no money section.
        return new SummitVideoBoardSet(bundle.Manifest.Name, profile, program, graphics)
        { Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)) };
    }

    /// <summary>Reads the <c>summitvideo</c> section out of a <c>profile.json</c>.</summary>
    public static SummitVideoProfile? ReadProfile(string? profileJson)
    {
        return ProfileSections.Read(profileJson, BoardKey, ProfileKey, SummitVideoProfile.Parse);
    }

    /// <summary>The <c>profile.json</c> a new layout carries.</summary>
    public static string ProfileJson(SummitVideoProfile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(
            ProfileKey,
            name,
            profile.ToJson(),
            KnownMoney.Find(ProfileKey, profile.ProgramRomSha1));
    }

    /// <summary>
    /// Stored under the same key Load reads, so a bundle built from these entries loads again.
    /// </summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries() =>
        new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [GraphicsEntry] = _graphics };

    /// <inheritdoc />
    /// <remarks>
    /// Callers that need the concrete board use
    /// <see cref="CreateSummitVideoBoard(byte[])"/>, which this delegates to.
    /// </remarks>
    public IBoard CreateBoard() => CreateSummitVideoBoard();

    /// <summary>
    /// ToConfiguration throws if the images don't match the profile's checksums.
    /// </summary>
    public SummitVideoBoard CreateSummitVideoBoard(byte[]? battery = null)
        => new(Profile.ToConfiguration(_program, _graphics, battery));

    private static Dictionary<string, byte[]> ReadFiles(string path)
    {
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        if (string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
        {
            using ZipArchive zip = ZipFile.OpenRead(path);
            // Zero-length entries are skipped, which covers folder entries. An empty chip then
            // counts as missing. When two folders hold the same file name, the later entry wins.
            foreach (ZipArchiveEntry entry in zip.Entries.Where(e => e.Length > 0))
            {
                using Stream stream = entry.Open();
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                files[entry.Name] = buffer.ToArray();
            }
            return files;
        }
        // The path is taken as a file inside the set's folder, such as po40.bin, and its siblings
        // are read. A path with no parent falls back to the current directory.
        string root = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        // Only the seven program and graphics chips are read from a folder, so the prom chips are
        // never checked there.
        foreach (string name in ProgramFiles.Concat(GraphicsFiles))
        {
            string file = Path.Combine(root, name);
            if (File.Exists(file))
            {
                files[name] = File.ReadAllBytes(file);
            }
        }
        return files;
    }
}
