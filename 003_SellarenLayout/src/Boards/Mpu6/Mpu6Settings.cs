using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Sellaren.Core.Boards.Mpu6;
using Sellaren.Core.Chips.CcTalk;

namespace Sellaren.Layout.Boards.Mpu6;

/// <summary>A button held from a moment, for a while, on the <i>other</i> 4E (an INIT or CLEAR pin).</summary>
public readonly record struct Mpu6ScheduledPress(int Mux, int Bit, long StartMs, long HoldMs)
{
	/// <summary>Parse the <c>&lt;mux&gt;:&lt;bit&gt;@&lt;startMs&gt;+&lt;holdMs&gt;</c> form a first-boot press takes.</summary>
	public static Mpu6ScheduledPress Parse(string text)
	{
		ArgumentNullException.ThrowIfNull(text);
		// Example: "3:5@2000+500" gives Mux 3, Bit 5, StartMs 2000, HoldMs 500. A second '@', ':'
		// or '+' makes a part count other than 2 and throws FormatException below.
		var parts = text.Split('@');
		var pin = parts[0].Split(':');
		var timing = parts.Length == 2 ? parts[1].Split('+') : Array.Empty<string>();
		if (pin.Length != 2 || timing.Length != 2)
			throw new FormatException($"'{text}' is not a press in the form mux:bit@startMs+holdMs.");
		// Bad or too-large numbers throw FormatException or OverflowException, which
		// Mpu6Settings.Parse turns into InvalidDataException; a leading minus sign is accepted.
		return new Mpu6ScheduledPress(
			int.Parse(pin[0], CultureInfo.InvariantCulture),
			int.Parse(pin[1], CultureInfo.InvariantCulture),
			long.Parse(timing[0], CultureInfo.InvariantCulture),
			long.Parse(timing[1], CultureInfo.InvariantCulture));
	}
}

/// <summary>
/// Everything one game layout says about how the 4E, its reels and its money chips are set up —
/// read from the <c>profile.json</c> the Python tooling <i>measured</i> off its Interface2 dump,
/// and the ROM name, which lives on <c>manifest.json</c> beside it so one folder is all a layout
/// ships.
/// <para>Factual, not opinionated: <b>the emulator</b> keeps its own opinions about what an
/// unbooked board should answer. A fresh Polo layout — which books neither the CoinCollection nor
/// the CoinCredit style, so its profile's <c>money</c> is its cabinet-switch shape instead —
/// carries no <c>ccTalk</c> section and no chips of its own.</para>
/// </summary>
public sealed record Mpu6Settings
{
	/// <summary>The ROM the layout plays — the configured game now it is also the booted one.</summary>
	public string? RomName { get; init; }

	/// <summary>The manifest <c>modelName</c>, which keys the presets and the runtime profile.</summary>
	public string? ModelName { get; init; }

	/// <summary>The one byte-cell holding the 4E-side machine number.</summary>
	public string? MachineIdCell { get; init; }

	/// <summary>The one byte-cell holding the cabinet-side machine number.</summary>
	public string? CabinetIdCell { get; init; }

	/// <summary>The Barbus board types the ROM's probe loop tolerates absent.</summary>
	public IReadOnlyList<int> BarbusProbeTypes { get; init; } = Array.Empty<int>();

	/// <summary>The ccTalk manufacturer, e.g. <c>CCLONE</c>.</summary>
	public string? CcTalkManufacturer { get; init; }

	/// <summary>The hopper's emulated type.</summary>
	public CcTalkHopperType HopperType { get; init; } = CcTalkHopperType.LargePayout;

	/// <summary>Whether the hopper pays out a single coin at a time.</summary>
	public bool HopperSingleCoin { get; init; } = true;

	/// <summary>The <c>0x4500</c> ring's mask, the Barbus reel-link SWITCH.</summary>
	public uint? ReelLinks { get; init; }

	/// <summary>The <c>0x09C0</c> debounce slots' mask, the key switches.</summary>
	public ushort? Keys { get; init; }

	/// <summary>The buttons booting the attract loop presses once, before handing the 4E the pins.</summary>
	public IReadOnlyList<Mpu6ScheduledPress> FirstBootPresses { get; init; } = Array.Empty<Mpu6ScheduledPress>();

	/// <summary>
	/// The autoplay bindings — null when the profile carries no <c>autoplay</c> section.
	/// </summary>
	public Mpu6AutoplayMap? Autoplay { get; init; }

