using System.Security.Cryptography;
using System.Text.Json;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.M1Video;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.M1Video;

/// <summary>
/// The Midway M1 Video board's set: one board state, described by
/// profile.json.
/// </summary>
public sealed class M1VideoBoardSet : IBoardSet
{
    public const string BoardKey = "m1video";
    public const string ProfileKey = "m1video";

    /// <summary>
    /// The reel ROM's entry in a battery archive or the factory folder.
    /// </summary>
    public const string ReelRomEntry = $"{BoardKey}/reel.rom";

    /// <summary>
    /// What a battery save's RAM holds — 128 KB.
    /// </summary>
    public const string FactoryRamEntry = $"{BoardKey}/factory.ram";

    /// <summary>The reel ROM's size.</summary>
    public const int ReelRomSize = 0x10000;

    private readonly byte[] _program;
    private readonly byte[] _reel;
    private readonly byte[] _sound;

    private M1VideoBoardSet(string name, M1VideoProfile profile,
                            byte[] program, byte[] reel, byte[] sound, byte[] battery)
    {
        Name = name;
        Profile = profile;
        _program = program;
        _reel = reel;
        _sound = sound;
        Battery = battery;
    }

    public string Board => BoardKey;
    public string Name { get; }

    public MoneyProfile? Money { get; init; }
    public bool MoneyLittleEndian => false;

    /// <summary>The program ROM's profile.</summary>
    public M1VideoProfile Profile { get; }

    /// <summary>The reel ROM's image — also part of the identity, tested against
    /// the profile's <c>ReelRomSha1</c>.</summary>
    public byte[]? ReelRom => _reel is null ? null : (byte[])_reel.Clone();

    /// <summary>
    /// The program ROM in the byte order the driver expects — no swap for this
    /// board; the entry is used as stored.
    /// </summary>
    public byte[] ProgramRom => (byte[])_program.Clone();

    /// <summary>
    /// The sound ROM, when the set has one.
    /// </summary>
    public byte[]? SoundRom => _sound is null ? null : (byte[])_sound.Clone();

    public byte[]? Battery { get; }

