using System.Text.Json;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mps2;
using Sellaren.Core.Boards.Mps2.Binding;
using Sellaren.Core.Cpu.Tms99xx;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Import;
using Sellaren.Layout.Import.Fml;

namespace Sellaren.Layout.Boards.Mps2;

/// <summary>
/// A layout for a machine on the MPS2 board: its program ROM, its profile and the devices it is fitted with.
/// </summary>
public sealed class Mps2BoardSet : IBoardSet {
    public const string BoardKey = "mps2", ProfileKey = "mps2";
    private readonly byte[] _program;

    private Mps2BoardSet(string name, Mps2Profile profile, byte[] program) {
        Name = name;
        Profile = profile;
        _program = program;
        Fitment = Mps2DeviceCatalogue.Instance.DefaultSpecs(profile);
    }

    public string Board => BoardKey;
    public string Name { get; }
    public MoneyProfile? Money { get; init; }
    /// <summary>An MPS2 coin is a two-byte word at a ram-map address.</summary>
    public int MoneyCellBytes => 2;
    public Mps2Profile Profile { get; }

    /// <summary>The machine's fitment, seeded from its profile and replaced by its <c>board.json</c>'s.</summary>
    public BoardFitment Fitment { get; private set; }
    /// <summary>
    /// Returns a copy, so a caller that writes to the array cannot change the program later boards
    /// are built from.
    /// </summary>
    public byte[] ProgramRom => (byte[])_program.Clone();

