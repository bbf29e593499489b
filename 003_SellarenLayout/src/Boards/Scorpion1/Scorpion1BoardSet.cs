using System.IO;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Scorpion1;
using Sellaren.Core.Devices;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Scorpion1;

/// <summary>
/// A layout's Scorpion 1 board: what the program ROMs mean, and the wiring the layout was keyed for.
/// </summary>
public sealed class Scorpion1BoardSet : IBoardSet
{
    public const string BoardKey = "scorpion1";

    /// <summary>The bundle entry that holds the factory save RAM.</summary>
    public const string FactoryRamEntry = "scorpion1/factory.ram";

    private readonly IReadOnlyList<byte[]> _program;
    private readonly byte[]? _sound;

    private Scorpion1BoardSet(string name, Scorpion1Profile profile, IReadOnlyList<byte[]> program,
        byte[]? sound, byte[]? battery)
    {
        Name = name;
        Profile = profile;
        _program = program;
        _sound = sound;
        Battery = battery;
        Fitment = Scorpion1DeviceCatalogue.Instance.DefaultSpecs(profile);
    }

    public string Board => BoardKey;

    public string Name { get; }

    public MoneyProfile? Money { get; init; }

    public int MoneyCellBytes => 2;

    public Scorpion1Profile Profile { get; private set; }

    /// <summary>
    /// The save RAM the layout was assembled from, or the one given
    /// when the device was built.
    /// </summary>
    public byte[]? Battery { get; private set; }

    /// <summary>
    /// The wiring the board is built with: what the layout's manifest resolves to, or the
    /// catalogue's defaults for the profile.
    /// </summary>
    public BoardFitment Fitment { get; private set; }

    /// <summary>
    /// The pieces are joined in order, into a new array on every read.
    /// </summary>
    public byte[] ProgramJoined => [.. _program.SelectMany(f => f)];

    public byte[]? SoundRom => _sound;


