using System.Globalization;
using Sellaren.Core.Boards.Astra;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Astra;

/// <summary>Loads an Astra machine from its program, its sound and its battery RAM.</summary>
public sealed class AstraBoardSet : IBoardSet
{
    /// <summary>The board name.</summary>
    public const string BoardKey = "astra";

    /// <summary>The layout entry that holds the factory RAM image.</summary>
    public const string FactoryRamEntry = "astra/factory.ram";

    /// <inheritdoc />
    public string Board => BoardKey;

    /// <inheritdoc />
    public string Name { get; }

    /// <summary>Where the game keeps its money.</summary>
    public MoneyProfile? Money { get; init; }

    /// <summary>The size of one money cell, in bytes.</summary>
    public int MoneyCellBytes => 4;

    /// <summary>The amount the game is written for; the one its money addresses are found under.</summary>
    public string MoneyVariant => MoneyVariantOf(Profile);

    /// <summary>The money variant that names an Astra game's stake.</summary>
    public static string MoneyVariantOf(AstraProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The invariant culture keeps this key the same under any locale, so KnownMoney lookups by
        // this string match however the host is set up.
        return string.Create(CultureInfo.InvariantCulture, $"stake key {profile.StakeKey}");
    }

    /// <summary>The game's program.</summary>
    public AstraProfile Profile { get; private set; }

    /// <summary>The program ROM.</summary>
    public byte[] ProgramRom { get; }

    /// <summary>The sound ROM this set was built with, or <c>null</c> where there is none.</summary>
    public byte[]? SoundRom { get; }

    /// <summary>The battery RAM; <c>null</c> when there is none to use.</summary>
    public byte[]? Battery { get; private set; }

    /// <summary>What the machine's jumpers do, from the bundle's profile or a default fitment.</summary>
    public BoardFitment Fitment { get; private set; }

    /// <summary>
    /// Private so that every set comes from a loader or With. Each path settles here whether there
    /// is a battery and a sound ROM.
    /// </summary>
    private AstraBoardSet(string name, AstraProfile profile, byte[] program, byte[]? battery,
        byte[]? sound = null)
    {
        Name = name;
        Profile = profile;
        ProgramRom = program;
        Battery = battery;
        // An empty sound image counts as none, so callers see null rather than a zero-length
        // array.
        SoundRom = sound is { Length: > 0 } ? sound : null;
        // Load may replace this default with the pack's recorded fitment. The other loaders keep
        // it.
        Fitment = AstraDeviceCatalogue.Instance.DefaultSpecs(profile);
    }

    /// <summary>Reads a game out of a layout: its program decoded, its money profile, its sound and
    /// its factory RAM where the profile boots from saved RAM.</summary>
    public static AstraBoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        // The program is decoded before hashing, so the profile's SHA-1 must be that of the
        // decoded image, not of the layout entry.
        byte[] program = RomImage.Decode(bundle.GameRom(variantId)
            ?? throw new InvalidDataException("The layout has no game ROM."));
        AstraProfile profile = ReadProfile(bundle.ProfileJsonFor(variantId))
            ?? throw new InvalidDataException("The layout's profile.json has no astra section.");
        // The hex digests compare without regard to case, so upper- and lower-case SHA-1 text both
        // match.
        if (!string.Equals(profile.ProgramRomSha1, AstraProfile.Sha1(program), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The layout's Astra profile was made for a different program ROM.");

        // The layout's factory RAM is used only where the profile opts into booting from saved RAM.
        byte[]? ram = profile.BootFromSavedRam
            && bundle.OtherEntries.TryGetValue(FactoryRamEntry, out byte[]? factory)
            && factory.Length == 65536
                ? factory : null;
        AstraBoardSet result = new(bundle.Manifest.Name, profile, program, ram, bundle.SoundRom())
        {
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)),
        };

