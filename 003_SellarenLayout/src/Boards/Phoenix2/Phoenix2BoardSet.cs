using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Phoenix2;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Phoenix2;

/// <summary>
/// A PHOENIX2 layout's machine, ready to build: the program ROM, the profile measured
/// from it and, where the layout supplies them, the sound ROM and a battery image.
/// </summary>
public sealed class Phoenix2BoardSet : IBoardSet
{
    /// <summary>The board's identifier — the value the bundle's <c>board</c> field
    /// and everything else dispatches on.</summary>
    public const string BoardKey = "phoenix2";

    /// <summary>The factory battery image's entry inside the layout bundle.</summary>
    public const string FactoryRamEntry = "phoenix2/factory.ram";

    /// <summary>The name of this board's section in a <c>profile.json</c>.</summary>
    public const string ProfileKey = "phoenix2";

    /// <summary>The size of a factory battery image, in bytes.</summary>
    private const int FactoryRamBytes = 8192;

    /// <summary>
    /// Kept private so that ProgramRom hands out only clones and the bytes that CreatePhoenix2Board
    /// re-hashes cannot be changed from outside.
    /// </summary>
    private readonly byte[] _program;

    private Phoenix2BoardSet(
        string name,
        Phoenix2Profile profile,
        byte[] program,
        byte[]? sampleRom,
        byte[]? battery)
    {
        Name = name;
        Profile = profile;
        _program = program;
        SampleRom = sampleRom;
        Battery = battery;
    }

    public string Board => BoardKey;

    public string Name { get; }

    /// <summary>The attract screen's value and unit, where the behaviour key is known.</summary>
    public MoneyProfile? Money { get; init; }

    /// <summary>This board keeps its money words in little-endian order.</summary>
    public bool MoneyLittleEndian => true;

    /// <summary>What the ROM itself proves about the machine, checked against the
    /// program ROM by SHA-1.</summary>
    public Phoenix2Profile Profile { get; }

    /// <summary>A copy of the program ROM.</summary>
    public byte[] ProgramRom => (byte[])_program.Clone();

    /// <summary>The sound ROM, or <c>null</c> where the layout has no sound board.</summary>
    public byte[]? SampleRom { get; }

    /// <summary>The battery image, or <c>null</c> for a clear machine.</summary>
    public byte[]? Battery { get; }

    /// <summary>Loads the board set carried by an unpacked bundle. <paramref name="variantId"/>
    /// names a variant's sibling folder, or <c>null</c> for the core board.</summary>
    public static Phoenix2BoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var variant = variantId;

        var program = RomImage.Decode(bundle.GameRom(variant)
            ?? throw new InvalidDataException("The layout has no game ROM."));
        // The profile and the money block are both read from the variant's profile.json, so a
        // variant travels with its own measurements.
        var profile = ReadProfile(bundle.ProfileJsonFor(variant))
            ?? throw new InvalidDataException("The layout's profile.json has no phoenix2 section.");

