using System.Buffers.Binary;
using System.IO.Compression;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mpu4;
using Sellaren.Core.Boards.Mpu4Video;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Boards.Mpu4;
using Sellaren.Layout.Boards.Mpu4Video;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu4Video;

/// <summary>The software an MPU-4 Video machine boots: the MPU-4 firmware, the video card's program,
/// the sound board's ROM where the set carries one, and the MPU-4 battery-backed RAM.</summary>
public sealed class Mpu4VideoBoardSet : IBoardSet
{
	/// <summary>
	/// Load reads the profile section of profile.json under this key together with ProfileKey, so
	/// changing either stops existing bundles from loading.
	/// </summary>
	public const string BoardKey = "mpu4video";
    public const string FactoryRamEntry = "mpu4video/factory.ram";

	public const string ProfileKey = "mpu4video";

	/// <summary>The key that names the video card ROMs in a .gam.</summary>
	public const string VideoRomKey = "VIDROM";

	/// <summary>The size of the MPU-4 battery-backed RAM image.</summary>
	public const int BatteryBytes = 0x0800;

	/// <summary>The key that names the sound board ROMs in a .gam.</summary>
	public const string SoundRomKey = "Sound";

	/// <summary>
	/// The firmware and video images are never empty once constructed: Load and FromImage split at
	/// 0 &lt; split &lt; length, and FromGam needs at least one VIDROM.
	/// </summary>
	private readonly byte[] _firmware;
	private readonly byte[] _video;
	/// <summary>
	/// Null when the set carries no sound ROM; FromImage always leaves it null.
	/// </summary>
	private readonly byte[] _sound;

	private Mpu4VideoBoardSet(string name, Mpu4VideoProfile profile, byte[] firmware, byte[] video, byte[] sound, byte[] battery)
	{
		Name = name;
		Profile = profile;
		_firmware = firmware;
		_video = video;
		_sound = sound;
		Battery = battery;
		// This default comes from the profile's coin mech alone; Load replaces it when the
		// bundle's manifest resolves a fitment.
		Fitment = Mpu4VideoDeviceCatalogue.DefaultSpecs(profile.CoinMech);
	}

    /// <summary>The ROM the sound board runs, when the set carries one.</summary>
    public byte[] SoundRom => (byte[])_sound?.Clone();

    public BoardFitment Fitment { get; private set; }

	public string Board => BoardKey;

	public string Name { get; }

	public MoneyProfile Money { get; init; }

	/// <summary>
	/// Money is keyed by the video ROM's checksum, the same key FromGam, FromImage and ProfileJson
	/// pass to KnownMoney.
	/// </summary>
	public string MoneySha1 => Profile.VideoRomSha1;

	public Mpu4VideoProfile Profile { get; }

	public byte[] Battery { get; }

    /// <summary>The meter readings the set carries, when it carries any; otherwise null.</summary>
    public Mpu4MeterReadings MeterReadings { get; init; }

	/// <summary>
	/// Copies, so a caller writing into the array cannot alter the image the board is built from.
	/// </summary>
	public byte[] Firmware => (byte[])_firmware.Clone();

	public byte[] VideoImage => (byte[])_video.Clone();

	/// <summary>The firmware and video program joined, as an MPU-4 image lays them out.</summary>
	public byte[] ProgramJoined
	{
		get
		{
			// Firmware first, then video: the layout FromImage expects. A 0x10000-byte firmware
			// and a 0x40000-byte video program give a 0x50000-byte image.
			var joined = new byte[_firmware.Length + _video.Length];
			int offset = 0;
			_firmware.AsSpan().CopyTo(joined.AsSpan(offset));
			offset += _firmware.Length;
			_video.AsSpan().CopyTo(joined.AsSpan(offset));
			offset += _video.Length;
			return joined;
		}
	}

