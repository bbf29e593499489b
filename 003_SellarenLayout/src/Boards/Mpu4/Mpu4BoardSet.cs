using System.Globalization;
using System.IO;
using System.Text.Json;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mpu4;
using Sellaren.Core.Devices;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;

namespace Sellaren.Layout.Boards.Mpu4;

/// <summary>
/// An MPU4 board, described by the layout's MPU4 profile: the program ROM, the sound ROM if there is one, and the profile the layout was
/// written for.
/// </summary>
public sealed class Mpu4BoardSet : IBoardSet
{
	/// <summary>The board's name in an MPU4 layout's profile.json.</summary>
	public const string BoardKey = "mpu4";

	/// <summary>The key a layout's profile.json stores its MPU4 profile under.</summary>
	public const string ProfileKey = "mpu4";

	/// <summary>The entry a layout stores its battery-backed RAM snapshot under - 2 KB.</summary>
	public const string FactoryRamEntry = "mpu4/factory.ram";

	/// <summary>
	/// ProgramRom hands out a clone, so callers of that property cannot alter this array.
	/// </summary>
	private readonly byte[] _program;
	private readonly byte[]? _sound;

	private Mpu4BoardSet(string name, Mpu4Profile profile, byte[] program, byte[]? sound)
	{
		Name = name;
		Profile = profile;
		_program = program;
		_sound = sound;
		// Starts as the profile's defaults. Load replaces it only when the device catalogues
		// resolve a fitment.
		Fitment = Mpu4DeviceCatalogue.Instance.DefaultSpecs(profile);
	}

	/// <summary>The devices the machine is built from - the profile's defaults, replaced by what the device catalogues resolve for a layout
	/// where they resolve one.</summary>
	public BoardFitment Fitment { get; private set; }

	/// <summary>The identity of MPU4 boards.</summary>
	public string Board => BoardKey;

	public string Name { get; }

	/// <summary>The profile the layout was written for.</summary>
	public Mpu4Profile Profile { get; }

	/// <summary>The meter readings, read from the layout's meters.json.</summary>
	public Mpu4MeterReadings? MeterReadings { get; init; }

	/// <summary>The factory battery-backed RAM from the layout, or null when there is none.</summary>
	public byte[]? Battery { get; init; }

	/// <summary>The machine's money profile, from the layout or the known-money table.</summary>
	public MoneyProfile? Money { get; init; }

	/// <summary>The profile's variant key for the known-money table.</summary>
	public string? MoneyVariant => MoneyVariantOf(Profile);

	/// <summary>A profile's variant key for the known-money table: its stake key.</summary>
	public static string? MoneyVariantOf(Mpu4Profile profile)
	{
		ArgumentNullException.ThrowIfNull(profile);
		// Formatted with the invariant culture so the key does not vary with the current culture,
		// e.g. stake key 3 gives "stake key 3".
		return string.Create(CultureInfo.InvariantCulture, $"stake key {profile.StakeKey}");
	}

	/// <summary>A copy of the decoded program ROM.</summary>
	public byte[] ProgramRom => (byte[])_program.Clone();

	/// <summary>Whether there is a sound ROM to give the board.</summary>
	public bool HasSoundRom => _sound != null;

