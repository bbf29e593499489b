using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Sys85;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Sys85;

/// <summary>
/// A System 85 (System 80) board as an ingredient of something being played – a cabinet, or
/// the emulator itself.
///
/// <para>
/// This is the maths-board counterpart of <c>FruitBoardSet</c>: it holds no files and knows
/// nothing about where the bytes came from. Beyond its program ROM and profile, what a game
/// carries is optional – the sound ROM and the battery-backed RAM image.
/// </para>
///
/// <para>
/// <see cref="With"/> swaps the mapping, and <see cref="FactoryEntries"/> carries the battery
/// into a seal.
/// </para>
/// </summary>
public sealed class Sys85BoardSet : IBoardSet
{
    /// <summary>
    /// This key names the profile.json section, the known-money lookup and the Board value.
    /// Changing it strands existing layouts and known-money entries.
    /// </summary>
    public const string BoardKey = "sys85";

    /// <summary>Where a layout's battery-backed RAM rides in the seal, when it has one.</summary>
    public const string FactoryRamEntry = "sys85/factory.ram";

    /// <summary>
    /// The program is kept as separate ROMs in order. ProgramJoined concatenates them, and the
    /// configuration takes them as they are.
    /// </summary>
    private readonly IReadOnlyList<byte[]> _program;
    private readonly byte[]? _sound;

    private Sys85BoardSet(string name, Sys85Profile profile, IReadOnlyList<byte[]> program,
        byte[]? sound, byte[]? battery)
    {
        Name = name;
        Profile = profile;
        _program = program;
        _sound = sound;
        Battery = battery;
        // This is only the catalogue default. Load can replace it with the layout's own fitment,
        // and With recomputes it from the new profile.
        Fitment = Sys85DeviceCatalogue.Instance.DefaultSpecs(profile);
    }

    /// <summary>Which machine this is, to whatever it is played on.</summary>
    public string Board => BoardKey;

    public string Name { get; }

    /// <summary>The declared money of a known game's mapping – <c>null</c> when nothing is known.</summary>
    public MoneyProfile? Money { get; init; }

    /// <summary>
    /// This is fixed at two bytes, matching the autoplay profile's default CellBytes.
    /// </summary>
    public int MoneyCellBytes => 2;

    /// <summary>The mapping, as a board reads it.</summary>
    public Sys85Profile Profile { get; private set; }

    /// <summary>The battery-backed RAM of a real game, when there is one.</summary>
    public byte[]? Battery { get; private set; }

    /// <summary>The catalogue's fitment for this profile, unless the layout names one.</summary>
    public BoardFitment Fitment { get; private set; }

    /// <summary>The program, reassembled.</summary>
    public byte[] ProgramJoined => _program.SelectMany(f => f).ToArray();

    public byte[]? SoundRom => _sound;