    /// <summary>
    /// Opens a laid-out set. <paramref name="variantId"/> chooses one game from a bundle
    /// that holds several; leave it null for a single-variant bundle.
    /// </summary>
    public static Mpu4VideoBoardSet Load(LayoutBundle bundle, string variantId = null)
	{
		ArgumentNullException.ThrowIfNull(bundle);
		byte[] gameRom = bundle.GameRom(variantId) ?? throw new InvalidDataException("The layout has no game ROM.");
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId)) ?? throw new InvalidDataException("The layout's profile.json has no mpu4video section.");
		// Both halves must be non-empty. A split of 0x10000 in a 0x50000-byte ROM gives 64 KiB of
		// firmware and 256 KiB of video.
		if (profile.FirmwareBytes is not int split || split <= 0 || split >= gameRom.Length)
		{
			throw new InvalidDataException("The layout's MPU4 Video profile does not say where the firmware ends in its game ROM.");
		}
		var firmware = gameRom[..split];
		var video = gameRom[split..];
		// Checking both halves rejects a profile made for other ROMs and a wrong split offset,
		// rather than booting mismatched code. Hex case is ignored.
		if (!string.Equals(profile.ProgramRomSha1, Mpu4VideoProfile.Sha1(firmware), StringComparison.OrdinalIgnoreCase)
			|| !string.Equals(profile.VideoRomSha1, Mpu4VideoProfile.Sha1(video), StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidDataException("The layout's MPU4 Video profile was made for different ROMs.");
		}
		var sound = bundle.SoundRom();
		// A bundle without a sound ROM yields a set whose SoundRom is null.
		var sound_rom = sound is null ? null : RomImage.Decode(sound);
		// FactoryRam gives null for a missing or wrongly sized entry, which means a cold start.
		var set = new Mpu4VideoBoardSet(bundle.Manifest.Name, profile, firmware, video, sound_rom, FactoryRam(bundle))
        {
            MeterReadings = bundle.OtherEntries.TryGetValue("meters.json", out byte[] meters)
                ? Mpu4MeterReadings.Parse(meters) : null,
            Money = Sellaren.Layout.Bundles.MoneyProfile.Read(bundle.ProfileJsonFor(variantId)),
        };
        // A fitment named in the manifest wins over the coin-mech default set by the constructor.
        if (DeviceCatalogues.Resolve(bundle.Manifest, set) is { } fitment)
        {
            set.Fitment = fitment;
        }
        return set;
    }

    /// <summary>Builds the set from a .gam, the ROMs it names and its optional sound ROM.</summary>
    public static Mpu4VideoBoardSet FromGam(string gamPath, string ram = "cold")
    {
        ArgumentNullException.ThrowIfNull(gamPath);
        var gam = GamFile.Load(gamPath);
        // The folder serves only for error messages and the fallback set name. A path with no
        // directory part gives ".".
        string directory = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        string[] files = SetFolder.Files(gamPath);
        string rom = gam.Rom ?? throw new InvalidDataException(Path.GetFileName(gamPath) + " names no ROM.");
        byte[] firmware = RomImage.Load(Find(files, rom, directory));
        // Every VIDROM value is loaded, in .gam order, and BuildImage receives them in that order.
        var vram = gam.Values(VideoRomKey).Select(name => RomImage.Load(Find(files, name, directory))).ToList();
        if (vram.Count == 0)
        {
            throw new InvalidDataException(Path.GetFileName(gamPath) + " names no VIDROM.");
        }
        var video = Mpu4VideoRom.BuildImage(vram);
        // Sound values are trimmed and blanks are dropped. Several sound ROMs are concatenated in
        // .gam order; none gives a null sound ROM.
        var sound_names = gam.Values(SoundRomKey).Select(n => n.Trim()).Where(n => n.Length > 0).ToArray();
        var sound = sound_names.Length == 0 ? null
            : sound_names.SelectMany(n => RomImage.Load(Find(files, n, directory))).ToArray();
        // The first .chr in the folder's file order, if any, feeds the profile generator.
        var chr = files.FirstOrDefault(f => f.EndsWith(".chr", StringComparison.OrdinalIgnoreCase));
        var property_rom = chr is null ? null : File.ReadAllBytes(chr);
        // ram: null finds a .ram in the folder, "cold" in any case means no battery, and anything
        // else is a path to a battery file.
        byte[] battery = null;
        if (ram is null)
        {
            // The state comes from the .ram beside the .gam, else the first .ram in the set folder.
            string own = Path.ChangeExtension(Path.GetFullPath(gamPath), ".ram");
            // The .gam's own .ram sorts first. The rest sort by ordinal path, so the choice does
            // not depend on folder enumeration order.
            string any = files
                .Where(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => string.Equals(f, own, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault();
            battery = any is null ? null : File.ReadAllBytes(any);
        }
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
        {
            battery = File.ReadAllBytes(ram);
        }
        // A battery file of any size other than BatteryBytes is dropped and the machine starts
        // cold instead of failing.
        if (battery is not null && battery.Length != BatteryBytes)
        {
            battery = null;
        }
        var profile = Mpu4VideoProfileGenerator.Generate(firmware, video, property_rom, gam.Text)
            .WithClosedSwitches(LayoutClosedSwitches(gam, files));
        string game = gam.Game?.Trim();
        // The set is named by the .gam's trimmed Game value, else by its folder's name.
        return new Mpu4VideoBoardSet(game is { Length: > 0 } ? game : Path.GetFileName(directory), profile, firmware, video, sound, battery)
        {
            MeterReadings = Mpu4MeterReadings.FromGam(gam),
            Money = KnownMoney.Find(BoardKey, profile.VideoRomSha1),
        };
    }

    /// <summary>
    /// Builds a set from the program file alone. The program is recognised by what it
    /// holds — an image whose power-of-two head is MPU-4 firmware, followed by the video
    /// program — and the profile is generated from the image itself.
    /// </summary>
	public static Mpu4VideoBoardSet FromImage(string imagePath)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        string path = Path.GetFullPath(imagePath);
        if (!File.Exists(path))
        {
            throw new InvalidDataException("There is no program file at " + imagePath + ".");
        }
        var image = RomImage.Load(path);
        // Null means no power-of-two head passed the checks in Split.
        if (Split(image) is not int split)
        {
            throw new InvalidDataException(
                "it is not MPU4 firmware followed by a video program (a power-of-two MPU4 program"
                + " with a 6809 reset vector at its end, then a 68000 program whose reset entry lies"
                + " inside it). The video card runs a program of its own, so the firmware alone"
                + " cannot stand in for the set: open its .gam, or join the firmware and the"
                + " interleaved video program into one file.");
        }
        var firmware = image[..split];
        var video = image[split..];
        // There is no .gam, so the text the profile generator reads is synthesised from the file
        // name.
        var property_rom = BareProgram.Synthesise("MPU4VIDEO", Path.GetFileName(path));
        var profile = Mpu4VideoProfileGenerator.Generate(firmware, video, null, property_rom.Text);
		// A bare image carries no sound ROM and no battery RAM.
		return new Mpu4VideoBoardSet(Path.GetFileNameWithoutExtension(path), profile, firmware, video, null, null)
        {
            Money = KnownMoney.Find(BoardKey, profile.VideoRomSha1),
        };
	}

    /// <summary>
    /// Where an image's firmware stops, when its tail is an MPU-4 Video program: the first
    /// power-of-two size from 16 KiB to 1 MiB whose head looks like MPU-4 firmware and whose
    /// tail starts with an even 68000 stack pointer and an even reset entry inside the tail.
    /// </summary>
    public static int? Split(ReadOnlySpan<byte> image)
    {
        // Sizes 0x4000, 0x8000 … 0x100000 are tried smallest first, and the first that passes
        // wins. size + 8 <= length guarantees the two longwords read below exist.
        for (int size = 0x4000; size <= 0x100000 && size + 8 <= image.Length; size <<= 1)
        {
            var tail = image[size..];
            // A 68000 program opens with its initial stack pointer and then its reset entry, both
            // big-endian.
            uint entry = BinaryPrimitives.ReadUInt32BigEndian(tail), reset = BinaryPrimitives.ReadUInt32BigEndian(tail[4..]);
            // The reset entry must lie past the 0x400-byte vector table and inside the tail. In a
            // 0x40000-byte tail, 0x500 passes and 0x40000 fails. The costlier firmware check runs
            // last.
            if (entry % 2 == 0 && reset % 2 == 0 && reset >= 0x400 && reset < tail.Length
                && Mpu4ProgramLayouts.LooksLikeMpu4(image[..size]))
            {
                return size;
            }
        }
        return null;
    }

	public static Mpu4VideoProfile ReadProfile(string profileJson) =>
		ProfileSections.Read(profileJson, BoardKey, ProfileKey, Mpu4VideoProfile.Parse);

	public static string ProfileJson(Mpu4VideoProfile profile, string name)
	{
		ArgumentNullException.ThrowIfNull(profile);

        // The written profile embeds any known money for the video ROM, so a bundle made from it
        // carries prices.
        return ProfileSections.Write(BoardKey, name, profile.ToJson(), KnownMoney.Find(BoardKey, profile.VideoRomSha1));
    }

    /// <summary>The battery RAM the set carries, as the bundle entry <see cref="FactoryRamEntry"/>.</summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // Only a battery image of exactly BatteryBytes is written; otherwise the dictionary is
        // empty.
        if (Battery is byte[] ram && ram.Length == BatteryBytes)
        {
            entries[FactoryRamEntry] = ram;
        }
        return entries;
    }

    /// <summary>A cabinet's battery RAM is one bundle entry, or none at all.</summary>
    private static byte[] FactoryRam(LayoutBundle bundle) =>
        bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var ram) && ram.Length == BatteryBytes ? ram : null;

	public Sellaren.Core.Boards.IBoard CreateBoard() => CreateMpu4VideoBoard();

	public Mpu4VideoBoard CreateMpu4VideoBoard(bool audio = true, byte[]? battery = null, bool dataLogger = false)
	{
        // A battery passed in overrides the set's own. When both are null, the board starts cold.
        var main = Profile.ToMainConfiguration(_firmware, battery ?? Battery, Fitment);
        var board = new Mpu4VideoBoard(
            main with { DataLogger = dataLogger || Profile.DataLogger },
            Profile.ToVideoConfiguration(_video, _sound) with { Audio = audio },
            Profile.Trackball);
		// Switches are applied to the built board, after its configuration is fixed.
		Profile.ApplySwitches(board);
		return board;
	}

    /// <summary>The switches the .fml layout a .gam names holds closed; none when it names no .fml.</summary>
    private static int[] LayoutClosedSwitches(GamFile gam, string[] files)
    {
        // An .fml that cannot be read is no evidence; the set stands without it.
        string name = gam.Layout;
        string fml = name is { Length: > 0 }
            ? files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase)) : null;
        // A named layout that is missing or is not an .fml gives no closed switches.
        if (fml is null || !string.Equals(Path.GetExtension(fml), ".fml", StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }
        try
        {
            return FmlImporter.ReadClosedSwitches(fml);
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            return [];
        }
    }

    /// <summary>
    /// Names are trimmed and matched case-insensitively against file names. The first match wins,
    /// and none throws.
    /// </summary>
    private static string Find(string[] files, string name, string directory) =>
        files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? throw new FileNotFoundException($"The .gam names {name}, which is not in {directory}.");
}

