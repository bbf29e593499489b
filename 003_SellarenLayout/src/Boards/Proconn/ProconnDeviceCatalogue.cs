using Sellaren.Core.Boards.Proconn;
using Sellaren.Core.Boards.Proconn.Binding;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.Proconn;

/// <summary>
/// What can sit on the pin headers of a PROCONN cabinet, and on which ports.
/// </summary>
/// <remarks>
/// The player's buttons do not involve the pin headers, so they are bound
/// by <see cref="ProconnFmlBinding"/> rather than here.
/// </remarks>
public sealed class ProconnDeviceCatalogue : IDeviceCatalogue
{
	/// <summary>The shared, stateless catalogue.</summary>
	public static ProconnDeviceCatalogue Instance { get; } = new();

	/// <summary>
	/// Only the shared Instance exists; the catalogue holds no state, so one copy serves every
	/// board set.
	/// </summary>
	private ProconnDeviceCatalogue()
	{
	}

	/// <inheritdoc/>
	public string Board => "proconn";

	/// <summary>
	/// Interfaces and Points answer only for these kinds, and Points' fallback arm depends on this
	/// list.
	/// </summary>
	private static readonly DeviceKind[] CarriedKinds =
	[
		DeviceKind.Reel, DeviceKind.Hopper, DeviceKind.CoinMech, DeviceKind.Lamps, DeviceKind.SegmentDisplay, DeviceKind.DipBank,
	];

	/// <inheritdoc/>
	public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

	/// <inheritdoc/>
	public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
	{
		DeviceKind.Reel => ["coils"],
		DeviceKind.Hopper => ["parallel"],
		DeviceKind.CoinMech => ["parallelLines"],
		DeviceKind.Lamps => ["strobed"],
		DeviceKind.SegmentDisplay => ["muxedDigits"],
		DeviceKind.DipBank => ["dipBank"],
		_ => [],
	};

	/// <inheritdoc/>
	public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
	{
		// Unknown kinds and interface names that aren't the kind's own get no points. This guard
		// also means the fallback arm below is reached only by DotMatrix.
		if (!Interfaces(kind).Contains(iface))
		{
			// An empty list means nothing can be wired, not an error.
			return [];
		}

		// Reel i of the first four drives bits 7-2i and 6-2i (reel 1 on 7-6, reel 4 on 1-0). Opto
		// i of the first four is bit i+4, the fifth is bit 3 and the sixth is on PIO 2. The
		// hopper's motor and opto share the same port A points in opposite directions. Coin codes
		// in both tables appear once, and labels are hex, so code 82 reads $52.
		return kind switch
		{
			DeviceKind.Reel =>
			[
				.. ProconnConnections.ReelDrives.Select((p, i) => new ConnectionPoint("coils", p, ConnectionDirection.Output, i < 4 ? $"Reel {i + 1}: PIO 1 port B and PIO 2 port A bits {7 - (2 * i)}-{6 - (2 * i)}" : "Reel 5: the AY-3-8910's port B bits 5, 7, 4, 6")),
				.. ProconnConnections.ReelOptos.Select((p, i) => new ConnectionPoint("index", p, ConnectionDirection.Input, i == 5 ? "PIO 2 port B bit 0" : $"PIO 3 port A bit {(i < 4 ? i + 4 : 3)}")),
			],
			DeviceKind.Hopper =>
			[
				.. ProconnConnections.Pio4PortA.Select((p, i) => new ConnectionPoint("motor", p, ConnectionDirection.Output, "PIO 4 port A bit " + i)),
				.. ProconnConnections.Pio4PortA.Select((p, i) => new ConnectionPoint("opto", p, ConnectionDirection.Input, "PIO 4 port A bit " + i)),
			],
			DeviceKind.CoinMech =>
			[
				.. ProconnKnownRamMaps.Coins.Concat(ProconnKnownRamMaps.LineCoins).Select(c => c.Code).Distinct()
					.Select(code => new ConnectionPoint("lines", ProconnConnections.CoinPoint((byte)code), ConnectionDirection.Input, $"Code ${code:X2} on PIO 3 port B")),
			],
			DeviceKind.Lamps => [new ConnectionPoint("drives", "pio5", ConnectionDirection.Output, "PIO 5 ports A and B, sixteen lamps per strobe")],
			DeviceKind.DipBank => [],
			_ => [new ConnectionPoint("data", "pio4.pb", ConnectionDirection.Output, "PIO 4 port B, one digit per strobe")],
		};
	}