    public static Sys85BoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var program = RomImage.Decode(bundle.GameRom(variantId)
            ?? throw new InvalidDataException("The layout has no game ROM."));
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId))
            ?? throw new InvalidDataException("The layout's profile.json has no sys85 section.");
        // The hash is taken over the split program, so a profile made for another ROM set is
        // refused instead of run against the wrong code.
        var split = profile.SplitProgram(program);
        // The hash comparison ignores letter case, so a profile's hex may be written in either
        // case.
        if (!string.Equals(profile.ProgramRomSha1, Sys85Profile.Sha1(split),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The layout's System 85 profile was made for a different program ROM.");
        }
        var board = new Sys85BoardSet(bundle.Manifest.Name, profile, split,
            bundle.SoundRom() is { } sound ? RomImage.Decode(sound) : null,
            FactoryRam(bundle))
        {
            // Money comes from the same variant's profile text as the mapping, so the two stay
            // paired.
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)),
        };
        // The layout's fitment replaces the catalogue default only when Resolve finds one.
        if (DeviceCatalogues.Resolve(bundle.Manifest, board) is { } t)
        {
            board.Fitment = t;
        }

        return board;
    }

    /// <summary>
    /// Turns a docked .gam into a board the emulator can run – its sound ROMs, its program, and a
    /// profile generated from the program.
    /// </summary>
    /// <param name="ram">
    /// <c>null</c> for the machine's own .ram when the set carries one, <c>"cold"</c> for none,
    /// or a battery image's path.
    /// </param>
    public static Sys85BoardSet FromGam(string gamPath, string? ram = "cold")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);
        var meta = GamFile.Load(gamPath);
        var folder = Path.GetDirectoryName(Path.GetFullPath(gamPath))!;
        var sets = SetFolder.Files(gamPath);
        var roms = meta.Values("ROM");
        if (roms.Count == 0) throw new InvalidDataException($"{Path.GetFileName(gamPath)} names no ROM.");

        // Program ROMs keep the .gam's order, which the generated profile and its hash depend on.
        var program = roms.Select(r => RomImage.Load(Find(sets, r, folder))).ToList();
        // Sound ROMs are joined in the listed order. With none listed, SoundRom is null rather
        // than empty.
        var sound = meta.Sounds.Select(s => RomImage.Load(Find(sets, s, folder))).ToList();

        byte[]? battery = null;
        if (ram is null)
        {
            // The machine's own .ram comes first, then any other of the right size in name order.
            var own = Path.ChangeExtension(Path.GetFullPath(gamPath), ".ram");
            // Only 8192-byte files count as battery images. Ties are broken by ordinal name, so
            // the same folder always yields the same choice.
            var found = sets
                .Where(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase)
                    && new FileInfo(f).Length == 8192)
                .OrderBy(f => string.Equals(f, own, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(f => f, StringComparer.Ordinal).FirstOrDefault();
            battery = found is null ? null : File.ReadAllBytes(found);
        }
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
        {
            // An explicit path is read at any size. FactoryEntries later carries it into a seal
            // only if it is 8192 bytes.
            battery = File.ReadAllBytes(ram);
        }

        var game = meta.Game;
        var title = !string.IsNullOrWhiteSpace(game) ? Title(game) : Path.GetFileNameWithoutExtension(gamPath);
        var profile = Sys85ProfileGenerator.Generate(program, meta.Text);
        return new Sys85BoardSet(title, profile,
            program, sound.Count > 0 ? sound.SelectMany(s => s).ToArray() : null, battery)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1),
        };
    }

    /// <summary>
    /// A bare program image – not a .gam, nothing docked.
    ///
    /// <para>
    /// Its profile is generated from the program alone, under a synthesised description.
    /// </para>
    /// </summary>
    public static Sys85BoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        var path = Path.GetFullPath(romPath);
        if (!File.Exists(path)) throw new InvalidDataException($"There is no program file at {romPath}.");
        var image = RomImage.Load(path);
        // Empty images and those over 64 KiB are refused. A 65536-byte image is still accepted.
        if (image.Length is 0 or > 65536)
        {
            throw new InvalidDataException($"it is {image.Length} bytes, and a System 85 program is 1 to {65536}.");
        }

        var program = new List<byte[]> { image };
        var profile = Sys85ProfileGenerator.Generate(program,
            BareProgram.Synthesise("SYS85", Path.GetFileName(path)).Text);
        return new Sys85BoardSet(Path.GetFileNameWithoutExtension(path), profile, program, null, null)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1),
        };
    }

    /// <summary>The mapping a layout or a seal carries, or <c>null</c>.</summary>
    public static Sys85Profile? ReadProfile(string? profileJson) =>
        ProfileSections.Read(profileJson, BoardKey, BoardKey, Sys85Profile.Parse);

    /// <summary>
    /// The profile.json text for a board's mapping, with the known money of its program.
    /// </summary>
    public static string ProfileJson(Sys85Profile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson(),
            KnownMoney.Find(BoardKey, profile.ProgramRomSha1));
    }

    /// <summary>The same program with another mapping and battery.</summary>
    public Sys85BoardSet With(Sys85Profile profile, byte[]? battery) => new(Name, profile, _program, _sound, battery)
    {
        Fitment = Sys85DeviceCatalogue.Instance.DefaultSpecs(profile),
        Money = Money,
    };

    /// <summary>A battery image riding in a seal, across the IBoardSet contract.</summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        var battery = Battery;
        // Only an image of exactly 8192 bytes rides in the seal. Otherwise the result is an empty
        // dictionary, never null.
        return battery is { Length: 8192 }
            ? new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [FactoryRamEntry] = battery }
            : new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A seal entry of any other size is ignored, and the board starts with no battery image.
    /// </summary>
    private static byte[]? FactoryRam(LayoutBundle bundle) =>
        bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var ram) && ram.Length == 8192
            ? ram : null;

    /// <summary>The machine, booting.</summary>
    public IBoard CreateBoard() => CreateSys85Board();

    /// <summary>The same machine, as the Sys85 it is.</summary>
    public Sys85Board CreateSys85Board(bool audio = true, byte[]? battery = null, int sampleRate = 48000) => new(
        WithDips(Profile.ToConfiguration(_program, battery ?? Battery)) with
        {
            Audio = audio, SampleRate = sampleRate, Fitment = Fitment,
        });

    private static string Title(string value)
    {
        var text = value.Trim();
        // The game text is cut at its first run of three spaces, so "Reel Game   100p" gives "Reel
        // Game". Without such a run the whole trimmed text is kept.
        int at = text.IndexOf("   ", StringComparison.Ordinal);
        return at > 0 ? text[..at].Trim() : text;
    }

    /// <summary>
    /// The match is on file name alone, ignoring case and the .gam entry's surrounding spaces. The
    /// first match in the set's order wins.
    /// </summary>
    private static string Find(string[] files, string name, string directory) =>
        files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidDataException($"The .gam names {name}, which is not in {directory}.");

    /// <summary>Switch banks 1 and 2 read as the player set them.</summary>
    private Sys85Configuration WithDips(Sys85Configuration config)
    {
        // Banks are indexed from zero here, so 0 is switch bank 1 and 1 is switch bank 2.
        byte dip1 = DipBanks.Value(Fitment, 0, config.Dip1), dip2 = DipBanks.Value(Fitment, 1, config.Dip2);
        return config with { Dip1 = dip1, Dip2 = dip2 };
    }
}