    /// <summary>
    /// Everything else a save carries: the reel ROM and the battery RAM.
    /// </summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var reel = _reel;
        if (reel is not null) entries[ReelRomEntry] = reel;
        // The battery is written only when it is exactly 128 KB. These entries share the set's
        // arrays, unlike the cloning ROM properties.
        if (Battery is { Length: 0x20000 } battery) entries[FactoryRamEntry] = battery;
        return entries;
    }

    /// <summary>
    /// CreateM1VideoBoard takes a battery that replaces the set's own. Passing null falls back to
    /// the set's battery.
    /// </summary>
    public IBoard CreateBoard() => CreateM1VideoBoard();

    /// <summary>
    /// The machine the profile describes.
    /// </summary>
    public M1VideoBoard CreateM1VideoBoard(bool audio = true, byte[]? battery = null,
                                           int sampleRate = 48000)
        => new(Profile.ToConfiguration(_program, _reel, _sound, battery ?? Battery)
               with { Audio = audio, SampleRate = sampleRate });

    public static M1VideoBoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var program = RomImage.Decode(bundle.GameRom(variantId)
                      ?? throw new InvalidDataException(
                          "The layout has no game ROM."));

        var profile = ReadProfile(bundle.ProfileJsonFor(variantId))
                      ?? throw new InvalidDataException(
                          "The layout's profile.json has no m1video section.");
        // Sha1 gives uppercase hex, so the comparison ignores case to accept stored hashes in
        // lowercase.
        if (!string.Equals(profile.ProgramRomSha1, M1VideoProfile.Sha1(program),
                           StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The layout's M1 Video profile was made for a different program ROM.");
        }

        byte[]? reel = bundle.OtherEntries.TryGetValue(ReelRomEntry, out var r) ? r : null;
        // A RAM entry of any size other than 128 KB is ignored, and the set starts without battery
        // RAM.
        byte[]? battery = bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var b)
                          && b.Length == 0x20000 ? b : null;

        // Here Money comes from the layout's profile JSON, while the importers look it up by
        // program hash.
        return new M1VideoBoardSet(bundle.Manifest.Name, profile, program, reel,
                                   bundle.SoundRom(), battery)
        { Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)) };
    }

    /// <summary>
    /// The profile this layout was built with, if it has one.
    /// </summary>
    public static M1VideoProfile? ReadProfile(string? profileJson)
        => ProfileSections.Read(profileJson, BoardKey, ProfileKey, M1VideoProfile.Parse);

    public static string ProfileJson(M1VideoProfile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson(),
                                     KnownMoney.Find(BoardKey, profile.ProgramRomSha1));
    }

    // ----- Import ---------------------------------------------------------

    public static M1VideoBoardSet FromGam(string gamPath, string? ram = null)
    {
        var gam = GamFile.Load(gamPath);
        var folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        var files = SetFolder.Files(gamPath);

        // Names match file names case-insensitively after trimming.
        string Resolve(string name)
            => files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name.Trim(),
                   StringComparison.OrdinalIgnoreCase))
               ?? throw new FileNotFoundException(
                   $"The .gam names {name}, which is not in {folder}.");

        var programNames = Names(gam.Values("ROM"));
        if (programNames.Count == 0)
            throw new InvalidDataException(
                $"{Path.GetFileName(gamPath)} names no program ROM.");

        var program = BuildImage(programNames.Select(r => File.ReadAllBytes(Resolve(r))).ToList());

        var reelNames = Names(gam.Values("SLAVEROM"));
        var reel = reelNames.Count == 0
            ? null
            : BuildReelRom(reelNames.Select(s => File.ReadAllBytes(Resolve(s))).ToList());

        // Sound files are joined in the order the .gam lists them.
        var soundNames = gam.Sounds;
        var sound = soundNames.Count == 0
            ? null
            : soundNames.SelectMany(s => File.ReadAllBytes(Resolve(s))).ToArray();

        byte[]? battery = null;
        // With no RAM argument, the first .ram file among the set's files becomes the battery.
        // "cold" starts without one. Any other value is a path, read whatever its size.
        if (ram is null)
        {
            // A RAM image dropped over the folder is ordinary.
            var r = files.FirstOrDefault(f => f.EndsWith(".ram",
                                                          StringComparison.OrdinalIgnoreCase));
            battery = r is null ? null : File.ReadAllBytes(r);
        }
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
            battery = File.ReadAllBytes(ram);

        var gameName = gam.Game?.Trim();
        var name = !string.IsNullOrEmpty(gameName)
            ? gameName
            : Path.GetFileNameWithoutExtension(gamPath);
        var profile = M1VideoProfileGenerator.Generate(program, reel, gam.Text);
        return new M1VideoBoardSet(name, profile, program, reel, sound, battery)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1)
        };
    }

    /// <summary>
    /// A set from one bare program file.
    /// </summary>
    public static M1VideoBoardSet FromImage(string imagePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        var path = Path.GetFullPath(imagePath);
        if (!File.Exists(path))
            throw new InvalidDataException($"There is no program file at {imagePath}.");

        var program = BuildImage([File.ReadAllBytes(path)]);
        var gam = BareProgram.Synthesise("M1VIDEO", Path.GetFileName(path));
        var profile = M1VideoProfileGenerator.Generate(program, null, gam.Text);
        return new M1VideoBoardSet(Path.GetFileNameWithoutExtension(path), profile,
                                   program, null, null, null)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1)
        };
    }

    /// <summary>
    /// A program image from its ROM files: one file is the image; four lay out
    /// the usual way; eight additionally lay layer two out from 512 KB.
    /// </summary>
    public static byte[] BuildImage(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        // A single file is the image as it is, cut to 1 MB.
        if (files.Count == 1)
            return files[0].AsSpan(0, Math.Min(files[0].Length, 0x100000)).ToArray();

        var image = new byte[0x100000];
        // Addresses that no file covers read as 0xFF.
        image.AsSpan().Fill(0xFF);
        // Only the first four files are placed unless there are exactly eight. With eight, files
        // four to seven start at 0x80000, and their end replaces the first group's end.
        var end = Place(image, files.Take(4).ToList(), 0);
        if (files.Count == 8)
            end = Place(image, files.Skip(4).ToList(), 0x80000);
        // The image is cut at the highest placed byte, so four 128 KB files give 512 KB rather
        // than 1 MB.
        return image.AsSpan(0, end).ToArray();
    }

    /// <summary>The reel ROM's files, top-aligned into its 64 KB base.</summary>
    public static byte[] BuildReelRom(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var image = new byte[ReelRomSize];
        image.AsSpan().Fill(0xFF);
        int last = ReelRomSize;
        // Files fill downward from the top. The first file ends at 0xFFFF and each later one sits
        // just below it, so two 16 KB files land at 0xC000 and 0x8000.
        foreach (var file in files)
        {
            // A file larger than the space left keeps only its tail. Once the base is full, later
            // files add nothing.
            var take = Math.Min(file.Length, last);
            last -= take;
            file.AsSpan(file.Length - take, take).CopyTo(image.AsSpan(last));
        }
        return image;
    }

    private static int Place(byte[] image, IReadOnlyList<byte[]> files, int start)
    {
        if (files.Count == 0) return start;
        // Every file is positioned by the first file's length, so the layout assumes the files are
        // all one size.
        var size = files[0].Length;
        var end = start;
        for (int i = 0; i < files.Count; i++)
        {
            // Files pair up as byte lanes: even indexes fill even addresses and odd indexes odd
            // ones, and each pair spans twice the first file's size. With four 128 KB files placed
            // from 0, files 0 and 1 cover 0 to 0x3FFFF, and files 2 and 3 start at 0x40000 and
            // 0x40001.
            var at = start + 2 * size * (i / 2) + (i & 1);
            var data = files[i];
            // Bytes that would land past the 1 MB image are dropped.
            for (int j = 0; j < data.Length && at + 2 * j < image.Length; j++)
                image[at + 2 * j] = data[j];
            // Subtracting the lane offset makes both files of a pair report the same end, so four
            // 128 KB files end at 0x80000.
            end = Math.Max(end, Math.Min(image.Length, at + 2 * data.Length - (i & 1)));
        }
        return end;
    }

    private static List<string> Names(IReadOnlyList<string> values)
        => values.SelectMany(v => v.Split(',', StringSplitOptions.RemoveEmptyEntries
                                                | StringSplitOptions.TrimEntries)).ToList();
}

