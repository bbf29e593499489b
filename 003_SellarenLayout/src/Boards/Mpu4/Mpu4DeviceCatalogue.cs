using System.Globalization;
using System.IO;
using Sellaren.Core.Boards.Mpu4;
using Sellaren.Core.Boards.Mpu4.Binding;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.Lamps;
using Sellaren.Core.Devices.Reels;
using Sellaren.Core.Devices.SegmentDisplays;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.Mpu4;

/// <summary>
/// One value of the <c>coinMech</c> setting: a pattern the card's mux table
/// can carry, and how to name and value it.
/// </summary>
/// <param name="Pence">The pattern's key in the library's coin maps.</param>
/// <param name="Aux2">The AUX2 byte that makes it.</param>
/// <param name="Coin">
/// Its currency. Absent, <see cref="Mpu4Panel"/> supplies it from the
/// pattern's pence; a mech of another currency names its own.
/// </param>
public readonly record struct Mpu4CoinPattern(int Pence, byte Aux2,
	CoinDenomination? Coin = null)
{
	/// <summary>
	/// Its currency: <see cref="Coin"/>, or the panel's when the
	/// mech did not name one.
	/// </summary>
	public CoinDenomination? Denomination => Coin ?? Mpu4Panel.Denomination(Pence);

	/// <summary>
	/// The value as its key shows it.
	/// </summary>
	public string Label => Coin is { } coin ? CoinDenominations.Label(coin)
		: Mpu4Panel.CoinLabel(Pence);
}

/// <summary>
/// The MPU4 cabinet <see cref="IDeviceCatalogue"/>.
///
/// <para>
/// The MPU4 is not separable hardware. It is a set of <c>DeviceKind</c>s
/// soldered into the card, and the c# library already knows how they fit:
/// <see cref="Mpu4Fitment.Default"/> builds the carried devices for an MPU4
/// configuration, and a <see cref="DeviceSpec"/> is an ordinary c# value
/// accepted anywhere. So this catalogue does not invent devices. It advertises
/// the ones the card carries, proposes that canonical fitment, and round-trips
/// one each to and from the c# type the card actually uses.
/// </para>
/// </summary>
public sealed class Mpu4DeviceCatalogue : IDeviceCatalogue
{
	/// <summary>The one catalogue every board shares.</summary>
	public static Mpu4DeviceCatalogue Instance { get; } = new();
	/// <summary>
	/// The constructor is private, so Instance is the only catalogue.
	/// </summary>
	Mpu4DeviceCatalogue()
	{
	}
	/// <inheritdoc/>
	public string Board => "mpu4";
	/// <summary>What the card solders in, in the library's own order.</summary>
	static readonly DeviceKind[] CarriedKinds =
		[DeviceKind.Reel, DeviceKind.Hopper, DeviceKind.CoinMech, DeviceKind.Lamps, DeviceKind.SegmentDisplay];