	/// <summary>
	/// variantId goes to both the game ROM and profile.json lookups, so the program and its profile
	/// come from the same variant.
	/// </summary>
	public static Mpu4BoardSet Load(LayoutBundle bundle, string? variantId = null)
	{
		ArgumentNullException.ThrowIfNull(bundle);
		// A missing game ROM fails here, before the profile is read.
		byte[] program = RomImage.Decode(bundle.GameRom(variantId)
			?? throw new InvalidDataException("The layout has no game ROM."));
		byte[]? sound = bundle.SoundRom() is { } rom ? RomImage.Decode(rom) : null;
		var profile = ReadProfile(bundle.ProfileJsonFor(variantId))
			?? throw new InvalidDataException("The layout's profile.json has no mpu4 section.");
		// The digest is compared ignoring case, so upper- and lower-case hex both match. A
		// mismatch rejects the layout rather than applying a profile to another program.
		if (!string.Equals(profile.ProgramRomSha1, Mpu4Profile.Sha1(program), StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("The layout's MPU4 profile was made for a different program ROM.");
		var set = new Mpu4BoardSet(bundle.Manifest.Name, profile, program, sound)
		{
			MeterReadings = bundle.OtherEntries.TryGetValue("meters.json", out var meters) ? Mpu4MeterReadings.Parse(meters) : null,
			Battery = bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var battery) && battery.Length == 2048 ? battery : null,
			Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)),
		};
		// Resolve takes the built set, so it can only run after construction. A null result keeps
		// the default fitment.
		if (DeviceCatalogues.Resolve(bundle.Manifest, set) is { } fitment)
			set.Fitment = fitment;
		return set;
	}

	/// <summary>A board from a program ROM alone - an MPU4 .GAM with no layout archive: the profile comes from the profile generator, and the
	/// sound ROMs are those the set's files name.</summary>
	public static Mpu4BoardSet FromGam(string gamPath)
	{
		var files = Mpu4SetFiles.Find(gamPath);
		byte[] program = files.LoadProgram();
		// Sound ROMs are joined in the order SoundPaths lists them. With no paths the result is
		// null, not empty, so HasSoundRom is false.
		byte[]? sound = files.SoundPaths.Count == 0 ? null :
			files.SoundPaths.SelectMany(RomImage.Load).ToArray();
		byte[]? characteriser = files.CharacteriserPath is null ? null : File.ReadAllBytes(files.CharacteriserPath);
		var profile = Mpu4ProfileGenerator.WithLayout(
			Mpu4ProfileGenerator.Generate(program, characteriser, files.Gam.Text, files.LayoutCharacteriser, files.LayoutReelRecords), files);
		return new Mpu4BoardSet(files.Title, profile, program, sound)
		{
			Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1, MoneyVariantOf(profile)),
		};
	}

	/// <summary>A board from a bare program ROM - an .MPU4 with no .GAM: the profile comes from the profile generator, and there is no sound ROM.</summary>
	public static Mpu4BoardSet FromImage(string romPath)
	{
		var files = Mpu4SetFiles.ForImage(romPath);
		byte[] program = files.LoadProgram();
		var profile = Mpu4ProfileGenerator.Generate(program, null, files.Gam.Text, null, 0);
		// A bare image never has a sound ROM. If the program still writes to the sampled-sound
		// card, the profile is marked as having sampled sound, and its provenance records why.
		if (!profile.SampledSound && Mpu4ProfileGenerator.DrivesSoundCard(program))
			profile = profile with
			{
				SampledSound = true,
				Provenance = $"{profile.Provenance}; sampled-sound card fitted with no sound ROM: " +
					"the program stores to the card's PIA ($0882 or $0883)",
			};
		return new Mpu4BoardSet(files.Title, profile, program, null)
		{
			Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1, MoneyVariantOf(profile)),
		};
	}

	/// <summary>The MPU4 profile out of a layout's profile.json - null when there is none.</summary>
	public static Mpu4Profile? ReadProfile(string? profileJson)
	{
		// Null, empty or whitespace JSON is treated like JSON with no mpu4 section.
		if (string.IsNullOrWhiteSpace(profileJson))
			return null;
		try
		{
			using JsonDocument json = JsonDocument.Parse(profileJson);
			// A root that is not an object, or an mpu4 entry that is not an object, gives null
			// rather than an error. Any JsonException thrown in this block surfaces as
			// InvalidDataException.
			return json.RootElement.ValueKind == JsonValueKind.Object &&
				json.RootElement.TryGetProperty("mpu4", out var block) && block.ValueKind == JsonValueKind.Object
					? Mpu4Profile.Parse(block.GetRawText())
					: null;
		}
		catch (JsonException ex)
		{
			throw new InvalidDataException($"The layout's profile.json has a malformed mpu4 section: {ex.Message}", ex);
		}
	}

	/// <summary>A profile.json body for a board - the mpu4 section, under the given name, with the known money for the program.</summary>
	public static string ProfileJson(Mpu4Profile profile, string name)
	{
		ArgumentNullException.ThrowIfNull(profile);
		return ProfileSections.Write(BoardKey, name, profile.ToJson(), KnownMoney.Find(BoardKey, profile.ProgramRomSha1, MoneyVariantOf(profile)));
	}

	/// <summary>The board as the core frontend runs it.</summary>
	public IBoard CreateBoard() => CreateMpu4Board();

	/// <param name="audio">Whether sound is rendered.</param>
	/// <param name="battery">The battery-backed RAM to start from, 2 KB; null
	/// leaves the <see cref="Battery"/> the layout read.</param> <param name="sampleRate">The output sample rate.</param>
	public Mpu4Board CreateMpu4Board(bool audio = true, byte[]? battery = null, int sampleRate = 48000)
	{
		// An explicit battery wins over the layout's. With neither, the configuration gets null.
		var board = new Mpu4Board(Profile.ToConfiguration(_program, _sound, battery ?? Battery) with
		{
			Audio = audio,
			SampleRate = sampleRate,
			Fitment = Fitment,
		});
		// Switches are set on the constructed board, so this must follow construction.
		Profile.ApplySwitches(board);
		return board;
	}
}
