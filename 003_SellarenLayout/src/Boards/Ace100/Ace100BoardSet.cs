using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sellaren.Core;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Ace100;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Gallery;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Ace100;

/// <summary>
/// One System 100 program behind a profile and the on-board backup RAM: the thing a bundle carries and
/// another source may produce.
/// </summary>
public sealed class Ace100BoardSet : IBoardSet
{
    /// <summary>The board's key.</summary>
    public const string BoardKey = "ace100";

    /// <summary>The profile's section key.</summary>
    public const string ProfileKey = "ace100";

    /// <summary>The factory backup RAM's entry, a 256-byte image.</summary>
    public const string FactoryRamEntry = "ace100/factory.ram";

    /// <summary>
    /// Kept private so callers only ever get a copy through ProgramRom and cannot change the image
    /// the profile's hash was taken over.
    /// </summary>
    private readonly byte[] _program;

    private Ace100BoardSet(string name, Ace100Profile profile, byte[] program, byte[]? battery)
    {
        Name = name; Profile = profile; _program = program; Battery = battery;
    }

    /// <inheritdoc/>
    public string Board => BoardKey;

    /// <inheritdoc/>
    public string Name { get; }

    /// <inheritdoc/>
    public MoneyProfile? Money { get; init; }

    /// <inheritdoc/>
    public bool MoneyLittleEndian => true;

    /// <inheritdoc/>
    public Ace100Profile Profile { get; }

    /// <summary>The program image: a fresh copy.</summary>
    public byte[] ProgramRom => (byte[])_program.Clone();

    /// <summary>The backup RAM's contents, or null when there is none to start from.</summary>
    public byte[]? Battery { get; }