	/// <summary>The credit counter's bytes.</summary>
	public IReadOnlyList<Mpu6RamCell> MoneyCredit { get; init; } = Array.Empty<Mpu6RamCell>();

	/// <summary>The bank's bytes.</summary>
	public IReadOnlyList<Mpu6RamCell> MoneyBank { get; init; } = Array.Empty<Mpu6RamCell>();

	/// <summary>The ccTalk bus these measurements add up to.</summary>
	public CcTalkBusConfiguration CcTalk() => new()
	{
		CoinMech = new CcTalkCoinMechConfiguration { Manufacturer = CcTalkManufacturer },
		Hopper1 = new CcTalkHopperConfiguration { Type = HopperType, Manufacturer = CcTalkManufacturer,
			SingleCoinMode = HopperSingleCoin },
		// hopper 2's serial the Python tooling's named keyword default records
		Hopper2 = new CcTalkHopperConfiguration { Type = HopperType, Address = 4, SerialNumber = 1_184_068,
			Manufacturer = CcTalkManufacturer, SingleCoinMode = HopperSingleCoin },
		NoteValidator = new CcTalkNoteValidatorConfiguration { Manufacturer = CcTalkManufacturer },
	};

	/// <summary>
	/// Parse a layout's <c>profile.json</c> source text. No text means there is no profile to read,
	/// which is not an error — the emulator carries its own cabinet opinions.
	/// </summary>
	/// <exception cref="InvalidDataException">The text is malformed or has the wrong shape.</exception>
	public static Mpu6Settings Parse(string? profileJson)
	{
		// Null, empty or whitespace text gives all defaults, including null RomName and ModelName.
		if (string.IsNullOrWhiteSpace(profileJson)) return new Mpu6Settings();
		// Only the listed types are wrapped: GetProperty on a missing key throws
		// KeyNotFoundException, GetInt32 on a non-number InvalidOperationException, and the
		// checked ushort cast OverflowException. Any other exception escapes unwrapped.
		try
		{
			using var document = JsonDocument.Parse(profileJson);
			var root = document.RootElement;
			// Valid JSON that is not an object, such as an array, also falls back to defaults
			// instead of throwing, and no names are read.
			if (root.ValueKind != JsonValueKind.Object) return new Mpu6Settings();
			// no mpu6 section, no measurements — a fresh Polo layout carries none, and the emulator
			// then keeps its own defaults; only a ROM or model name still applies
			var settings = root.TryGetProperty("mpu6", out var e) && e.ValueKind == JsonValueKind.Object
				? FromElement(e)
				: new Mpu6Settings();
			// Both names come from the root, outside the mpu6 section, and override whatever
			// FromElement set; a missing or non-string name becomes null.
			return settings with { RomName = String(root, "name"), ModelName = String(root, "modelName") };
		}
		catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException
			or KeyNotFoundException or OverflowException)
		{
			// a half-written profile aborts Python's import the same way — parse it here, so the
			// stack names the missing member rather than a deep Launch() frame
			throw new InvalidDataException($"The layout's profile.json has a malformed mpu6 section: {e.Message}", e);
		}
	}

	static Mpu6Settings FromElement(JsonElement e)
	{
		// These start values match the property defaults, so a missing ccTalk section gives the
		// same hopper as new Mpu6Settings().
		var hopperType = CcTalkHopperType.LargePayout;
		var singleCoin = true;
		string? manufacturer = null;
		if (e.TryGetProperty("ccTalk", out var cc) && cc.ValueKind == JsonValueKind.Object)
		{
			manufacturer = String(cc, "manufacturer");
			// The match ignores case, and an unknown name silently keeps LargePayout.
			// Enum.TryParse also accepts numeric text, even a number with no named member.
			if (String(cc, "hopperType") is { } type && Enum.TryParse<CcTalkHopperType>(type, true, out var parsed))
				hopperType = parsed;
			// only a real boolean overrides the default — bool.TryParse would also read a string,
			// quietly disagreeing with the tooling's `is True` check
			if (cc.TryGetProperty("hopperSingleCoin", out var single)
				&& single.ValueKind is JsonValueKind.True or JsonValueKind.False)
				singleCoin = single.GetBoolean();
		}
		var probeTypes = new List<int>();
		// A non-integer element throws and surfaces as InvalidDataException.
		if (e.TryGetProperty("barbusProbeTypes", out var types) && types.ValueKind == JsonValueKind.Array)
			foreach (var t in types.EnumerateArray()) probeTypes.Add(t.GetInt32());
		// both nullable: 0 says the mask is empty, null that it was never measured
		uint? ring = String(e, "reelLinks") is { } ringText ? ParseHex(ringText) : null;
		// Hex with or without 0x. A value above 0xFFFF, such as 0x10000, throws OverflowException
		// instead of being truncated.
		ushort? keys = String(e, "keys") is { } keysText ? checked((ushort)ParseHex(keysText)) : null;
		var presses = new List<Mpu6ScheduledPress>();
		if (e.TryGetProperty("firstBootPresses", out var firstBoot) && firstBoot.ValueKind == JsonValueKind.Array)
			foreach (var p in firstBoot.EnumerateArray())
				presses.Add(Mpu6ScheduledPress.Parse(p.GetString() ?? ""));
		// Stays null unless autoplay is an object, so an absent section stays distinct from empty
		// bindings.
		Mpu6AutoplayMap? bindings = null;
		if (e.TryGetProperty("autoplay", out var autoplay) && autoplay.ValueKind == JsonValueKind.Object)
			bindings = ParseAutoplay(autoplay);
		var creditCells = new List<Mpu6RamCell>();
		var bankCells = new List<Mpu6RamCell>();
		// A missing or non-object money section leaves both lists empty.
		if (e.TryGetProperty("money", out var money) && money.ValueKind == JsonValueKind.Object)
		{
			creditCells = Cells(money, "credit");
			bankCells = Cells(money, "bank");
		}
		return new Mpu6Settings
		{
			MachineIdCell = String(e, "machineIdCell"),
			CabinetIdCell = String(e, "cabinetIdCell"),
			BarbusProbeTypes = probeTypes,
			CcTalkManufacturer = manufacturer,
			HopperType = hopperType,
			HopperSingleCoin = singleCoin,
			ReelLinks = ring,
			Keys = keys,
			FirstBootPresses = presses,
			Autoplay = bindings,
			MoneyCredit = creditCells,
			MoneyBank = bankCells,
		};
	}

	static Mpu6AutoplayMap ParseAutoplay(JsonElement a)
	{
		// Every coin needs a numeric code and pence; a missing one throws KeyNotFoundException.
		var coins = new List<(int, int)>();
		// each takeable's coin is its own emulated byte (memory.py Mpu6Autoplay); a round's cost is
		// the one pricePence they share, carried as its own key
		if (a.TryGetProperty("coins", out var list) && list.ValueKind == JsonValueKind.Array)
			foreach (var c in list.EnumerateArray())
				coins.Add((c.GetProperty("code").GetInt32(), c.GetProperty("pence").GetInt32()));
		// pricePence and start are required in the same way. collect is optional, and any
		// non-number value for it becomes null.
		return new Mpu6AutoplayMap
		{
			Credit = Cells(a, "credit"),
			Bank = Cells(a, "bank"),
			Coins = coins,
			PriceOfPlayPence = a.GetProperty("pricePence").GetInt32(),
			Start = a.GetProperty("start").GetInt32(),
			Holds = Ints(a, "holds"),
			OtherButtons = Ints(a, "otherButtons"),
			Collect = a.TryGetProperty("collect", out var collect) && collect.ValueKind == JsonValueKind.Number
				? collect.GetInt32() : null,
		};
	}

	static List<Mpu6RamCell> Cells(JsonElement parent, string name)
	{
		var cells = new List<Mpu6RamCell>();
		// A missing or non-array member gives an empty list. Each entry must be a string or null,
		// and null is passed on as empty text.
		if (parent.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array)
			foreach (var cell in list.EnumerateArray())
				cells.Add(Mpu6RamCell.Parse(cell.GetString() ?? ""));
		return cells;
	}

	static List<int> Ints(JsonElement parent, string name)
	{
		var values = new List<int>();
		if (parent.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array)
			foreach (var v in list.EnumerateArray()) values.Add(v.GetInt32());
		return values;
	}

	/// <summary>
	/// A present value of any other JSON kind reads as null, the same as absent, so a numeric
	/// "keys": 255 counts as never measured.
	/// </summary>
	static string? String(JsonElement parent, string name)
		=> parent.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

	// hex text, with or without a 0x prefix
	static uint ParseHex(string text)
		=> uint.Parse(text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text[2..] : text,
			NumberStyles.HexNumber, CultureInfo.InvariantCulture);
}
