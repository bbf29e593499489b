using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sellaren.Core.Boards.PclMaxi;
using Sellaren.Core.Boards.PclMaxi.Binding;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.PclMaxi;

/// <summary>A PCL Maxi set made editable: the loaded program ROM, the generated profile, the
/// factory RAM, and the installed device fitment (ADR-010 § A set per board engine,
/// ADR-054 § Card fitment specs).</summary>
public sealed class PclMaxiBoardSet : IBoardSet
{
    public const string BoardKey = "pclmaxi";

    /// <summary>The optional factory RAM block's bundle entry: the 64-byte initial RAM image. It
    /// rides in the other-entries, and is absent for a set with no RAM image.</summary>
    public const string FactoryRamEntry = "pclmaxi/factory.ram";

    /// <summary>The profile.json section this board's profile is kept under.</summary>
    public const string ProfileKey = "pclmaxi";

    /// <summary>
    /// Kept private; ProgramRom hands out a clone, so no caller can change the image the set was
    /// built on.
    /// </summary>
    readonly byte[] _program;

    /// <summary>Builds a set from its loaded pieces.</summary>
    /// <param name="name">The set's name.</param>
    /// <param name="profile">The generated profile.</param>
    /// <param name="program">The program image.</param>
    /// <param name="battery">The factory RAM image, or null.</param>
    PclMaxiBoardSet(string name, PclMaxiProfile profile, byte[] program, byte[]? battery)
    {
        Name = name;
        Profile = profile;
        _program = program;
        Battery = battery;
        // The board's defaults for the profile's reels; Load replaces them when the bundle holds
        // its own fitment.
        Fitment = PclMaxiDeviceCatalogue.Instance.DefaultSpecs(profile);
    }

    /// <summary>The engine's key ("pclmaxi").</summary>
    public string Board { get; } = BoardKey;

    /// <summary>The set's name.</summary>
    public string Name { get; }

    /// <inheritdoc/>
    public MoneyProfile? Money { get; init; }

    /// <summary>The generated profile (reel count, reel maps, display geometry).</summary>
    public PclMaxiProfile Profile { get; }

    /// <summary>The factory RAM image (the cold-RAM initial block), or null if none was
    /// captured.</summary>
    public byte[]? Battery { get; }

    /// <summary>The set's seated device specs (ADR-054): the board's own defaults, unless a
    /// loaded layout holds its own fitment.</summary>
    public BoardFitment Fitment { get; private set; }

    /// <summary>A copy of the loaded program image.</summary>
    public byte[] ProgramRom => (byte[])_program.Clone();