    /// <summary>Loads a layout bundle's program ROM and profile.</summary>
    /// <param name="bundle">The bundle.</param>
    /// <param name="variantId">The variant whose ROM and profile to use; <c>null</c> for the manifest's base.</param>
    public static Mps2BoardSet Load(LayoutBundle bundle, string? variantId = null) {
        ArgumentNullException.ThrowIfNull(bundle);
        // The bundle's ROM is decoded before hashing, so the profile's hash has to be of the
        // decoded image.
        byte[] rom = RomImage.Decode(bundle.GameRom(variantId) ?? throw new InvalidDataException("The layout has no game ROM."));
        Mps2Profile profile = ReadProfile(bundle.ProfileJsonFor(variantId)) ?? throw new InvalidDataException("The layout's profile.json has no mps2 section.");
        // The hash is compared as hex text, ignoring case, so upper- and lower-case digests match.
        if (!string.Equals(profile.ProgramRomSha1, Mps2Profile.Sha1(rom), StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("The layout's MPS2 profile was made for a different program ROM.");
        }
        // The money settings come from the same profile.json as the profile, for the same variant.
        var set = new Mps2BoardSet(bundle.Manifest.Name, profile, rom) { Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)) };
        // the catalogue covers what the profile does not know
        if (DeviceCatalogues.Resolve(bundle.Manifest, set) is { } fitment) set.Fitment = fitment;
        return set;
    }

    /// <summary>Derives a layout from a .gam header and the ROM it names.</summary>
    public static Mps2BoardSet FromGam(string gamPath) {
        GamFile gam = GamFile.Load(gamPath);
        byte[] rom = ReadProgram(gamPath, gam);
        // A blank or whitespace-only title falls back to the .gam's file name without its
        // extension.
        string name = gam.Game?.Trim() is { Length: > 0 } title ? title : Path.GetFileNameWithoutExtension(gamPath);
        Mps2Profile profile = Mps2ProfileGenerator.Generate(rom, gam, LayoutSections(gamPath, gam));
        // The money settings are looked up by the program's hash, so an unknown program gets none.
        return new Mps2BoardSet(name, profile, rom) { Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1, null) };
    }

    /// <summary>Wraps a bare MPS2 program ROM, its profile derived from the program alone.</summary>
    /// <param name="romPath">The ROM file.</param>
    public static Mps2BoardSet FromImage(string romPath) {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        string fullPath = Path.GetFullPath(romPath);
        if (!File.Exists(fullPath)) throw new InvalidDataException($"There is no program file at {romPath}.");
        byte[] rom = RomImage.Load(fullPath);
        // Only the size is checked here, not the reset vector.
        if (rom.Length is 0 or > 0x10000) throw new InvalidDataException($"it is {rom.Length} bytes, and an MPS2 program is 1 to 65536.");
        Mps2Profile profile = Mps2ProfileGenerator.Generate(rom, BareProgram.Synthesise("MPS2", Path.GetFileName(fullPath)), null);
        return new Mps2BoardSet(Path.GetFileNameWithoutExtension(fullPath), profile, rom) { Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1, null) };
    }

    /// <summary>Whether <paramref name="image"/> begins with a TMS9995 reset vector: a workspace pointer in $F000-$F0FB, and an even entry below the image's end.</summary>
    /// <param name="image">The program's first bytes.</param>
    /// <remarks>An image must also be 1 KB to 64 KB long.</remarks>
    public static bool StartsWithResetVector(ReadOnlySpan<byte> image) {
        int length = image.Length;
        if (length is < 1024 or > 0x10000) return false;
        // Both words are big-endian. For example, F0 00 01 00 gives a workspace pointer of $F000
        // and an entry of $0100.
        int stack = image[0] << 8 | image[1], entry = image[2] << 8 | image[3];
        // The entry has to fall inside the image, so a 4 KB image needs an entry below $1000.
        return stack is >= 0xF000 and <= 0xF0FB && entry % 2 == 0 && entry >= 0x40 && entry < image.Length;
    }

    /// <summary>Why <paramref name="image"/> is not an MPS2 program's reset vector, <c>null</c> when it is.</summary>
    public static string? ResetVectorMismatch(ReadOnlySpan<byte> image) {
        if (StartsWithResetVector(image)) return null;
        // At most the first four bytes are shown, which covers both words of the vector.
        string opens = image.Length >= 4 ? Convert.ToHexString(image[..4]) : Convert.ToHexString(image);
        // Any image of 64 KB or less gets the first message, including one that fails only because
        // it is under 1 KB.
        return image.Length <= 0x10000
            ? $"the program opens {opens}, not a TMS9995 reset vector (a workspace pointer in $F000-$F0FB, then an even entry); the set's System line may be wrong"
            : $"the program is {image.Length} bytes, more than an MPS2's 64 KB, and opens {opens}, not a TMS9995 reset vector; the set's System line may be wrong";
    }

    /// <summary>The sections of the .gam's layout file, <c>null</c> when it names none or it cannot be read.</summary>
    public static FmlSections? LayoutSections(string gamPath, GamFile gam) {
        ArgumentNullException.ThrowIfNull(gamPath);
        ArgumentNullException.ThrowIfNull(gam);
        // the header names a path relative to a set folder that may not be this one's: look the file up by its name too
        string? layoutPath = gam.Layout is { Length: > 0 } named ? SetFolder.Find(gamPath, named) : null;
        if (layoutPath is null || !FmlImporter.IsLayoutFile(layoutPath)) return null;
        try {
            using FileStream stream = new(layoutPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the first 4 MB (4,194,304 bytes) are decrypted, so a larger file is read no
            // further.
            return FmlSections.Read(EclFmlDecryptor.DecryptHead(stream, 4 * 1024 * 1024));
        } catch (Exception exc) when (exc is InvalidDataException or NotSupportedException or IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException or OverflowException or IndexOutOfRangeException or ArgumentException) {
            return null;
        }
    }

    /// <summary>The .gam's program: the <c>ROM</c> entries' files, in order, so a split image is its parts end to end.</summary>
    public static byte[] ReadProgram(string gamPath, GamFile gam) {
        ArgumentNullException.ThrowIfNull(gam);
        // The folder is used only in the error message.
        string folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        string[] files = SetFolder.Files(gamPath);
        IReadOnlyList<string> names = gam.Values("ROM");
        if (names.Count == 0) throw new InvalidDataException($"{Path.GetFileName(gamPath)} names no ROM.");
        // Names are trimmed and matched to file names ignoring case, and the first match wins. A
        // missing part throws before anything is joined.
        return names.SelectMany(n => RomImage.Load(files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), n.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"The .gam names {n}, which is not in {folder}."))).ToArray();
    }

    // -- profile ------------------------------------------------------------------------------------------------------

    public static Mps2Profile? ReadProfile(string? profileJson)
        => ProfileSections.Read(profileJson, BoardKey, ProfileKey, Mps2Profile.Parse);

    public static string ProfileJson(Mps2Profile profile, string name) {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson(), KnownMoney.Find(BoardKey, profile.ProgramRomSha1, null));
    }

    public IBoard CreateBoard() => CreateMps2Board();

    /// <summary>A board running this layout's program.</summary>
    public Mps2Board CreateMps2Board(bool audio = true, byte[]? battery = null, int sampleRate = 48000)
        => new(ConfigurationFor(battery) with { Audio = audio, SampleRate = sampleRate, Fitment = Fitment });

    /// <summary>The bundle's programming as a board configuration, its devices replaced by their <c>board.json</c>.</summary>
    private Mps2Configuration ConfigurationFor(byte[]? battery) {
        // The board always runs at TMS9995 timing, whatever the profile says.
        Mps2Configuration bare = Profile.ToConfiguration(_program, battery, Tms99xxTiming.Tms9995);
        // a layout's switches are its operator's: where a bank is fitted as a device its DIP switches replace the
        // switch bytes the profile holds, so the settings the board honours are the ones its board.json declares
        return bare with { Dip1 = DipBanks.Value(Fitment, 0, bare.Dip1), Dip2 = DipBanks.Value(Fitment, 1, bare.Dip2) };
    }
}

