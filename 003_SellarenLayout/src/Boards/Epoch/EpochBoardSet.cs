using System.Text.Json;
using Sellaren.Core.Boards.Epoch;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;
namespace Sellaren.Layout.Boards.Epoch;

/// <summary>Epoch's board set: the program and sound ROMs, .gam interleaving, and factory-RAM residence.</summary>
public sealed class EpochBoardSet : IBoardSet
{
    /// <summary>The Epoch board set's key, and the profile section it is carried in.</summary>
    public const string BoardKey = "epoch";

    /// <summary>The key of the Epoch profile section.</summary>
    public const string ProfileKey = BoardKey;

    /// <summary>The size of one sound-ROM slot (512 KiB), also the cap on an interleaved program image.</summary>
    public const int SoundSlot = 16 * 32 * 1024;

    /// <summary>The entry a factory RAM has inside staged Epoch sets.</summary>
    public const string FactoryRamEntry = $"{BoardKey}/factory.ram";

    private readonly byte[] _program;
    private readonly byte[] _sound;

    /// <summary>
    /// The sound may be null here; SoundRom and CreateEpochBoard pass that null on as it is.
    /// </summary>
    private EpochBoardSet(string name, EpochProfile profile, byte[] program, byte[]? sound, byte[]? battery)
    {
        Name = name;
        Profile = profile;
        _program = program;
        _sound = sound!;
        Battery = battery;
    }

    /// <inheritdoc />
    public string Board => BoardKey;

    /// <inheritdoc />
    public string Name { get; }

    /// <summary>The money presentation the set was built with.</summary>
    public MoneyProfile Money { get; init; }

    /// <summary>The board's money figures are not read little-endian.</summary>
    public bool MoneyLittleEndian => false;

    /// <summary>The validated profile this set carries.</summary>
    public EpochProfile Profile { get; }

    /// <summary>A copy of the program ROM.</summary>
    public byte[] ProgramRom => (byte[])_program.Clone();

    /// <summary>A copy of the sample ROM, or null when the game has none.</summary>
    public byte[]? SoundRom => (byte[]?)_sound?.Clone();

    /// <summary>The battery-backed RAM image, or null when there is none.</summary>
    public byte[]? Battery { get; }