	/// <inheritdoc/>
	public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set)
	{
		// A DIP bank is not taken from the board spec, so interface and set play no part here.
		if (kind == DeviceKind.DipBank)
		{
			return DipBanks.Fitted("dip", 0);
		}

		// A set's fitment may lack the kind (the common board has no reels), so the generic spec
		// fills in. DipBank never gets here, which keeps GenericSpec from throwing.
		var spec = DefaultSpecs(set).First(kind) ?? GenericSpec(kind);
		return DeviceCatalogueSupport.ToJson(spec, ProconnFitment.Timing);
	}

	/// <inheritdoc/>
	public CabinetFitment DefaultFitment(IBoardSet set)
	{
		// Wired devices first, then the DIP banks, seeded from the set's switch byte.
		var devices = DefaultSpecs(set).Devices
			.Select(d => DeviceCatalogueSupport.ToJson(d, ProconnFitment.Timing))
			.Concat(DipBanks.Defaults(DipValues(set)));

		return new CabinetFitment(devices.ToArray());
	}

	/// <summary>
	/// Always one byte: the profile's Dip1 for a known set, otherwise a single zero byte.
	/// </summary>
	private static byte[] DipValues(IBoardSet set) =>
		set is ProconnBoardSet ps ? [(byte)ps.Profile.Dip1] : new byte[1];

	/// <inheritdoc/>
	public BoardFitment DefaultSpecs(IBoardSet set) => set is ProconnBoardSet board
		? DefaultSpecs(board.Profile)
		: // Nothing chosen yet: describe the shared board as carried, for the
		  // connections panel. No reels, because the common board carries
		  // none; a machine that needs them names a set, and DefaultSpecs
		  // picks them up then.
		  ProconnFitment.Default(new ProconnConfiguration
		  {
			  ProgramRom = new byte[1],
			  Coins = ProconnProfile.Coins(),
		  });

	/// <inheritdoc/>
	/// <remarks>
	/// The reels are taken from <paramref name="profile"/> rather than
	/// assumed: the common board carries none, and per-set machines bring
	/// their own tuning and topology.
	/// </remarks>
	public BoardFitment DefaultSpecs(ProconnProfile profile)
	{
		ArgumentNullException.ThrowIfNull(profile);
		// Every reel setting is copied from the profile so the defaults match that set's strips;
		// coins come from the profile's own table.
		return ProconnFitment.Default(new ProconnConfiguration
		{
			ProgramRom = new byte[1],
			Reels = profile.Reels,
			ReelHalfSteps = profile.ReelHalfSteps,
			ReelSteps = profile.ReelSteps,
			ReelIndexStart = profile.ReelIndexStart,
			ReelIndexEnd = profile.ReelIndexEnd,
			TwoWireReels = profile.TwoWireReels,
			ReelOptoInvertMask = profile.ReelOptoInvertMask,
			Coins = profile.CoinTable(),
		});
	}

	/// <inheritdoc/>
	public FitmentIssue? Validate(DeviceFitment device)
	{
		ArgumentNullException.ThrowIfNull(device);

		// lines.* roles are passed to the shared check through the predicate; their points are
		// checked for a coin code below.
		var issue = DeviceCatalogueSupport.Validate(this, device, "PROCONN", r => r.StartsWith("lines.", StringComparison.Ordinal));
		if (issue is not null)
		{
			return issue;
		}

		// A coin line is known by the code its wire carries, so each
		// lines.* point must name one.
		foreach (var (role, point) in device.ToConnection().Points)
		{
			// Only the first bad role is reported.
			if (role.StartsWith("lines.", StringComparison.Ordinal) && !ProconnConnections.TryParseCoin(point, out _))
			{
				return new FitmentIssue(device.Id, "'" + role + "' must name a coin code such as code52.");
			}
		}

		// Null means the device passed every check.
		return null;
	}

	/// <inheritdoc/>
	public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
	{
		ArgumentNullException.ThrowIfNull(fitment);

		// Built once and used as the source of settings a device leaves out.
		var baseline = DefaultSpecs(set);
		var specs = new List<DeviceSpec>();
		foreach (var device in fitment.Devices)
		{
			// One invalid device fails the whole fitment, and the message is prefixed with its id.
			if (Validate(device) is { } issue)
			{
				throw new System.IO.InvalidDataException(issue.DeviceId + ": " + issue.Message);
			}

			// DIP switches are configuration rather than a wired device, so
			// they resolve on their own.
			if (device.Kind == DeviceKind.DipBank)
			{
				specs.Add(DipBanks.Resolve(device));
				continue;
			}

			var connection = device.ToConnection();
			// The baseline may not carry this kind, so the generic spec stands in, as in Default.
			var settings = DeviceCatalogueSupport.ReadSettings(device, baseline.First(device.Kind) ?? GenericSpec(device.Kind), ProconnFitment.Timing);
			if (settings is CoinMechSettings coins)
			{
				// The machine counts inputs per line, so it has to know which
				// port bit each line is.
				settings = DeviceCatalogueSupport.WireCoins(device, coins, connection, CoinLine);
			}

			// Specs keep the order of the fitment's devices.
			specs.Add(new DeviceSpec(device.Id, device.Kind, settings, connection));
		}

		return new BoardFitment(specs);
	}

	// The coin code of a `lines.code<nn>` point, as a bit of port 0.
	private static PortBit? CoinLine(string point) =>
		ProconnConnections.TryParseCoin(point, out var code) ? new PortBit(0, code) : null;

	/// <summary>
	/// DipBank is deliberately not an arm here; callers route it away first, and anything else
	/// uncarried throws.
	/// </summary>
	private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
	{
		DeviceKind.Reel => ProconnFitment.Reel(index: 0, steps: 400, halfSteps: 398, indexStart: 2, indexEnd: 0),
		DeviceKind.Hopper => ProconnFitment.Hopper(100),
		DeviceKind.CoinMech => ProconnFitment.CoinMech(ProconnProfile.Coins()),
		DeviceKind.Lamps => ProconnFitment.Lamps(),
		DeviceKind.SegmentDisplay => ProconnFitment.Leds(),
		_ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The PROCONN board does not carry this kind."),
	};
}