/// <summary>A layout's coin mechanism and its denomination, as a ram map reads them.</summary>
/// <param name="Input">The input line the coin is credited on.</param>
/// <param name="Pence">The denomination, in pence.</param>
public sealed record Mps2CoinProfile(int Input, int Pence);

/// <summary>The devices the MPS2 CPU board carries and where each is meant to be wired.</summary>
public sealed class Mps2DeviceCatalogue : IDeviceCatalogue {
    private static readonly DeviceKind[] CarriedKinds = [
        DeviceKind.Reel, DeviceKind.Hopper, DeviceKind.CoinMech, DeviceKind.Lamps, DeviceKind.SegmentDisplay, DeviceKind.DipBank,
    ];

    /// <summary>
    /// There is one catalogue, reached through Instance.
    /// </summary>
    private Mps2DeviceCatalogue() { }

    public static Mps2DeviceCatalogue Instance { get; } = new();
    public string Board => Mps2BoardSet.BoardKey;
    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch {
        DeviceKind.Reel => ["reelController"],
        DeviceKind.Hopper => ["parallel"],
        DeviceKind.CoinMech => ["parallelLines"],
        DeviceKind.Lamps => ["strobed"],
        DeviceKind.SegmentDisplay => ["muxedDigits"],
        DeviceKind.DipBank => ["dipBank"],
        _ => [],
    };

