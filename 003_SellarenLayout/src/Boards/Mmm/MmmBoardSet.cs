using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mmm;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mmm;

/// <summary>A loaded MMM game set: the program ROM plus the board's profile.</summary>
public sealed class MmmBoardSet : IBoardSet
{
    /// <summary>The board this set drives.</summary>
    public const string BoardKey = "mmm";

    /// <summary>The profile section this board's data lives in.</summary>
    public const string ProfileKey = "mmm";

    /// <summary>The bundle entry holding the backup battery's 256 bytes, when there is one.</summary>
    public const string FactoryRamEntry = "mmm/factory.ram";

    /// <summary>
    /// Callers only ever get a copy of this image through ProgramRom, so the bytes whose SHA-1 was
    /// checked cannot be changed from outside.
    /// </summary>
    private readonly byte[] _program;

    /// <summary>
    /// Private, so sets come only from Load, FromGam or FromImage, and each of those builds or
    /// checks the profile against the program first.
    /// </summary>
    private MmmBoardSet(string name, MmmProfile profile, byte[] program, byte[]? battery)
    {
        Name = name;
        Profile = profile;
        _program = program;
        Battery = battery;
    }

    /// <inheritdoc />
    public string Board => BoardKey;

    /// <inheritdoc />
    public string Name { get; }

    /// <summary>This game's money, where it is known.</summary>
    public MoneyProfile Money { get; init; }

    /// <summary>Whether the money values are little-endian.</summary>
    public bool MoneyLittleEndian => true;

    /// <summary>The board profile.</summary>
    public MmmProfile Profile { get; }

    /// <summary>The program ROM image.</summary>
    public byte[] ProgramRom => (byte[])_program.Clone();

    /// <summary>The machine's own backup battery — its 256 bytes of memory.</summary>
    public byte[]? Battery { get; }