    /// <summary>Loads the set a layout bundle of this board holds: its game ROM, its in-bundle
    /// profile and its factory RAM.</summary>
    /// <param name="bundle">The bundle (a validated one).</param>
    /// <param name="variantId">The variant to read, or null for the bundle's open set.</param>
    public static PclMaxiBoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // The bundled game ROM is decoded before use; a bundle without one is refused.
        var program = RomImage.Decode(bundle.GameRom(variantId) ?? throw new InvalidDataException("The layout has no game ROM."));
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId))
                      ?? throw new InvalidDataException("The layout's profile.json has no pclmaxi section.");
        // The profile is tied to the program by its SHA-1, compared whatever the hex case; a
        // profile made for another program ROM is refused rather than run.
        if (!string.Equals(profile.ProgramRomSha1, PclMaxiProfile.Sha1(program), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The layout's PCL Maxi profile was made for a different program ROM.");
        // Only a 64-byte factory RAM entry is taken; any other size loads as no RAM.
        var set = new PclMaxiBoardSet(bundle.Manifest.Name, profile, program, FactoryRam(bundle))
        {
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)),
        };
        // The layout's own fitment, when it holds one (ADR-054); its absence leaves the defaults.
        var resolved = DeviceCatalogues.Resolve(bundle.Manifest, set);
        // The fitment is resolved after the set exists because resolving reads the set; a null
        // result leaves the defaults from the constructor.
        if (resolved is not null) set.Fitment = resolved;
        return set;
    }

    /// <summary>Builds a set from a .gam and reads its program ROM and its factory RAM from its
    /// folder (the first .ram file there, or none).</summary>
    /// <param name="gamPath">A .gam file.</param>
    /// <param name="ram">Null to pick the set's own RAM, or a path to read one instead (or "cold"
    /// for a cold machine).</param>
    public static PclMaxiBoardSet FromGam(string gamPath, string? ram = null)
    {
        var gam = GamFile.Load(gamPath);
        var program = ReadProgram(gamPath, gam);
        var folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        byte[]? factoryRam = null;
        // With no RAM named, the first .ram file in the folder is taken; when there are several,
        // which one follows Directory.GetFiles order.
        if (ram is null)
        {
            var saved = Directory.GetFiles(folder).FirstOrDefault(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase));
            factoryRam = saved is null ? null : File.ReadAllBytes(saved);
        }
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
        {
            factoryRam = File.ReadAllBytes(ram);
        }
        var game = gam.Game?.Trim();
        // A blank or missing GAME entry names the set after the .gam file.
        var name = string.IsNullOrWhiteSpace(game) ? Path.GetFileNameWithoutExtension(gamPath) : game!;
        var profile = PclMaxiProfileGenerator.Generate(program, gam.Text);
        return new PclMaxiBoardSet(name, profile, program, factoryRam)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1),
        };
    }

    /// <summary>Builds a set from a PCL Maxi program image (.bin) alone - there is no .gam
    /// beside it: the title and settings are generated and there is no factory RAM.</summary>
    /// <param name="romPath">The program image.</param>
    public static PclMaxiBoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        var path = Path.GetFullPath(romPath);
        if (!File.Exists(path)) throw new InvalidDataException($"There is no program file at {romPath}.");
        var image = RomImage.Load(path);
        // 0x10000 is 65536 bytes, so a program image runs from 1 to 65536 bytes.
        const int PgrRomMax = 0x10000;
        if (image.Length == 0 || image.Length > PgrRomMax)
            throw new InvalidDataException($"it is {image.Length} bytes, and a PCL Maxi program is 1 to {PgrRomMax}.");
        // With no .gam, the profile is generated from a synthesised one.
        var profile = PclMaxiProfileGenerator.Generate(image, BareProgram.Synthesise("PCLMAXI", Path.GetFileName(path)).Text);
        return new PclMaxiBoardSet(Path.GetFileNameWithoutExtension(path), profile, image, null)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1),
        };
    }

    /// <summary>Reads a set's program ROM, decoded: each of the .gam's "ROM" entries names an
    /// image in its folder, matched by file name whatever the case, and the images are joined in
    /// order.</summary>
    /// <param name="gamPath">The .gam file.</param>
    /// <param name="gam">The loaded .gam.</param>
    public static byte[] ReadProgram(string gamPath, GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gam);
        var folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        // Each ROM entry is matched against the folder's files by name whatever the case, so
        // "GAME.P1" finds "game.p1".
        var files = SetFolder.Files(gamPath);
        var roms = gam.Values("ROM");
        // A .gam with no ROM entry cannot give a program and is refused.
        if (roms.Count == 0) throw new InvalidDataException(Path.GetFileName(gamPath) + " names no ROM.");
        // The decoded images are joined in the .gam's order; two 32768-byte images give a
        // 65536-byte program, and an entry with no file throws.
        return roms.SelectMany(r => RomImage.Decode(File.ReadAllBytes(
            files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), r.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"The .gam names {r}, which is not in {folder}.")))).ToArray();
    }

    /// <summary>Reads the PCL Maxi section of a bundle's profile (null if its board is elsewhere).</summary>
    /// <param name="profileJson">The profile.json text.</param>
    public static PclMaxiProfile? ReadProfile(string? profileJson) =>
        ProfileSections.Read(profileJson, "pclmaxi", BoardKey, PclMaxiProfile.Parse);

    /// <summary>A profile.json for this board around a PCL Maxi section, with its known money.</summary>
    public static string ProfileJson(PclMaxiProfile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson(), KnownMoney.Find(BoardKey, profile.ProgramRomSha1));
    }

    /// <inheritdoc/>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        // The same 64-byte rule as FactoryRam, so a RAM image that is written out is always one
        // that loads back.
        if (Battery is not { Length: 64 })   // No RAM image, or one of the wrong size.
            return new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        return new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [FactoryRamEntry] = Battery };
    }

    /// <summary>The factory RAM image a bundle holds (64 bytes), or null when it holds none.</summary>
    static byte[]? FactoryRam(LayoutBundle bundle) =>
        bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var data) && data.Length == 64 ? data : null;

    /// <summary>Builds the default PCL Maxi board with audio enabled, the factory RAM and 48&#160;kHz output.</summary>
    public Sellaren.Core.Boards.IBoard CreateBoard() => CreatePclMaxiBoard();

    /// <summary>Builds the PCL Maxi configuration for this set with the wanted audio, factory battery image and output sample rate.</summary>
    public PclMaxiConfiguration Configuration(bool audio = true, byte[]? battery = null, int sampleRate = 48000) =>
        Profile.ToConfiguration(_program, battery ?? Battery) with { Audio = audio, SampleRate = sampleRate, Fitment = Fitment };

    /// <summary>Builds a concrete PCL Maxi emulator with audio enabled, the factory RAM and 48&#160;kHz output.</summary>
    public PclMaxiBoard CreatePclMaxiBoard(bool audio = true, byte[]? battery = null, int sampleRate = 48000) =>
        new(Configuration(audio, battery, sampleRate));
}