    /// <summary>
    /// The board out of a layout bundle, checked against the program ROM its profile was made for.
    /// </summary>
    public static Scorpion1BoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        var programWhole = RomImage.Decode(bundle.GameRom(variantId)
            ?? throw new InvalidDataException("The layout has no game ROM."));
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId))
            ?? throw new InvalidDataException("The layout's profile.json has no scorpion1 section.");
        var program = profile.SplitProgram(programWhole);

        // The hash is taken over the pieces the profile split out, so the split must come first.
        // Hex case is ignored. A mismatch stops the load rather than running a ROM under another
        // game's profile.
        if (!string.Equals(profile.ProgramRomSha1, Scorpion1Profile.Sha1(program), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The layout's Scorpion 1 profile was made for a different program ROM.");
        }

        var soundRom = bundle.SoundRom();

        // A factory RAM of any size but 8192 bytes is left out.
        var board = new Scorpion1BoardSet(bundle.Manifest.Name, profile, program,
            soundRom is null ? null : RomImage.Decode(soundRom), FactoryRam(bundle))
        { Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)) };

        // This needs the built board. A fitment from the manifest replaces the catalogue default
        // the constructor set, and null keeps that default.
        var fitment = DeviceCatalogues.Resolve(bundle.Manifest, board);
        if (fitment is not null)
        {
            board.Fitment = fitment;
        }

        return board;
    }


    /// <summary>
    /// The program ROMs out of a MAME set, in the order the .gam names them, with its sound
    /// ROMs and, when asked for, a save RAM.
    /// </summary>
    /// <param name="ram">
    /// <c>null</c> takes the 8 KB .ram in the set, the one named after the .gam first;
    /// <c>"cold"</c> starts with no save RAM; anything else is the path of a save to read.
    /// </param>
    public static Scorpion1BoardSet FromGam(string gamPath, string? ram = "cold")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);

        var game = GamFile.Load(gamPath);
        var dir = Path.GetDirectoryName(Path.GetFullPath(gamPath))!;
        var files = SetFolder.Files(gamPath);

        var names = game.Values("ROM");
        if (names.Count == 0)
        {
            throw new InvalidDataException($"{Path.GetFileName(gamPath)} names no ROM.");
        }

        var program = names.Select(r => RomImage.Load(Find(files, r, dir))).ToList();
        var sound = game.Sounds.Select(s => RomImage.Load(Find(files, s, dir))).ToList();

        byte[]? battery = null;
        if (ram is null)
        {
            var own = Path.ChangeExtension(Path.GetFullPath(gamPath), ".ram");
            // Only 8192-byte .ram files count. The one named after the .gam comes first, then
            // ordinal path order, so the same folder always gives the same pick. No match starts
            // with no save RAM.
            var saved = files.Where(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase)
                    && new FileInfo(f).Length == 8192)
                .OrderBy(f => string.Equals(f, own, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault();

            battery = saved is null ? null : File.ReadAllBytes(saved);
        }
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
        {
            battery = File.ReadAllBytes(ram);
        }

        // A blank or missing GAME line falls back to the .gam's file name.
        var machine = game.Game is { } g && !string.IsNullOrWhiteSpace(g) ? Title(g) : Path.GetFileNameWithoutExtension(gamPath);
        var profile = Scorpion1ProfileGenerator.Generate(program, game.Text);

        // Sound ROMs are joined end to end in .gam order. A set with none gives no sound ROM.
        return new Scorpion1BoardSet(machine, profile, program, sound.Count > 0 ? [.. sound.SelectMany(s => s)] : null, battery)
        { Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1) };
    }


    /// <summary>The program image itself: no bundle, no machine around it, and a best guess at the profile.</summary>
    public static Scorpion1BoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);

        var path = Path.GetFullPath(romPath);
        if (!File.Exists(path))
        {
            throw new InvalidDataException($"There is no program file at {romPath}.");
        }

        var rom = RomImage.Load(path);
        // Empty files and files over 65536 bytes are refused before a profile is guessed.
        if (rom.Length is 0 or > 65536)
        {
            throw new InvalidDataException(
                $"it is {rom.Length} bytes, and a Scorpion 1 program is 1 to {65536}.");
        }

        // A bare image is taken as one program piece.
        List<byte[]> program = [rom];
        var profile = Scorpion1ProfileGenerator.Generate(
            program, BareProgram.Synthesise("SCORPION1", Path.GetFileName(path)).Text);

        return new Scorpion1BoardSet(Path.GetFileNameWithoutExtension(path), profile, program, null, null)
        { Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1) };
    }


    /// <summary>
    /// The file a Scorpion 1 layout keeps its profile in: the shared frame round the section
    /// the board decodes.
    /// </summary>
    public static Scorpion1Profile? ReadProfile(string? profileJson) =>
        ProfileSections.Read<Scorpion1Profile>(profileJson, BoardKey, BoardKey, Scorpion1Profile.Parse);


    /// <summary>The file <see cref="Load"/> reads, carrying <paramref name="profile"/>.</summary>
    public static string ProfileJson(Scorpion1Profile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);

        return ProfileSections.Write(BoardKey, name, profile.ToJson(),
            KnownMoney.Find(BoardKey, profile.ProgramRomSha1));
    }


    /// <summary>A copy carrying another board's profile.</summary>
    public Scorpion1BoardSet With(Scorpion1Profile profile, byte[]? battery) =>
        new(Name, profile, _program, _sound, battery)
        { Fitment = Scorpion1DeviceCatalogue.Instance.DefaultSpecs(profile), Money = Money };


    /// <summary>
    /// The extra entries a layout keeps for this board: the factory save RAM, when there is a
    /// full 8 KB one.
    /// </summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        // Only a save RAM of exactly 8192 bytes is kept. Any other length gives an empty set of
        // entries.
        if (Battery is not { Length: 8192 })
        {
            return new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        }

        return new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [FactoryRamEntry] = Battery,
        };
    }


    private static byte[]? FactoryRam(LayoutBundle bundle) =>
        bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var ram)
        && ram.Length == 8192
            ? ram
            : null;


    public IBoard CreateBoard() => CreateScorpion1Board();


    /// <summary>The concrete board, for the callers that own the emulation loop.</summary>
    public Scorpion1Board CreateScorpion1Board(bool audio = true, byte[]? battery = null,
        int sampleRate = 48000) =>
        new(Profile.ToConfiguration(_program, _sound, battery ?? Battery)
        with { Audio = audio, SampleRate = sampleRate, Fitment = Fitment });


    /// <summary>The machine name off a MAME .gam's GAME line.</summary>
    private static string Title(string value)
    {
        var text = value.Trim();
        var gap = text.IndexOf("   ", StringComparison.Ordinal);  // padding, not one space
        return gap > 0 ? text[..gap].Trim() : text;
    }


    /// <summary>
    /// The name is trimmed and file names match in any case. The first match wins, and a missing
    /// file throws.
    /// </summary>
    private static string Find(string[] files, string name, string directory) =>
        files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name.Trim(),
            StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidDataException($"The .gam names {name}, which is not in {directory}.");
}