    /// <summary>Builds a board set out of a verified layout bundle.</summary>
    /// <param name="bundle">A bundle for an Epoch board supplying a game ROM and a valid <c>epoch</c> profile matched to it.</param>
    /// <param name="variantId">The chosen variant's manifest id, or null for the base game.</param>
    /// <returns>The Epoch board set.</returns>
    public static EpochBoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // The profile is checked against the decoded bytes, so its SHA-1 must be of the decoded
        // image and not of the bundle entry as stored.
        byte[] program = RomImage.Decode(
            bundle.GameRom(variantId) ?? throw new InvalidDataException("The layout has no game ROM."));
        EpochProfile profile = ReadProfile(bundle.ProfileJsonFor(variantId))
            ?? throw new InvalidDataException("The layout's profile.json has no epoch section.");
        // A profile sealed to another program is refused here, before any board is built.
        // ToConfiguration makes the same check again when a board is created.
        if (!string.Equals(profile.ProgramRomSha1, EpochProfile.Sha1(program), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The layout's Epoch profile was made for a different program ROM.");
        // A staged factory RAM is used only when it is exactly 64 KiB (65536 bytes). Any other
        // size, or no entry, leaves the set cold.
        return new EpochBoardSet(
            bundle.Manifest.Name,
            profile,
            program,
            bundle.SoundRom(),
            bundle.OtherEntries.TryGetValue(FactoryRamEntry, out byte[]? battery) && battery.Length == 65536 ? battery : null)
        {
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId))
        };
    }

    /// <summary>Builds a board set out of a .gam file: its ROMs interleaved, its SOUND entries joined, and its RAM where one sits beside it.</summary>
    /// <param name="gamPath">The .gam file; its folder is searched for the ROMs, sounds and RAM it names.</param>
    /// <param name="ram">An explicit battery dump to use instead of the .ram beside it, "cold" for a cold board, or null to take the .ram beside it.</param>
    /// <returns>The Epoch board set, its profile generated from the program and the .gam text.</returns>
    public static EpochBoardSet FromGam(string gamPath, string? ram = null)
    {
        GamFile gam = GamFile.Load(gamPath);
        string folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        string[] files = SetFolder.Files(gamPath);
        // Names are trimmed and matched case-insensitively against the folder listing, so a .gam
        // written as "PROG.P1" finds "prog.p1". The first match in listing order wins.
        string Resolve(string name) =>
            files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"The .gam names {name}, which is not in {folder}.");

        // The ROM lines in the order the file lists them, each split on its commas.
        List<string> roms = gam.Values("ROM").SelectMany(v => v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).ToList();
        // Interleave needs at least one low/high pair. A lone ROM name would produce an empty
        // program.
        if (roms.Count < 2)
            throw new InvalidDataException($"{Path.GetFileName(gamPath)} names no pair of program ROMs.");
        // The ROMs are read in the order the .gam lists them, so in each pair the first named file
        // supplies the even bytes.
        byte[] program = Interleave(roms.Select(r => File.ReadAllBytes(Resolve(r))).ToList());

        IReadOnlyList<string> sounds = gam.Sounds;
        // With no SOUND entries the set has no sample ROM at all, rather than an empty one.
        byte[]? sound = sounds.Count == 0 ? null : JoinSound(sounds.Select(s => File.ReadAllBytes(Resolve(s))).ToList());

        // The .ram beside the set unless one is named; "cold" asks for none.
        byte[]? battery = null;
        // Here the first .ram in the folder listing is taken, whatever its size.
        if (ram is null)
        {
            string? dump = files.FirstOrDefault(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase));
            battery = dump is null ? null : File.ReadAllBytes(dump);
        }
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
            battery = File.ReadAllBytes(ram);

        // The title the settings file gives the game; the file's own name where it gives none.
        string? title = gam.Game?.Trim();
        string name = title is { Length: > 0 } ? title : Path.GetFileNameWithoutExtension(gamPath);
        // The profile is generated from these exact program bytes, so its SHA-1 matches and
        // ToConfiguration will accept it.
        EpochProfile profile = EpochProfileGenerator.Generate(program, gam.Text);
        return new EpochBoardSet(name, profile, program, sound, battery)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1)
        };
    }

    /// <summary>Builds a board set out of a bare program file. Nothing is written to disk.</summary>
    /// <param name="imagePath">The program file.</param>
    /// <returns>The Epoch board set, its generated profile, cold RAM and the known money entry for that ROM.</returns>
    public static EpochBoardSet FromImage(string imagePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        string full = Path.GetFullPath(imagePath);
        if (!File.Exists(full))
            throw new InvalidDataException($"There is no program file at {imagePath}.");

        // A single file passes through Interleave unchanged, only cut to 512 KiB.
        byte[] program = Interleave([RomImage.Load(full)]);

        // The settings text synthesised for a bare program, as a .gam would carry it.
        GamFile gam = BareProgram.Synthesise("EPOCH", Path.GetFileName(full));
        EpochProfile profile = EpochProfileGenerator.Generate(program, gam.Text);
        // A bare program has no sound ROM and no battery, so the board starts cold.
        return new EpochBoardSet(Path.GetFileNameWithoutExtension(full), profile, program, sound: null, battery: null)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1)
        };
    }

    /// <summary>The byte-interleave of the program files in pairs, low file first, byte by byte, short files padded with 0xFF; a single file passes through. An unpaired final file is left out, and the image stops at <see cref="SoundSlot"/> bytes.</summary>
    public static byte[] Interleave(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        // A single file is copied, never returned as the caller's own array.
        if (files.Count == 1)
            return files[0].AsSpan(0, Math.Min(files[0].Length, SoundSlot)).ToArray();
        var image = new List<byte>();
        // An odd file left at the end is skipped by the i + 1 check. With no files the image is
        // empty.
        for (int i = 0; i + 1 < files.Count && image.Count < SoundSlot; i += 2)
        {
            byte[] low = files[i], high = files[i + 1];
            // Each pair runs to the longer file's length and pads the shorter one. For example,
            // low {A,B,C} and high {D,E} give A D B E C FF. The image grows two bytes at a time
            // from an even count, so it stops at exactly 524288 bytes.
            for (int n = Math.Max(low.Length, high.Length), j = 0; j < n && image.Count < SoundSlot; j++)
            {
                image.Add(j < low.Length ? low[j] : (byte)0xFF);
                image.Add(j < high.Length ? high[j] : (byte)0xFF);
            }
        }
        return image.ToArray();
    }

    /// <summary>The sound files placed at 512 KiB each, whatever their size.</summary>
    public static byte[]? JoinSound(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        // The span reaches the end of the farthest file. Two 256 KiB files give 524288 + 262144 =
        // 786432 bytes, with the gap from 262144 to 524288 left at zero.
        int span = 0;
        for (int i = 0; i < files.Count; i++)
            span = Math.Max(span, i * SoundSlot + files[i].Length);
        var sound = new byte[span];
        // Files are copied in order, so a file over 512 KiB that runs into the next slot is
        // overwritten there by the next file. An empty list gives a zero-length array, not null.
        for (int i = 0; i < files.Count; i++)
            files[i].CopyTo(sound, i * SoundSlot);
        return sound;
    }

    /// <summary>Reads the epoch section out of a profile.json; null when the section is absent.</summary>
    public static EpochProfile? ReadProfile(string? profileJson) =>
        ProfileSections.Read(profileJson, BoardKey, BoardKey, EpochProfile.Parse);

    /// <summary>A profile.json holding just a named epoch section, with the known money entry for its ROM.</summary>
    public static string ProfileJson(EpochProfile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson(), KnownMoney.Find(BoardKey, profile.ProgramRomSha1));
    }

    /// <summary>The entries a factory set carries: the battery RAM, where it is a full 64 KiB image.</summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        byte[]? battery = Battery;
        // Only a full 64 KiB image is staged, which matches the size Load accepts back.
        return battery is { Length: 65536 }
            ? new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [FactoryRamEntry] = battery }
            : new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Builds a board at its recorded settings with sound on (<see cref="IBoardSet.CreateBoard"/>).</summary>
    public Sellaren.Core.Boards.IBoard CreateBoard() => CreateEpochBoard(audio: true);

    /// <summary>Builds an Epoch board at its recorded settings.</summary>
    /// <param name="audio">Whether the board drives the sound chips.</param>
    /// <param name="battery">The battery RAM to start from; null takes <see cref="Battery"/>, and with neither the board comes up cold.</param>
    /// <param name="sampleRate">The audio device's rate the sound chips resample to.</param>
    /// <param name="clockStart">The clock's start instant, or null for the configuration's own.</param>
    public EpochBoard CreateEpochBoard(bool audio = true, byte[]? battery = null, int sampleRate = 48000, DateTime? clockStart = null)
    {
        // An explicit battery wins over the set's own. ToConfiguration throws
        // InvalidOperationException if the program's hash does not match the profile.
        EpochConfiguration configuration = Profile.ToConfiguration(_program, _sound, battery ?? Battery) with
        {
            Audio = audio, SampleRate = sampleRate
        };
        // The clock start is overridden only when one is given.
        return new EpochBoard(clockStart.HasValue ? configuration with { ClockStart = clockStart.Value } : configuration);
    }
}