/// <summary>
/// The M1 Video profile: the reels, switches and settings the machine is
/// configured with, bound to the program ROM it was made for.
/// </summary>
public sealed record M1VideoProfile
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Null ReelRomSha1, Switches and Provenance are left out of the written JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string Board { get; init; } = M1VideoBoardSet.BoardKey;

    /// <summary>
    /// The SHA-1 of the program ROM image this profile describes — bound, so a
    /// machine is only ever matched with the ROM it was made for.
    /// </summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>The reel ROM's image, when the machine has one.</summary>
    public string? ReelRomSha1 { get; init; }

    /// <summary>How many reels the machine has.</summary>
    public int Reels { get; init; } = 4;

    /// <summary>DIP switch 1.</summary>
    public int Dip1 { get; init; }

    /// <summary>DIP switch 2, of which the low nibble is used.</summary>
    public int Dip2 { get; init; }

    /// <summary>Each reel's position.</summary>
    public int[] ReelPositions { get; init; } = [0, 0, 0, 0];

    /// <summary>Whether the timer interrupt is cabled.</summary>
    public bool TimerInterrupt { get; init; } = true;

    /// <summary>The switch matrix, hex.</summary>
    public string? Switches { get; init; }

    public string? Provenance { get; init; }

    public static M1VideoProfile Parse(string json)
    {
        // A missing programRomSha1 makes deserialisation throw because the property is required. A
        // missing board field keeps the default key and passes. The schema version is not checked.
        var p = JsonSerializer.Deserialize<M1VideoProfile>(json, JsonOptions)
                ?? throw new FormatException("The profile is empty.");
        if (p.Board != M1VideoBoardSet.BoardKey)
            throw new FormatException(
                $"The profile is for board '{p.Board}', not {M1VideoBoardSet.BoardKey}.");
        return p;
    }

    /// <summary>The image's SHA-1, as the profile records it.</summary>
    public static string Sha1(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        return Convert.ToHexString(SHA1.HashData(image));
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// The machine this profile describes. <paramref name="reelRom"/>
    /// is the optional second board; <paramref name="initialRam"/> is the battery
    /// save's RAM.
    /// </summary>
    public M1VideoConfiguration ToConfiguration(byte[] program, byte[]? reelRom, byte[]? sound,
                                                byte[]? initialRam = null)
    {
        var sha = Sha1(program);
        if (!string.Equals(sha, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"The profile is for ROM {ProgramRomSha1}, not {sha}.");
        // The reel ROM is checked only when the profile records its hash. A set that carries a
        // reel ROM with no recorded hash passes.
        if (ReelRomSha1 is { } reelSha && (reelRom is null
                || !string.Equals(reelSha, Sha1(reelRom), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(
                $"The profile is for reel ROM {reelSha}, which the set does not carry.");
        // Only the low nibble of DIP 2 reaches the machine. A switch string of odd length or with
        // non-hex characters makes FromHexString throw FormatException.
        return new M1VideoConfiguration
        {
            ProgramImage = program,
            ReelRom = reelRom,
            SoundRom = sound,
            InitialRam = initialRam,
            Reels = Reels,
            Dip1 = (byte)Dip1,
            ReelDips = Dip2 & 0xF,
            ReelPositions = ReelPositions,
            TimerInterrupt = TimerInterrupt,
            Switches = Switches is null ? null : Convert.FromHexString(Switches)
        };
    }
}

/// <summary>
/// Records a profile's reels and dip switches from the Midway M1 set's .gam.
/// Only what the .gam names is recorded.
/// </summary>
public static class M1VideoProfileGenerator
{
    public static M1VideoProfile Generate(byte[] program, byte[]? reelRom, string gamText)
    {
        ArgumentNullException.ThrowIfNull(program);
        int reels = 0, dip1 = 0, dip2 = 0;
        var positions = new SortedDictionary<int, int>();
        foreach (var raw in (gamText ?? string.Empty).Split('\n'))
        {
            // Trimming removes the carriage return of CRLF lines. Keywords match case-sensitively.
            var words = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2) continue;
            switch (words[0])
            {
                case "REEL":
                    if (!int.TryParse(words[1], System.Globalization.NumberStyles.Integer,
                                      System.Globalization.CultureInfo.InvariantCulture, out var number))
                        break;
                    reels = Math.Max(reels, number);
                    // A later line for the same reel replaces its earlier position.
                    if (words.Length >= 3
                        && int.TryParse(words[2], System.Globalization.NumberStyles.Integer,
                                        System.Globalization.CultureInfo.InvariantCulture, out var position)
                        && number >= 1)
                        positions[number - 1] = position;
                    break;
                case "DIP":
                    if (words.Length >= 3)
                    {
                        if (words[1] == "1") dip1 = ParseDip(words[2]);
                        else if (words[1] == "2") dip2 = ParseDip(words[2]);
                    }
                    break;
            }
        }
        // With no REEL line the count is four, and higher counts are clamped to four. A REEL
        // number of zero or below leaves the count unchanged.
        reels = reels == 0 ? 4 : Math.Min(reels, 4);
        // Positions for reels beyond the count are dropped, and reels with no position get 0.
        // "REEL 6 10" alone gives four reels, all at 0.
        return new M1VideoProfile
        {
            ProgramRomSha1 = M1VideoProfile.Sha1(program),
            ReelRomSha1 = reelRom is null ? null : M1VideoProfile.Sha1(reelRom),
            Reels = reels,
            Dip1 = dip1,
            Dip2 = dip2,
            ReelPositions = Enumerable.Range(0, reels)
                .Select(i => positions.GetValueOrDefault(i)).ToArray(),
            Provenance = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{reels} reels and their positions from the .gam's REEL lines; DIP 1 and 2 from the .gam")
        };
    }

    private static int ParseDip(string bits)
    {
        int value = 0;
        // The first character is bit 0 and only the first eight characters count. Anything but '1'
        // is a clear bit, so "10100000" gives 5.
        for (int i = 0; i < bits.Length && i < 8; i++)
            if (bits[i] == '1') value |= 1 << i;
        return value;
    }
}