        // A pack's recorded fitment replaces the default; a pack without one keeps the default.
        BoardFitment? pack = DeviceCatalogues.Resolve(bundle.Manifest, result);
        if (pack is not null) result.Fitment = pack;
        return result;
    }

    /// <summary>Builds a set from a program image and its profile text: what the pack loader
    /// calls once it has parsed the pack's own profile.json.</summary>
    public static AstraBoardSet FromImage(string name, string profileJson, byte[] program, byte[]? sound = null)
    {
        ArgumentNullException.ThrowIfNull(program);

        // This path decodes the same way as Load, so a profile that passes here also passes in
        // Load for the same program.
        byte[] image = RomImage.Decode(program);
        AstraProfile profile = ReadProfile(profileJson)
            ?? throw new InvalidDataException($"{name}'s profile has no astra section.");
        if (!string.Equals(profile.ProgramRomSha1, AstraProfile.Sha1(image), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"{name}'s Astra profile was made for a different program ROM.");

        // No battery comes from a pack image on this path. Only Load picks up factory RAM.
        return new AstraBoardSet(name, profile, image, null, sound) { Money = MoneyProfile.Read(profileJson) };
    }

    /// <summary>Builds a set from a program ROM alone, the way a bare set folder opens: the profile
    /// is generated from the program, and the machine has no battery and no sound.</summary>
    public static AstraBoardSet FromImage(string imagePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        string path = Path.GetFullPath(imagePath);
        // A missing file gives InvalidDataException, the same failure type the other loaders use
        // for bad input.
        if (!File.Exists(path))
            throw new InvalidDataException($"There is no program file at {imagePath}.");

        byte[] image = RomImage.Load(path);
        // The bare program gets a synthesised .gam text, so the generator sees the same kind of
        // input as it does for a real .gam.
        GamFile origin = BareProgram.Synthesise("ASTRASYSA1", Path.GetFileName(path));
        AstraProfile profile = AstraProfileGenerator.Generate(image, origin.Text);
        return new AstraBoardSet(Path.GetFileNameWithoutExtension(path), profile, image, null)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1, MoneyVariantOf(profile)),
        };
    }

    /// <summary>Reads a game out of a .gam's folder: its program, its sound, its known money, its
    /// own layout where one is named and read, and the RAM asked for.</summary>
    public static AstraBoardSet FromGam(string gamPath, string? ram = "cold", bool readLayout = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);

        GamFile gam = GamFile.Load(gamPath);
        byte[] program = ProgramImage(gamPath, gam);

        byte[]? saved = null;
        // With null, the .ram beside the .gam is used if there is one. With "cold", there is no
        // battery. Anything else is a RAM file path.
        if (ram is null)
        {
            // No RAM named: the .ram saved beside the .gam, where there is one.
            string kept = Path.ChangeExtension(Path.GetFullPath(gamPath), ".ram");
            saved = File.Exists(kept) ? File.ReadAllBytes(kept) : null;
        }
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
        {
            // The file is taken whole at whatever length it has. FactoryEntries later exports it
            // only if it is exactly 65536 bytes.
            saved = File.ReadAllBytes(ram);
        }

        // The game's own layout, where the .gam names one, refines the generated profile.
        string? layoutPath = readLayout ? LayoutPath(gamPath, gam) : null;
        byte[]? decoded = layoutPath is null ? null : AstraLayoutOptions.Decode(layoutPath);
        AstraLayoutOptions? options = decoded is null ? null : AstraLayoutOptions.FromDecoded(decoded);
        AstraProfile profile = AstraProfileGenerator.Generate(program, gam.Text, options);
        // A layout that decodes but yields no options is taken as the older form, whose switches
        // come from its own switch table.
        if (decoded is not null && options is null)
            profile = OlderLayoutSwitches(profile, decoded);
        return new AstraBoardSet(Title(gam, gamPath), profile, program, saved, SoundImage(gamPath, gam))
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1, MoneyVariantOf(profile)),
        };
    }

    /// <summary>
    /// The switches an older layout takes from its own switch table, with what changed noted in the
    /// profile's provenance; the profile unchanged where the table cannot be read.
    /// </summary>
    private static AstraProfile OlderLayoutSwitches(AstraProfile profile, byte[] decoded)
    {
        // Only the caught exception types fall back to the unchanged profile. Any other failure
        // still propagates.
        try
        {
            FmlSections fml = FmlSections.Read(decoded);
            List<string> notes = [];
            profile = AstraProgramLayouts.WithLayoutSwitches(
                profile, fml, AstraLayoutOptions.Records(decoded, fml), notes);
            // The provenance is extended only when at least one switch was changed.
            return notes.Count == 0 ? profile :
                profile with { Provenance = $"{profile.Provenance}; {string.Join("; ", notes)}" };
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException
            or IndexOutOfRangeException or ArgumentException)
        {
            return profile;
        }
    }

    /// <summary>The program ROMs a .gam names, in ROM order, each one a file of the game,
    /// joined into the image the board reads.</summary>
    public static byte[] ProgramImage(string gamPath, GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gamPath);
        ArgumentNullException.ThrowIfNull(gam);

        // The folder is used only in the error message for a missing ROM.
        string folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        string[] inSet = SetFolder.Files(gamPath);
        IReadOnlyList<string> names = gam.Values("ROM");
        if (names.Count == 0)
            throw new InvalidDataException($"{Path.GetFileName(gamPath)} names no ROM.");
        List<byte[]> programs = [];
        // ROM lines keep their .gam order. Names are trimmed and matched without case, the first
        // matching file wins, and the first missing name throws.
        programs.AddRange(names.Select(n => RomImage.Load(
            inSet.FirstOrDefault(f => string.Equals(Path.GetFileName(f), n.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException($"The .gam names {n}, which is not in {folder}."))));
        return AstraRom.Build(programs);
    }

    /// <summary>A .gam's sound: the files its Sound lines name that are in the game's set,
    /// joined into one image; <c>null</c> where there are none.</summary>
    public static byte[]? SoundImage(string gamPath, GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gamPath);
        ArgumentNullException.ThrowIfNull(gam);
        string[] inSet = SetFolder.Files(gamPath);
        // Unlike ROMs, sound names not found in the set are skipped without error. The images
        // found are joined in Sound-line order.
        byte[][] chips = gam.Sounds
            .Select(s => inSet.FirstOrDefault(f => string.Equals(Path.GetFileName(f),
                s.Trim(), StringComparison.OrdinalIgnoreCase)))
            .OfType<string>().Select(File.ReadAllBytes)
            .ToArray();
        // When no sound file is found the result is null, matching the constructor's rule that no
        // sound means null.
        return chips.Length == 0 ? null : chips.SelectMany(p => p).ToArray();
    }

    /// <summary>The game's own layout file in the set folder, where the .gam names one.</summary>
    public static string? LayoutPath(string gamPath, GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gamPath);
        ArgumentNullException.ThrowIfNull(gam);
        string? name = gam.Layout;
        return string.IsNullOrEmpty(name) ? null : SetFolder.Find(gamPath, name);
    }

    /// <summary>Reads an Astra section out of profile.json text (null when there is none).</summary>
    public static AstraProfile? ReadProfile(string? profileJson)
        => ProfileSections.Read(profileJson, BoardKey, BoardKey, AstraProfile.Parse);

    /// <summary>The profile.json text for a game: its identification plus its Astra section.</summary>
    public static string ProfileJson(AstraProfile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The money section is whatever KnownMoney has for this program and stake key, and it may
        // be null.
        return ProfileSections.Write(BoardKey, name, profile.ToJson(),
            KnownMoney.Find(BoardKey, profile.ProgramRomSha1, MoneyVariantOf(profile)));
    }

    /// <summary>
    /// The battery RAM as a layout entry, where it is a full 65536-byte image; empty otherwise.
    /// </summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        byte[]? ram = Battery;
        // Only a full 65536-byte image is exported, the same size Load accepts back from
        // FactoryRamEntry.
        if (ram is null || ram.Length != 65536)
            return new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        return new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [FactoryRamEntry] = ram,
        };
    }

    /// <summary>This set with a different profile (and battery); never edits the loaded one.</summary>
    public AstraBoardSet With(AstraProfile profile, byte[]? battery)
        => new(Name, profile, ProgramRom, battery, SoundRom) { Money = Money };

    /// <summary>This set's machine: <paramref name="battery"/> overrides the set's own battery,
    /// <paramref name="sampleRate"/> sets the sound output rate.</summary>
    public AstraConfiguration Configuration(bool audio = true, byte[]? battery = null,
        int sampleRate = 48000)
        => WithDips(Profile.ToConfiguration(ProgramRom, battery ?? Battery)) with
        {
            Audio = audio,
            SampleRate = sampleRate,
            Fitment = Fitment,
            SoundRom = SoundRom,
        };

    /// <inheritdoc />
    public Core.Boards.IBoard CreateBoard() => CreateAstraBoard();

    /// <summary>The machine as the concrete type.</summary>
    public AstraBoard CreateAstraBoard(bool audio = true, byte[]? battery = null,
        int sampleRate = 48000) => new(Configuration(audio, battery, sampleRate));

    private static string Title(GamFile gam, string gamPath)
    {
        // A blank or missing Game value falls back to the .gam's file name without its extension.
        string title = gam.Game?.Trim() ?? "";
        return title.Length == 0 ? Path.GetFileNameWithoutExtension(gamPath) : title;
    }

    /// <summary>
    /// Overlays the fitment's two DIP banks onto <paramref name="config"/>.
    /// </summary>
    private AstraConfiguration WithDips(AstraConfiguration config) => config with
    {
        Dip1 = DipBanks.Value(Fitment, 0, config.Dip1),
        Dip2 = DipBanks.Value(Fitment, 1, config.Dip2),
    };
}