    /// <summary>
    /// Reads a bundle's program and profile, refusing a profile that was made for a different program ROM.
    /// </summary>
    /// <exception cref="InvalidDataException">There is no program, no System 100 profile, or the two are from different ROMs.</exception>
    public static Ace100BoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        var program = RomImage.Decode(bundle.GameRom(variantId) ?? throw new InvalidDataException(
            "The layout has no game ROM."));
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId)) ?? throw new InvalidDataException(
            "The layout's profile.json has no ace100 section.");

        // Compared ignoring case so a hash stored in lower-case hex still matches the upper-case
        // hex Sha1 produces.
        if (!string.Equals(profile.ProgramRomSha1, Ace100Profile.Sha1(program), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The layout's System 100 profile was made for a different program ROM.");

        // Only an entry of exactly 256 bytes is used; any other length starts the board with no
        // backup RAM.
        var battery = bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var chips) && chips.Length == 256 ? chips : null;
        return new Ace100BoardSet(bundle.Manifest.Name, profile, program, battery)
            { Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)) };
    }

    // ------------------------------------------------------------------ import

    /// <summary>
    /// Reads a *.gam, the ROMs it names and a backup RAM image, and generates the profile for them. Without
    /// <paramref name="ram"/> the first *.ram in the set's folder is used; <c>cold</c> starts with none.
    /// </summary>
    public static Ace100BoardSet FromGam(string gamPath, string? ram = null)
    {
        var gam = GamFile.Load(gamPath);
        var folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        var files = SetFolder.Files(gamPath);

        // Matches on the file name alone, ignoring case and surrounding spaces; a name with no
        // matching file throws.
        string Named(string name) => files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name.Trim(),
            StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"The .gam names {name}, which is not in {folder}.");
        // A ROM line may list several files separated by commas, and every ROM line is read, in
        // order.
        var named = gam.Values("ROM").SelectMany(v => v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).ToList();
        if (named.Count == 0) throw new InvalidDataException($"{Path.GetFileName(gamPath)} names no program ROM.");
        var paths = named.Select(r => (Name: r, Bytes: File.ReadAllBytes(Named(r)))).ToList();

        // With more than two ROMs, only a .p1 whose name lacks "5p" and a .p2 are kept. If neither
        // is found the list is empty and the image comes out all 0xFF.
        if (paths.Count > 2)
        {
            var p1 = paths.FirstOrDefault(x => x.Name.EndsWith(".p1", StringComparison.OrdinalIgnoreCase) && !x.Name.Contains("5p", StringComparison.OrdinalIgnoreCase));
            var p2 = paths.FirstOrDefault(x => x.Name.EndsWith(".p2", StringComparison.OrdinalIgnoreCase));
            paths = new[] { p1, p2 }.Where(x => x.Bytes is not null).ToList();
        }

        var program = BuildImage(paths.Select(x => x.Bytes).ToList());
        byte[]? battery = null;
        // No argument means the first *.ram found in the set; "cold" means none. Either way, an
        // image that is not 256 bytes long is dropped later by FactoryEntries.
        if (ram is null)
        {
            var bin = files.FirstOrDefault(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase));
            battery = bin is null ? null : File.ReadAllBytes(bin);
        }
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
        {
            battery = File.ReadAllBytes(ram);
        }

        // Two ROMs tell Identify that the high half holds a second chip.
        var game = Identify(program, paths.Count > 1);
        var title = gam.Game?.Trim();
        // A blank or missing game title falls back to the .gam's file name.
        var name = title is { Length: > 0 } ? title : Path.GetFileNameWithoutExtension(gamPath);
        var profile = Generate(program, game, gam.Text);
        return new Ace100BoardSet(name, profile, program, battery)
            { Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1) };
    }

    /// <summary>
    /// A bare program file: one 2 KB program ROM, or the 4 KB joined image, padded with blank bytes where it is
    /// shorter.
    /// </summary>
    public static Ace100BoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        var path = Path.GetFullPath(romPath);
        if (!File.Exists(path)) throw new InvalidDataException($"There is no program file at {romPath}.");

        var roms = RomImage.Load(path);
        // Empty files and files over 4 KB are refused. A file of 2049-4096 bytes is kept as it is
        // with blank fill after it, e.g. 3000 bytes gives 0xFF from offset 3000. A file of 2 KB or
        // less goes through BuildImage as the only ROM.
        var image = roms.Length switch
        {
            0 or > 4096 => throw new InvalidDataException(
                $"{Path.GetFileName(path)} is {roms.Length} bytes; a System 100 program is one 2 KB ROM or the 4 KB joined image."),
            > 2048 => PadHighHalfWithBlank(roms),
            _ => BuildImage(new[] { roms }),
        };
        // Counts as joined only when the high 2 KB holds any byte other than 0xFF; a padded 2 KB
        // ROM gives false.
        var joined = image.AsSpan(2048).IndexOfAnyExcept((byte)0xFF) >= 0;
        var profile = Generate(image, Identify(image, joined), BareProgram.Synthesise("ACE100", Path.GetFileName(path)).Text);
        return new Ace100BoardSet(Path.GetFileNameWithoutExtension(path), profile, image, battery: null)
            { Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1) };
    }

    /// <summary>
    /// The 4 KB image a set is joined into: the P1 ROM's first 2 KB, then the other ROM's, with blank bytes
    /// (<c>0xFF</c>) wherever there is nothing.
    /// </summary>
    /// <param name="files">The ROMs; the one recognised as P1 goes first. Bytes past 2 KB are ignored.</param>
    public static byte[] BuildImage(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var image = new byte[4096];
        Array.Fill(image, (byte)0xFF);
        if (files.Count == 0) return image;

        // P1 is picked by its content, not its position; when none is recognised the first file is
        // used. Files after the second are ignored.
        var p1 = files.FirstOrDefault(IsP1) ?? files[0];
        // Compared by reference, so the same array passed twice is used only once.
        var p2 = files.FirstOrDefault(f => !ReferenceEquals(f, p1));
        p1.AsSpan(0, Math.Min(p1.Length, 2048)).CopyTo(image);
        p2?.AsSpan(0, Math.Min(p2.Length, 2048)).CopyTo(image.AsSpan(2048));
        return image;
    }

    /// <summary>
    /// The machine a program is, recognised by its bytes: <c>ace100</c>, <c>nifty</c>, <c>climber</c>,
    /// <c>rainbow</c> or <c>silver</c>.
    /// </summary>
    public static string Identify(byte[] image, bool two)
    {
        ArgumentNullException.ThrowIfNull(image);
        // No bounds check: the image must be at least 27 bytes long, or the checks here and at
        // image[26] throw.
        static bool At(byte[] image, int at, params byte[] bytes) => bytes.Select((b, i) => image[at + i] == b).All(x => x);
        // Order matters: every two-ROM set that fails this test is taken as nifty on the next
        // line.
        if (two && At(image, 0, 0x0A, 0x41, 0x00)) return "ace100";
        if (At(image, 0, 0x20, 0x80, 0x21, 0xD4, 0xE1) || two) return "nifty";
        if (At(image, 0, 0x57, 0x93)) return "climber";
        return image[26] != 0x72 ? "rainbow" : "silver";
    }

    /// <summary>
    /// The profile one program gets: its game and wiring, the percentage from bits 0-1 of the .gam's DIP 1 line,
    /// and the reel stops from its REEL lines.
    /// </summary>
    public static Ace100Profile Generate(byte[] program, string game, string gamText)
    {
        var dip = 0;
        var stops = new SortedDictionary<int, int>();
        // A null text counts as empty. Trim removes a trailing '\r', so CRLF files parse too.
        foreach (var line in (gamText ?? string.Empty).Split('\n'))
        {
            var fields = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length >= 3 && fields[0] == "DIP" && fields[1] == "1")
            {
                // The characters are read left to right as bits 0 upward, at most 8. For example,
                // "1100" gives dip 3 and so percentage 3.
                for (var bit = 0; bit < fields[2].Length && bit < 8; bit++) if (fields[2][bit] == '1') dip |= 1 << bit;
            }
            else if (fields.Length >= 3 && fields[0] == "REEL"
                && int.TryParse(fields[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var reel)
                && reel >= 1 && int.TryParse(fields[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var celling))
            {
                // REEL numbers are 1-based. A later line for the same reel wins, and reels past
                // the wiring's count are dropped.
                stops[reel - 1] = celling;
            }
        }

        // Only nifty uses the five wiring with 3 reels; every other game gets four with 4 reels. A
        // reel with no REEL line gets stop 0.
        var wiring = game == "nifty" ? Ace100Wiring.Five : Ace100Wiring.Four;
        var reels = wiring == Ace100Wiring.Five ? 3 : 4;
        return new Ace100Profile
        {
            ProgramRomSha1 = Ace100Profile.Sha1(program),
            Game = game,
            Wiring = wiring,
            Percentage = dip & 0x03,
            ReelStops = Enumerable.Range(0, reels).Select(i => stops.GetValueOrDefault(i)).ToArray(),
            Provenance = "game and wiring recognised from the program as SelriDor does; percentage from DIP 1 bits 0-1; reel stops from the REEL lines",
        };
    }

    // ------------------------------------------------------------- profile JSON

    public static Ace100Profile? ReadProfile(string? profileJson) =>
        ProfileSections.Read(profileJson, ProfileKey, BoardKey, Ace100Profile.Parse);

    public static string ProfileJson(Ace100Profile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(ProfileKey, name, profile.ToJson(),
            KnownMoney.Find(BoardKey, profile.ProgramRomSha1));
    }

    /// <summary>
    /// The backup RAM image as a bundle entry under <see cref="FactoryRamEntry"/>. Empty when the set has no
    /// 256-byte image.
    /// </summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        var images = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // Only a 256-byte image is exported, matching what Load accepts back.
        if (Battery is { Length: 256 } ram) images[FactoryRamEntry] = ram;
        return images;
    }

    /// <inheritdoc/>
    public IBoard CreateBoard() => CreateAce100Board();

    /// <summary>The System 100 machine.</summary>
    /// <param name="audio">Whether the board produces sound; on by default.</param>
    public Ace100Board CreateAce100Board(bool audio = true, byte[]? battery = null, int sampleRate = 48000)
        => new(Profile.ToConfiguration(_program, battery ?? Battery) with { Audio = audio, SampleRate = sampleRate });

    /// <summary>
    /// The ROM must be at most 4096 bytes, or CopyTo throws.
    /// </summary>
    private static byte[] PadHighHalfWithBlank(byte[] rom)
    {
        var image = new byte[4096];
        Array.Fill(image, (byte)0xFF);
        rom.CopyTo(image, 0);
        return image;
    }

    private static bool IsP1(byte[] file)
    {
        if (file.Length > 0 && file[0] == 0x0A) return true;
        // Also P1 when the bytes 21 D4 E1 start at any offset from 0 to 21.
        for (var i = 0; i + 2 < Math.Min(file.Length, 24); i++)
            if (file[i] == 0x21 && file[i + 1] == 0xD4 && file[i + 2] == 0xE1) return true;
        return false;
    }
}