	/// <inheritdoc/>
	public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;
	/// <inheritdoc/>
	public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
	{
		DeviceKind.Reel => ["coilPort"],
		DeviceKind.Hopper => ["parallel"],
		// A mech is read through AUX2, one line per coin pattern.
		DeviceKind.CoinMech => ["parallelLines"],
		DeviceKind.Lamps => ["strobed"],
		DeviceKind.SegmentDisplay => ["muxedDigits"],
		_ => [],
	};
	/// <inheritdoc/>
	public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
	{
		// An interface the kind does not offer yields no points rather than an error.
		if (!Interfaces(kind).Contains(iface))
		{
			return [];
		}

		// Only carried kinds reach this point, because Interfaces returns an empty list for any
		// other kind. So the final arm serves the LED display alone.
		return kind switch
		{
			DeviceKind.Reel =>
			[
				.. Mpu4Connections.ReelCoils.Select((p, i) => new ConnectionPoint(
					"coils", p, ConnectionDirection.Output, CoilDescription(i))),
				.. Mpu4Connections.ReelOptos.Select((p, i) => new ConnectionPoint(
					"index", p, ConnectionDirection.Input, OptoDescription(i))),
			],
			DeviceKind.Hopper =>
			[
				new("motor", "meterLine5", ConnectionDirection.Output, "Meter line 5 (IC7 PB4)"),
				new("motor", "triac1", ConnectionDirection.Output, "Triac 1 (IC8 PB0)"),
				new("motor", "ic4.cb2", ConnectionDirection.Output, "IC4 CB2 (switch-matrix hopper)"),
				new("motor", "meterLine7", ConnectionDirection.Output, "Meter line 7 (IC7 PB6, switch-matrix hopper)"),
				new("opto", "duart.ip4", ConnectionDirection.Input, "DUART input IP4"),
				new("test", "duart.op3", ConnectionDirection.Output, "DUART output OP3, inverts the opto"),
				new("test", "triac3", ConnectionDirection.Output, "Triac 3 (IC8 PB2), inverts the opto on type 3 cards"),
				// Or any of the 64 switch-matrix inputs.
				.. Enumerable.Range(0, 64).Select(input => new ConnectionPoint(
					"opto", Mpu4Connections.SwitchPoint(input), ConnectionDirection.Output,
					string.Create(CultureInfo.InvariantCulture,
						$"Switch input {input} (column {input / 8} bit {input % 8}), closed while the beam is clear"))),
			],
			DeviceKind.CoinMech =>
			[
				// One point per AUX2 bit.
				.. Enumerable.Range(0, 8).Select(bit => new ConnectionPoint(
					"lines", Mpu4Connections.Aux2Point((byte)(1 << bit)), ConnectionDirection.Input, $"AUX2 bit {bit}")),
			],
			DeviceKind.Lamps =>
			[
				new("low", "ic3.pa", ConnectionDirection.Output, "IC3 port A, lamps 0 to 63"),
				new("high", "ic3.pb", ConnectionDirection.Output, "IC3 port B, lamps 64 to 127"),
				new("extender", "ic5.pa.large", ConnectionDirection.Output, "IC5 port A through a large extender card, lamps 128 to 255"),
				new("sense", "ic5.pa6.sense", ConnectionDirection.Input, "IC5 PA6, large extender card A's lamp sense"),
			],
			_ =>
			[
				new ConnectionPoint("data", "ic4.pa", ConnectionDirection.Output, "IC4 port A, the LED segments"),
			],
		};
	}
	/// <inheritdoc/>
	public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set)
		=> ToJson(DefaultSpecs(set).First(kind) ?? GenericSpec(kind));
	/// <inheritdoc/>
	public CabinetFitment DefaultFitment(IBoardSet set)
		 => new([.. DefaultSpecs(set).Devices.Select(ToJson)]);
	/// <summary>
	/// The MPU4's default fitment as c# devices, fitted to <paramref name="set"/>.
	/// </summary>
	public BoardFitment DefaultSpecs(IBoardSet set)
	{
		// Only an MPU4 board set has a profile to build the defaults from.
		if (set is Mpu4BoardSet mpu4)
		{
			return DefaultSpecs(mpu4.Profile);
		}

		// A board set without an MPU4 profile gets the library's own defaults
		// and the default coin mech.
		var defaults = Mpu4Fitment.Default(new Mpu4Configuration { ProgramRom = new byte[1] });
		// The default coin mech is appended after the library's own devices.
		return new BoardFitment([.. new List<DeviceSpec>(defaults.Devices) { CoinMech(null) }]);
	}
	/// <summary>
	/// The default fitment for a cabinet's profile: the library's own default
	/// for an MPU4 configuration built from it, plus the profile's coin mech.
	/// </summary>
	public BoardFitment DefaultSpecs(Mpu4Profile profile)
	{
		ArgumentNullException.ThrowIfNull(profile);

		var devices = new List<DeviceSpec>(Mpu4Fitment.Default(new Mpu4Configuration
		{
			ProgramRom = new byte[1],
			Reels = profile.Reels,
			ReelMux = profile.ReelMuxMode,
			ReelIndexStart = profile.ReelIndexStart,
			ReelIndexEnd = profile.ReelIndexEnd,
			ReelIndexWindows = profile.ReelWindows,
			DuartHopper = profile.DuartHopper,
			HopperMotor = profile.HopperMotorLine,
			HopperTestLine = profile.HopperTestLine,
			HopperOptoSwitch = profile.HopperOptoInput,
			HopperCoinPence = profile.HopperPence,
			LampExtender = profile.LampExtenderCard,
		}).Devices);
		// The profile's coin mech goes after the library's devices, as in the profile-less
		// default.
		devices.Add(CoinMech(profile.CoinMech));
		return new BoardFitment(devices);
	}
	/// <inheritdoc/>
	public FitmentIssue? Validate(DeviceFitment device)
	{
		ArgumentNullException.ThrowIfNull(device);

		// The kind is checked before the interface, so an uncarried kind gets its own message
		// rather than an interface one.
		if (!CarriedKinds.Contains(device.Kind))
		{
			return new(device.Id, $"An MPU4 cabinet cannot carry a {device.Kind}.");
		}
		if (!Interfaces(device.Kind).Contains(device.Interface))
		{
			return new(device.Id, $"The MPU4 has no '{device.Interface}' interface for a {device.Kind}.");
		}

		var connection = device.ToConnection();
		var catalogued = Points(device.Kind, device.Interface);
		foreach (var (role, point) in connection.Points)
		{
			// A coin mech's every role is `lines.<pence>` on an AUX2 pattern.
			if (device.Kind == DeviceKind.CoinMech)
			{
				// Coin mech roles are checked only for the "lines." prefix and a parseable AUX2
				// pattern, not against the per-bit catalogue points. So a pattern with several
				// bits set also passes.
				if (role.StartsWith("lines.", StringComparison.Ordinal)
					&& Mpu4Connections.TryParseAux2(point, out _))
				{
					continue;
				}

				return new(device.Id, $"'{role}' must name an AUX2 pattern such as aux2:0x80.");
			}

			// "optoIdleHigh" is accepted with any point. Every other role must match a catalogued
			// role and point name exactly.
			var named = role == "optoIdleHigh"
				|| catalogued.Any(p => p.Role == role && p.Name == point);
			if (!named)
			{
				return new(device.Id, $"The MPU4 has no '{point}' for the {role}.");
			}
		}

		// Null means every role names a point the card has.
		return null;
	}
	/// <inheritdoc/>
	/// <exception cref="InvalidDataException">A device the c# layer rejects.</exception>
	public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
	{
		ArgumentNullException.ThrowIfNull(fitment);

		// Defaults come from the board set, so a set without an MPU4 profile resolves against the
		// library's own defaults.
		return ResolveWith(fitment, DefaultSpecs(set));
	}
	/// <summary>
	/// A cabinet's fitment as the c# types, fitted to its profile.
	/// </summary>
	public CabinetFitment DefaultFitment(Mpu4Profile profile)
		=> new([.. DefaultSpecs(profile).Devices.Select(ToJson)]);
	/// <summary>
	/// <see cref="Resolve(Sellaren.Layout.Devices.CabinetFitment,Sellaren.Layout.Bundles.IBoardSet)"/>
	/// for a cabinet's own profile.
	/// </summary>
	/// <exception cref="InvalidDataException">A device the c# layer rejects.</exception>
	public BoardFitment Resolve(CabinetFitment fitment, Mpu4Profile profile)
	{
		ArgumentNullException.ThrowIfNull(fitment);

		return ResolveWith(fitment, DefaultSpecs(profile));
	}
	/// <exception cref="InvalidDataException">A device the c# layer rejects.</exception>
	static BoardFitment ResolveWith(CabinetFitment fitment, BoardFitment defaults)
	{
		// The card owns its own timing, so every device in a fitment shares it.
		var timing = Mpu4Fitment.Timing;
		var specs = new List<DeviceSpec>();
		foreach (var device in fitment.Devices)
		{
			// The first invalid device aborts the whole resolve, so no partial fitment is ever
			// returned.
			var issue = Instance.Validate(device);
			if (issue is not null)
			{
				throw new InvalidDataException($"{issue.DeviceId}: {issue.Message}");
			}

			// Settings missing from the stored form are filled from the first default device of
			// the same kind, or from the generic spec. GenericSpec cannot throw here, because
			// Validate has already rejected kinds the card does not carry.
			var fallback = defaults.First(device.Kind) ?? GenericSpec(device.Kind);
			var connection = device.ToConnection();
			object settings = device.Kind switch
			{
				DeviceKind.Reel => DeviceSettingsJson.ReadReel(device.Settings, fallback.SettingsAs<ReelSettings>()),
				DeviceKind.Hopper => DeviceSettingsJson.ReadHopper(device.Settings, fallback.SettingsAs<HopperSettings>(), timing),
				DeviceKind.CoinMech => WireCoins(device,
					DeviceSettingsJson.ReadCoinMech(device.Settings, fallback.SettingsAs<CoinMechSettings>(), timing), connection),
				DeviceKind.Lamps => DeviceSettingsJson.ReadLampBank(device.Settings, fallback.SettingsAs<LampBankSettings>()),
				_ => DeviceSettingsJson.ReadSegmentDisplay(device.Settings, fallback.SettingsAs<SegmentDisplaySettings>()),
			};

			specs.Add(new DeviceSpec(device.Id, device.Kind, settings, connection));
		}

		return new(specs);
	}
	/// <summary>
	/// Every slot from 5 up gets the Reel F description.
	/// </summary>
	static string CoilDescription(int slot) => slot switch
	{
		0 => "Reel A coils, IC6 PB0-3",
		1 => "Reel B coils, IC6 PB4-7",
		2 => "Reel C coils, IC7 PA0-3",
		3 => "Reel D coils, IC7 PA4-7",
		4 => "Reel E coils, on the meter lines (five- and six-reel cabinets)",
		_ => "Reel F coils, meter lines 5-8 (six-reel cabinets)",
	};
	/// <summary>
	/// Reels 0 to 3 map to IC4 PB6 down to PB3 (reel 2 is PB4). Reel 4 and above are named by
	/// letter from 'A', so reel 4 is E.
	/// </summary>
	static string OptoDescription(int reel) => reel < 4
		? $"IC4 PB{6 - reel}"
			 + " (PB3 through a reel multiplexer)"
		: $"Reel {(char)('A' + reel)} opto, IC4 PB3 through a reel multiplexer";
	/// <summary>
	/// The coin mech as the library stores it: the named mech's coin
	/// patterns, each as its pence and AUX2 byte.
	/// </summary>
	static DeviceSpec CoinMech(string? mech) => Mpu4Fitment.CoinMech(
		Mpu4CoinMechs.Patterns(mech).Select(p => (p.Pence, p.Aux2)),
		mech == "parallel");
	static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
	{
		DeviceKind.Reel => Mpu4Fitment.Reel(0, 1, 3),
		DeviceKind.Hopper => Mpu4Fitment.Hopper(default(Mpu4HopperMotor), default(Mpu4HopperTestLine)),
		DeviceKind.CoinMech => CoinMech(null),
		DeviceKind.Lamps => Mpu4Fitment.Lamps(),
		DeviceKind.SegmentDisplay => Mpu4Fitment.Leds(),
		_ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The MPU4 does not carry this kind."),
	};
	/// <summary>
	/// Puts each coin on its AUX2 line: the connection's
	/// <c>lines.&lt;pence&gt;</c> pattern, or else the channel's own AUX2
	/// line. A coin with neither is a read failure.
	/// </summary>
	/// <exception cref="InvalidDataException">A coin with no AUX2 line.</exception>
	static CoinMechSettings WireCoins(DeviceFitment device, CoinMechSettings settings,
		DeviceConnection connection)
	{
		var channels = new List<CoinChannel>();
		foreach (var channel in settings.Channels)
		{
			// The key is built with the invariant culture, so it matches the "lines.<pence>" role
			// whatever the current culture is.
			var point = $"lines."
				 + channel.Pence.ToString(CultureInfo.InvariantCulture);
			// A pattern stored on the connection wins over any line the channel already carries.
			// For example, a 20p channel whose "lines.20" point is aux2:0x40 gets PortBit(2,
			// 0x40), whatever its settings said.
			if (Mpu4Connections.TryParseAux2(connection.Point(point), out var aux2))
			{
				channels.Add(channel with { Line = new PortBit(2, aux2) });
				continue;
			}
			// With no connection pattern, the channel keeps its own line only if it is on port 2
			// and has at least one bit set. Anything else has no AUX2 line and is rejected below.
			if (channel.Line is { Port: 2, Mask: not 0 })
			{
				channels.Add(channel);
				continue;
			}

			// This throw escapes ResolveWith too, so one unwired coin fails the entire fitment.
			throw new InvalidDataException($"{device.Id}: the {channel.Pence}p coin has no AUX2 line.");
		}

		// Channels keep their original order. Only Channels is replaced and every other setting is
		// carried over.
		return settings with { Channels = channels };
	}
	static DeviceFitment ToJson(DeviceSpec spec)
	{
		// This uses the same card timing that ResolveWith reads with, so writing a spec and then
		// reading it back gives the same timing values.
		var timing = Mpu4Fitment.Timing;
		var settings = spec.Kind switch
		{
			DeviceKind.Reel => DeviceSettingsJson.WriteReel(spec.SettingsAs<ReelSettings>()),
			DeviceKind.Hopper => DeviceSettingsJson.WriteHopper(spec.SettingsAs<HopperSettings>(), timing),
			DeviceKind.CoinMech => DeviceSettingsJson.WriteCoinMech(spec.SettingsAs<CoinMechSettings>(), timing),
			DeviceKind.Lamps => DeviceSettingsJson.WriteLampBank(spec.SettingsAs<LampBankSettings>()),
			_ => DeviceSettingsJson.WriteSegmentDisplay(spec.SettingsAs<SegmentDisplaySettings>()),
		};
		return DeviceFitment.Create(spec.Id, spec.Kind, settings, spec.Connection);
	}
}