        // A hash mismatch is rejected here, at load, as InvalidDataException. ToConfiguration
        // checks again later and throws InvalidOperationException instead.
        if (!string.Equals(
            profile.ProgramRomSha1,
            Phoenix2Profile.Sha1(program),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The layout's PHOENIX2 profile was made for a different program ROM.");
        }

        // FactoryRam yields null unless the bundle holds an image of exactly 8192 bytes, and null
        // means the board starts clear.
        return new Phoenix2BoardSet(bundle.Manifest.Name, profile, program, bundle.SoundRom(),
            // The title's own factory batteries.
            FactoryRam(bundle))
        {
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variant))
        };
    }

    /// <summary>Builds the board set from a stock <c>.gam</c> and the program ROM
    /// it names. <paramref name="ram"/> names a battery image to start from, or
    /// <c>cold</c> for a clear machine; <c>null</c> takes the <c>.ram</c> file beside
    /// the <c>.gam</c>, if any.</summary>
    public static Phoenix2BoardSet FromGam(string gamPath, string? ram = null)
    {
        var gam = GamFile.Load(gamPath);
        // The folder is used only to name the location in the missing-ROM message.
        var folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        var files = SetFolder.Files(gamPath);

        // This matches on file name only, ignoring case, after trimming the .gam's name. The first
        // match in the set folder wins, and a name with no match throws FileNotFoundException.
        string Rom(string name) => files.FirstOrDefault(
            file => string.Equals(Path.GetFileName(file), name.Trim(),
                StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"The .gam names {name}, which is not in {folder}.");

        var names = gam.Values("ROM");
        // A .gam with no ROM lines has no program to hash, so it is rejected before any file is
        // read.
        if (names.Count == 0)
        {
            throw new InvalidDataException($"{Path.GetFileName(gamPath)} names no ROM.");
        }

        // Each ROM named is loaded and joined in .gam order into one program image. Reordering the
        // ROM lines changes both the image and its SHA-1.
        var program = names.SelectMany(name => RomImage.Load(Rom(name))).ToArray();

        // Sound ROMs are plain bytes, not the images the game ROMs ship as.
        var sound = gam.Sounds.Select(name => File.ReadAllBytes(Rom(name))).ToArray();

        // The factory battery image beside the .gam, unless the caller names one or
        // asks for a cold start.
        byte[]? initialRam = null;
        // When ram is "cold" this is non-null, yet the check below skips the read. Only a null ram
        // falls back to the first .ram file in the set folder.
        var ramFile = ram ?? files.FirstOrDefault(
            file => file.EndsWith(".ram", StringComparison.OrdinalIgnoreCase));
        if (ramFile != null && !string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
        {
            initialRam = File.ReadAllBytes(ramFile);
        }

        // A Game entry that is missing, empty or all whitespace falls back to the .gam's file
        // name.
        var name = gam.Game?.Trim() is { Length: > 0 } gameName
            ? gameName : Path.GetFileNameWithoutExtension(gamPath);

        var profile = Phoenix2ProfileGenerator.Generate(program, gam.Text);
        // Sound ROMs are concatenated in .gam order. With no sound lines the board gets null, not
        // an empty array.
        return new Phoenix2BoardSet(name, profile, program,
            sound.Length == 0 ? null : sound.SelectMany(s => s).ToArray(),
            initialRam)
        {
            Money = KnownMoney.Find(Phoenix2BoardSet.BoardKey, profile.ProgramRomSha1)
        };
    }

    /// <summary>
    /// Loads a game straight from a program ROM, for when there is no stock <c>.gam</c>
    /// to load. Everything a <c>.gam</c> would have said is read out of the program itself.
    /// </summary>
    public static Phoenix2BoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        var full = Path.GetFullPath(romPath);
        // The path is made full once, so the existence check, the load and the name all use the
        // same file.
        if (!File.Exists(full))
        {
            throw new InvalidDataException($"There is no program file at {romPath}.");
        }

        var program = RomImage.Load(full);
        // The profile is generated from synthesised .gam text, the same path FromGam takes. This
        // set has no sound ROM and no battery.
        var gam = BareProgram.Synthesise("PHOENIX2", Path.GetFileName(full));
        var profile = Phoenix2ProfileGenerator.Generate(program, gam.Text);
        return new Phoenix2BoardSet(Path.GetFileNameWithoutExtension(full), profile, program, null,
            null)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1)
        };
    }

    /// <summary>Reads this board's profile out of a <c>profile.json</c>, or <c>null</c>
    /// where it carries none.</summary>
    public static Phoenix2Profile? ReadProfile(string? profileJson)
        => ProfileSections.Read(profileJson, BoardKey, ProfileKey, Phoenix2Profile.Parse);

    /// <summary>The <c>profile.json</c> text for <paramref name="profile"/>, with the
    /// known money block where there is one.</summary>
    public static string ProfileJson(Phoenix2Profile profile, string? name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The money block is looked up by the ROM hash, so a profile written here carries money
        // only for a known ROM.
        return ProfileSections.Write(BoardKey, name, profile.ToJson(),
            KnownMoney.Find(BoardKey, profile.ProgramRomSha1));
    }

    /// <summary>The battery image entered under <see cref="FactoryRamEntry"/>, or an
    /// empty set where there is none of the right size.</summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        var ram = Battery;
        // Only a battery of exactly 8192 bytes is entered. A .ram of any other size read by
        // FromGam yields an empty set, and every call builds a new dictionary.
        return ram != null && ram.Length == FactoryRamBytes
            ? new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
            {
                [FactoryRamEntry] = ram
            }
            : new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    }

    private static byte[]? FactoryRam(LayoutBundle bundle)
        => bundle.OtherEntries.TryGetValue(FactoryRamEntry, out byte[]? ram)
            && ram.Length == FactoryRamBytes ? ram : null;

    /// <summary>
    /// The generic path builds with audio on at 48000 Hz and the stored battery. A battery passed
    /// to CreatePhoenix2Board overrides Battery.
    /// </summary>
    public IBoard CreateBoard() => CreatePhoenix2Board();

    /// <summary>Builds the board with this PHOENIX2 profile.</summary>
    public Phoenix2Board CreatePhoenix2Board(bool audio = true, byte[]? battery = null, int sampleRate = 48000)
        => new(Profile.ToConfiguration(_program, SampleRom, battery ?? Battery) with
        {
            Audio = audio,
            SampleRate = sampleRate
        });
}