    /// <remarks>
    /// With bit 3 of IC26 port A low, IC26 PA1 is the hopper's dispense line.
    /// </remarks>
    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface) {
        // A kind the board does not carry has no interfaces, so it also ends up here with no
        // points.
        if (!Interfaces(kind).Contains(iface)) return [];
        // Because of the check above, the default arm is reached only by LedDigits.
        return kind switch {
            DeviceKind.Reel => [.. Mps2Connections.ReelUnits.Select((p, i) =>
                new ConnectionPoint("unit", p, ConnectionDirection.Output, $"Reel controller output {i + 1}"))],
            DeviceKind.Hopper => [
                new("motor", "ic26.pa1", ConnectionDirection.Output, "IC26 port A bit 1 (with bit 3 low)"),
                new("opto", "in31", ConnectionDirection.Input, "Input 31 (IC21 port A bit 7)")],
            DeviceKind.CoinMech => [.. Enumerable.Range(0, 32).Select(i =>
                new ConnectionPoint("lines", Mps2Connections.InputPoint(i), ConnectionDirection.Input, $"Input {i}"))],
            DeviceKind.Lamps => [
                new("low", "ic25.pa", ConnectionDirection.Output, "IC25 port A, drives 0 to 7"),
                new("high", "ic25.pb", ConnectionDirection.Output, "IC25 port B, drives 8 to 15")],
            DeviceKind.DipBank => [],
            _ => [new("data", "ic26.pb", ConnectionDirection.Output, "IC26 port B, the LED digit's BCD")],
        };
    }

    /// <summary>
    /// DIP banks have no spec in the defaults, and GenericSpec throws for them, so they are built
    /// separately.
    /// </summary>
    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set) => kind == DeviceKind.DipBank
        ? DipBanks.Fitted("dip")
        : DeviceCatalogueSupport.ToJson(DefaultSpecs(set).First(kind) ?? GenericSpec(kind), Mps2Fitment.Timing);

    /// <summary>
    /// The board's devices come first, then one DIP bank for each profile switch byte.
    /// </summary>
    public CabinetFitment DefaultFitment(IBoardSet set) => new([.. DefaultSpecs(set).Devices
        .Select(d => DeviceCatalogueSupport.ToJson(d, Mps2Fitment.Timing)), .. DipBanks.Defaults(DipValues(set))]);

    /// <summary>The DIP values a machine's profile names, zeros for any other set.</summary>
    private static byte[] DipValues(IBoardSet set)
        => set is Mps2BoardSet m ? [(byte)m.Profile.Dip1, (byte)m.Profile.Dip2] : [0, 0];

    /// <param name="set">The layout, whose profile the specs are read from; a generic MPS2 with the known coins when it is not an MPS2 set.</param>
    public BoardFitment DefaultSpecs(IBoardSet set) => set is Mps2BoardSet mps
        ? DefaultSpecs(mps.Profile)
        : Mps2Fitment.Default(new Mps2Configuration { ProgramRom = [0], Coins = [.. Mps2KnownRamMaps.Coins.Select(c => (c.Input, c.Pence))] });

    /// <summary>The fitment a machine's profile implies: the reels, the hopper, and the coins it takes, with no program.</summary>
    public BoardFitment DefaultSpecs(Mps2Profile profile) {
        ArgumentNullException.ThrowIfNull(profile);
        return Mps2Fitment.Default(new Mps2Configuration {
            ProgramRom = [0],
            Reels = profile.Reels, ReelSteps = profile.ReelSteps,
            Hopper = profile.Hopper, HopperPence = profile.HopperPence ?? 100,
            Coins = profile.Coins(),
        });
    }

    public FitmentIssue? Validate(DeviceFitment device) {
        ArgumentNullException.ThrowIfNull(device);
        if (DeviceCatalogueSupport.Validate(this, device, "MPS2", role => role is "optoIdleHigh" || role.StartsWith("lines.", StringComparison.Ordinal)) is { } fixedIssue)
            return fixedIssue;
        // Roles starting with "lines." must each name an input the board has. The first one that
        // does not is reported.
        foreach ((string role, string point) in device.ToConnection().Points) {
            if (role.StartsWith("lines.", StringComparison.Ordinal) && !Mps2Connections.TryParseInput(point, out _))
                return new(device.Id, $"'{role}' must name an input such as in20.");
        }
        return null;
    }

    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set) {
        ArgumentNullException.ThrowIfNull(fitment);
        BoardFitment defaults = DefaultSpecs(set);
        List<DeviceSpec> specs = [];
        foreach (DeviceFitment device in fitment.Devices) {
            // The first invalid device stops the whole resolve, and the message names that device.
            if (Validate(device) is { } issue) throw new InvalidDataException($"{issue.DeviceId}: {issue.Message}");
            if (device.Kind == DeviceKind.DipBank) { specs.Add(DipBanks.Resolve(device)); continue; }
            DeviceConnection connection = device.ToConnection();
            // Settings the device leaves out are taken from the profile's spec of the same kind,
            // or from the generic spec when the profile has none.
            object settings = DeviceCatalogueSupport.ReadSettings(device, defaults.First(device.Kind) ?? GenericSpec(device.Kind), Mps2Fitment.Timing);
            if (settings is Sellaren.Core.Devices.CoinMechs.CoinMechSettings coins)
                settings = DeviceCatalogueSupport.WireCoins(device, coins, connection, InputLine);
            specs.Add(new(device.Id, device.Kind, settings, connection));
        }
        return new(specs);
    }

    // a connection names the input, and each port carries eight of them
    private static PortBit? InputLine(string point)
        => Mps2Connections.TryParseInput(point, out int input)
            ? new PortBit(input >> 3, (byte)(1 << (input & 7))) : null;

    /// <summary>
    /// The generic reel turns in 200 steps, the same as the FML binding's ReelStepsPerTurn.
    /// </summary>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch {
        DeviceKind.Reel => Mps2Fitment.Reel(0, 200, 0),
        DeviceKind.Hopper => Mps2Fitment.Hopper(100),
        DeviceKind.CoinMech => Mps2Fitment.CoinMech(Mps2KnownRamMaps.Coins.Select(c => (c.Input, c.Pence))),
        DeviceKind.Lamps => Mps2Fitment.Lamps(),
        DeviceKind.SegmentDisplay => Mps2Fitment.Leds(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The MPS2 does not carry this kind."),
    };
}