/// <summary>A coin the autoplay drops: the transmission bit it sets and its value.</summary>
public sealed record Mpu4VideoCoinProfile
{
    /// <summary>The transmission byte's bit the coin sets.</summary>
    public required int Bit { get; init; }

    /// <summary>The value wired at that bit.</summary>
    public required int Pence { get; init; }
}

/// <summary>Facts about known MPU-4 Video program ROMs: the BT471 video DAC, the trackball and the autoplay.</summary>
public static class Mpu4VideoKnownCabinets
{
    /// <summary>The video program ROMs whose game reads the trackball, by checksum.</summary>
    private static readonly IReadOnlyDictionary<string, string> Trackball = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["58DD8D857AD0AE9CC9E8A62F899A992262E7EDAC"] = "The Crystal Maze v1.3 (MAME v4cmaze)",
        ["8E3BA67AAA4D193DC76A5B95FE0DCB1FD0E5A7E6"] = "The Crystal Maze Team Challenge v0.9 (MAME v4cmaze3)",
    };

    /// <summary>What the autoplay needs of a known video program ROM, by checksum.</summary>
    private static readonly IReadOnlyDictionary<string, Mpu4VideoAutoplayProfile> Autoplay = new Dictionary<string, Mpu4VideoAutoplayProfile>(StringComparer.OrdinalIgnoreCase)
    {
        ["58DD8D857AD0AE9CC9E8A62F899A992262E7EDAC"] = new()
        {
            CreditAddress = 211,
            CreditUnitPence = 10,
            PriceOfPlayPence = 100,
            Coins = [new Mpu4VideoCoinProfile { Bit = 7, Pence = 100 }, new Mpu4VideoCoinProfile { Bit = 5, Pence = 20 }],
            Buttons = ["3.0", "3.1", "3.3", "3.4", "3.5", "3.6"],
        },
        ["8E3BA67AAA4D193DC76A5B95FE0DCB1FD0E5A7E6"] = new()
        {
            CreditAddress = 343,
            CreditUnitPence = 10,
            PriceOfPlayPence = 100,
            Coins = [new Mpu4VideoCoinProfile { Bit = 7, Pence = 100 }, new Mpu4VideoCoinProfile { Bit = 5, Pence = 20 }],
            Buttons = ["3.0", "3.1", "3.3", "3.4", "3.5", "3.6"],
        },
        ["0CB048DA0101DCF53315EB46CC8DE9E5190C484C"] = new()
        {
            CreditAddress = 426,
            CreditUnitPence = 10,
            PriceOfPlayPence = 20,
            Coins = [new Mpu4VideoCoinProfile { Bit = 7, Pence = 100 }, new Mpu4VideoCoinProfile { Bit = 5, Pence = 20 }],
            Buttons = ["0.4", "0.6", "2.1", "2.2", "2.3", "2.4", "3.2", "3.3", "3.4", "3.6", "3.7"],
        },
    };

    /// <summary>Whether a known video program ROM's set drives a BT471 video DAC, by the video
    /// ROM's checksum; <paramref name="game"/> names the set when it does.</summary>
    public static bool HasBt471(string videoRomSha1, out string? game) =>
        Bt471Cards.TryGetValue(videoRomSha1, out game);

    /// <summary>
    /// Keyed by the video ROM's SHA-1 in hex, with case ignored, like the trackball and autoplay
    /// tables.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> Bt471Cards = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["5D1020B4AA90ECA419D683DBF1DC05E43DF5B680"] = "Big 40 Poker (MAME v4big40, bwbvid_oki_bt471)",
        ["97D771FC6AD814E56FB54E38B034E845839CB3C8"] = "Piccadilly Night (MAME v4picdil, bwbvid_oki_bt471_german)",
    };

    /// <summary>The autoplay profile of a known video program ROM; null when the ROM is not known.</summary>
    public static Mpu4VideoAutoplayProfile AutoplayFor(string videoRomSha1) =>
        Autoplay.GetValueOrDefault(videoRomSha1);

    /// <summary>
    /// game names the set when the ROM is known; otherwise the method returns false.
    /// </summary>
    public static bool HasTrackball(string videoRomSha1, out string? game) =>
        Trackball.TryGetValue(videoRomSha1, out game);
}