    /// <summary>
    /// Loads a set from a .ufmelayout bundle.
    /// </summary>
    /// <remarks>
    /// The bundle needs a <c>game.rom</c> and a <c>profile.json</c> with an <c>mmm</c> section; a
    /// <c>mmm/factory.ram</c> entry is the program's own battery RAM.
    /// </remarks>
    public static MmmBoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var gameRom = bundle.GameRom(variantId) ?? throw new InvalidDataException("The layout has no game ROM.");
        var program = RomImage.Decode(gameRom);
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId))
                   ?? throw new InvalidDataException("The layout's profile.json has no mmm section.");
        // The profile must carry the SHA-1 of this exact program. Case is ignored because Sha1
        // gives uppercase hex while a stored profile may hold lowercase.
        if (!string.Equals(profile.ProgramRomSha1, MmmProfile.Sha1(program), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "The layout's MMM profile was made for a different program ROM.");
        byte[]? battery = null;
        // An entry of any length other than 256 bytes is ignored, and the set boots with no
        // battery image.
        if (bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var bytes) && bytes.Length == 256)
            battery = bytes;
        return new MmmBoardSet(bundle.Manifest.Name, profile, program, battery)
        {
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)),
        };
    }

    /// <summary>
    /// Loads a set from the .gam a game was tested with; the ROMs come from its folder and its
    /// <c>ROM</c> lines, the reels and DIP 1 from its <c>REEL</c> and <c>DIP</c> lines.
    /// </summary>
    public static MmmBoardSet FromGam(string gamPath, string? ram = null)
    {
        var gam = GamFile.Load(gamPath);
        var folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        var files = SetFolder.Files(gamPath);
        // Files are matched by bare file name, ignoring case. A name missing from the folder
        // throws and names the folder.
        string Pick(string name) => files.FirstOrDefault(f =>
            string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"The .gam names {name}, which is not in {folder}.");

        IEnumerable<byte> ReadRow(string row) => File.ReadAllBytes(Pick(row));

        // The program is every ROM the .gam's ROM lines name, in order.
        var roms = gam.Values("ROM").SelectMany(v => v.Split(',', StringSplitOptions.RemoveEmptyEntries
                                                                  | StringSplitOptions.TrimEntries)).ToList();
        if (roms.Count == 0)
            throw new InvalidDataException(Path.GetFileName(gamPath) + " names no program ROM.");
        // The named ROMs are joined in order and cut to 65536 bytes. For example, three 32768-byte
        // ROMs read 98304 bytes and keep the first 65536.
        var program = roms.SelectMany(ReadRow).Take(65536).ToArray();

        // With no RAM named, the set's own .ram file is used; "cold" boots without a battery image.
        byte[]? battery = null;
        // With no RAM given, the first .ram file in the set's folder is used, or none if there is
        // no such file. "cold" means no battery image at all. Any other value is read as a path.
        if (ram is null)
        {
            var auto = files.FirstOrDefault(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase));
            battery = auto is null ? null : File.ReadAllBytes(auto);
        }
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
            battery = File.ReadAllBytes(ram);

        // Each EPROM's size is the program length shared across the named ROMs. Two 16384-byte
        // ROMs give 32768 / 2 = 16384. The count cannot be zero because of the check above.
        var profile = Generate(program, program.Length / roms.Count, gam.Text);
        // A missing or blank game name falls back to the .gam's file name.
        var name = gam.Game?.Trim();
        return new MmmBoardSet(string.IsNullOrEmpty(name) ? Path.GetFileNameWithoutExtension(gamPath) : name!,
            profile, program, battery)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1, null),
        };
    }

    /// <summary>Loads a set from a bare program image.</summary>
    /// <remarks>The set is named for the file.</remarks>
    public static MmmBoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        var path = Path.GetFullPath(romPath);
        // A missing file is reported as InvalidDataException, which the starter importer catches
        // and wraps.
        if (!File.Exists(path)) throw new InvalidDataException($"There is no program file at {romPath}.");
        var program = RomImage.Load(path).Take(65536).ToArray();
        if (program.Length == 0) throw new InvalidDataException($"{Path.GetFileName(path)} is empty.");
        var options = BareProgram.Synthesise("MMM", Path.GetFileName(path));
        // A bare image is taken as four EPROMs, with a floor of 1. 65536 bytes give 16384, and a
        // 3-byte image gives 1 rather than 0.
        var profile = Generate(program, Math.Max(1, program.Length / 4), options.Text);
        return new MmmBoardSet(Path.GetFileNameWithoutExtension(path), profile, program, null)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1, null),
        };
    }

    /// <summary>
    /// Makes a profile from a program ROM and its game's <c>.gam</c> text: the reels and their
    /// positions from the <c>REEL</c> lines, DIP 1 from its <c>DIP</c> line, and the given EPROM size.
    /// </summary>
    public static MmmProfile Generate(byte[] program, int epromSize, string? gamText)
    {
        ArgumentNullException.ThrowIfNull(program);
        var reelCount = 0;
        var dip1 = 0;
        var positions = new SortedDictionary<int, int>();
        // Lines are split on '\n' only. The Trim below removes a trailing '\r', so CRLF text
        // parses the same way.
        foreach (var raw in (gamText ?? string.Empty).Split('\n'))
        {
            var words = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length >= 2 && words[0] == "REEL" && int.TryParse(words[1],
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var index))
            {
                // The reel count is the highest REEL number seen, including REEL lines that give
                // no position.
                reelCount = Math.Max(reelCount, index);
                // REEL numbers start at 1 but are stored from 0. A REEL 0 or negative line stores
                // no position.
                if (words.Length >= 3 && index >= 1 && int.TryParse(words[2],
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var position))
                    positions[index - 1] = position;
            }
            else if (words.Length >= 3 && words[0] == "DIP" && words[1] == "1")
            {
                // Character i of the DIP 1 word sets bit i, so the first character is bit 0.
                // "10000001" gives 0x81 = 129. Characters after the eighth are ignored.
                for (var i = 0; i < words[2].Length && i < 8; i++)
                    if (words[2][i] == '1') dip1 |= 1 << i;
            }
        }
        // With no usable REEL line the board gets 4 reels. Any count above 4 is capped at 4.
        reelCount = reelCount == 0 ? 4 : Math.Min(reelCount, 4);
        return new MmmProfile
        {
            ProgramRomSha1 = MmmProfile.Sha1(program),
            EpromSize = epromSize,
            Reels = reelCount,
            Dip1 = dip1,
            ReelPositions = Enumerable.Range(0, reelCount)
                .Select(i => positions.GetValueOrDefault(i)).ToArray(),
            Provenance = $"{reelCount} reels and their positions from the .gam's REEL lines; "
                       + $"DIP 1 from the .gam; the EPROM size from the ROM lines",
        };
    }

    /// <summary>Reads a set's MMM profile from its profile.json, or null when it has none.</summary>
    public static MmmProfile? ReadProfile(string? profileJson)
        => ProfileSections.Read(profileJson, ProfileKey, BoardKey, MmmProfile.Parse);

    /// <summary>The profile.json text for a profile, carrying the known cash where its program is known.</summary>
    public static string ProfileJson(MmmProfile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(ProfileKey, name, profile.ToJson(),
            KnownMoney.Find(BoardKey, profile.ProgramRomSha1, null));
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        var battery = Battery;
        // FromGam reads a battery file of any length, but only a 256-byte image is written back.
        // It goes under the entry name that Load looks for.
        return battery is not null && battery.Length == 256
            ? new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
            {
                [FactoryRamEntry] = battery,
            }
            : new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public IBoard CreateBoard() => CreateMmmBoard();

    /// <summary>Builds a powered board from this set.</summary>
    public MmmBoard CreateMmmBoard(bool audio = true, byte[]? battery = null,
                                   int sampleRate = 48000)
        => new(Profile.ToConfiguration(_program, battery ?? Battery) with
        {
            Audio = audio,
            SampleRate = sampleRate,
        });
}
