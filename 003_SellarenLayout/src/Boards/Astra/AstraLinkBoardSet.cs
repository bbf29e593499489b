using System.Globalization;
using System.IO;
using System.Text;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Astra;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Astra;

/// <summary>
/// A linked cabinet group as a layout bundle carries it: its units, the battery each was
/// stored with, the unit carrying the console and, for a group read from a master's
/// <c>.gam</c>, the file each unit came from.
/// </summary>
public sealed class AstraLinkBoardSet : IBoardSet
{
    /// <summary>
    /// Every bundle entry of a linked group sits under this folder prefix.
    /// </summary>
    private const string Folder = "astra-link/";
    private const string SeatEntry = "astra-link/seat";
    private const string FilesEntry = "astra-link/files";
    private const string SoundExtension = "-sound.bin";

    /// <summary>
    /// The same key as the one AstraLinkGroup uses. Compose stamps it on the manifest.
    /// </summary>
    public const string BoardKey = "astra-link";

    private readonly IReadOnlyList<byte[]> _batteries;

    /// <summary>For a seated master (the top box, which plays no game), a note pointing the user
    /// to its players' game sets; null when a player is seated.</summary>
    public string SeatNote => SeatIndex != 0 ? null : Files.Skip(1)
        .Order(StringComparer.OrdinalIgnoreCase)
        .ToArray() is { Length: > 0 } names
            ? "This top box plays no game: to play the group, open "
              + (names.Length == 1 ? names[0] : $"{string.Join(", ", names[..^1])} or {names[^1]}")
              + " from its folder."
            : "This top box plays no game: to play the group, open one of its players' game sets from its folder.";

    private AstraLinkBoardSet(
        string name, IReadOnlyList<AstraBoardSet> units,
        IReadOnlyList<byte[]> batteries, int seat, IReadOnlyList<string> files)
    {
        Name = name;
        Units = units;
        _batteries = batteries;
        SeatIndex = seat;
        Files = files;
    }

    public string Board => BoardKey;
    public string Name { get; }
    public MoneyProfile Money => Seat.Money;
    public string MoneyTableBoard => "astra";
    public string ProgramRomSha1 => Seat.Profile.ProgramRomSha1;
    public int MoneyCellBytes => Seat.MoneyCellBytes;
    public IReadOnlyList<AstraBoardSet> Units { get; }

    /// <summary>Which unit has the console in front of it.</summary>
    public int SeatIndex { get; }

    /// <summary>The seated unit's set, whose money profile the group shows.</summary>
    public AstraBoardSet Seat => Units[SeatIndex];
    /// <summary>
    /// A battery the bundle stored for the seat wins. When none was stored, or it had the wrong
    /// size, the seat set's own battery is used.
    /// </summary>
    public byte[] SeatBattery => _batteries[SeatIndex] ?? Seat.Battery;

    /// <summary>The file list the group's bundle stores, one relative path per unit (the
    /// master first). Empty when the bundle carries no list or one that does not match its
    /// units.</summary>
    public IReadOnlyList<string> Files { get; }

    /// <summary>Reads a linked group's entries back out of a loaded bundle.</summary>
    /// <param name="bundle">The loaded bundle.</param>
    public static AstraLinkBoardSet Load(LayoutBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        // NumberStyles.None accepts plain digits only, so a sign or spaces fail the parse. An
        // absent or unparsable seat entry seats unit 0, the master.
        int seat = bundle.OtherEntries.TryGetValue(SeatEntry, out byte[] raw)
            && int.TryParse(Encoding.ASCII.GetString(raw), NumberStyles.None,
                CultureInfo.InvariantCulture, out int stored)
                ? stored : 0;
        List<AstraBoardSet> units = [];
        List<byte[]> battery = [];
        // Units are counted by contiguous image entries from unit0. A gap ends the group, so with
        // unit0, unit1 and unit3 only two units load.
        for (int unit = 0; bundle.OtherEntries.TryGetValue(Entry(unit, ".bin"), out byte[] rom); unit++)
        {
            // An image without its profile is an error, not a skipped unit.
            if (!bundle.OtherEntries.TryGetValue(Entry(unit, ".json"), out byte[] profileJson))
            {
                throw new InvalidDataException($"Linked unit {unit} has no profile.");
            }
            var profile = Encoding.UTF8.GetString(profileJson);
            // The seated unit comes from the bundle's own top-level content, which Compose keeps
            // as the seat's starter. Every other unit is rebuilt from its indexed image, profile
            // and sound under "<bundle> unit N".
            units.Add(unit == seat
                ? AstraBoardSet.Load(bundle, null)
                : AstraBoardSet.FromImage($"{bundle.Manifest.Name} unit {unit}",
                    profile, rom, bundle.OtherEntries.GetValueOrDefault(Entry(unit, SoundExtension))));
            // Only a battery of exactly 65536 bytes is kept. Any other size counts as none stored.
            battery.Add(bundle.OtherEntries.GetValueOrDefault(Entry(unit, ".ram")) is { Length: 65536 } ram
                ? ram : null);
        }
        // Because of NumberStyles.None the seat can't be negative, so checking the upper bound
        // covers every out-of-range seat.
        if (units.Count < 2 || seat >= units.Count)
        {
            throw new InvalidDataException(
                "A linked Astra layout must carry its master and at least one player, and seat one of them.");
        }
        // Empty lines are dropped and entries trimmed, which also strips a trailing carriage
        // return. A list whose length differs from the unit count is dropped whole.
        string[] files = bundle.OtherEntries.TryGetValue(FilesEntry, out byte[] live)
            ? Encoding.UTF8.GetString(live).Split('\n',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : [];
        return new AstraLinkBoardSet(bundle.Manifest.Name, units, battery,
            seat, files.Length == units.Count ? files : []);
    }

    /// <summary>Writes a composed layout: the seat's own bundle, marked as a linked group, with
    /// every unit's image, profile and battery under its indexed entries, and every unit's sound
    /// but the seat's.</summary>
    /// <param name="seatStarter">The seat's own bundle, whose identity and attachments survive.</param>
    /// <param name="group">The group.</param>
    /// <param name="seat">
    /// The unit to be seated, which must be one of the group's units.
    /// </param>
    public static LayoutBundle Compose(LayoutBundle seatStarter, AstraLinkGroup group, int seat)
    {
        ArgumentNullException.ThrowIfNull(seatStarter);
        ArgumentNullException.ThrowIfNull(group);

        // Keys compare without case. The seat is stored as plain invariant digits so that Load's
        // NumberStyles.None parse accepts it.
        Dictionary<string, byte[]> others = new(StringComparer.OrdinalIgnoreCase)
        {
            [SeatEntry] = Encoding.ASCII.GetBytes(seat.ToString(CultureInfo.InvariantCulture)),
            [FilesEntry] = Encoding.UTF8.GetBytes(string.Join('\n', group.Files)),
        };
        for (int unit = 0; unit < group.Units.Count; unit++)
        {
            AstraBoardSet set = group.Units[unit];
            // The seat's image is written too. Load counts units by contiguous image entries, so a
            // missing seat entry would cut the group short there.
            others[Entry(unit, ".bin")] = set.ProgramRom;
            others[Entry(unit, ".json")] = Encoding.UTF8.GetBytes(
                AstraBoardSet.ProfileJson(set.Profile, set.Name));
            if (set.Battery is { } ram) { others[Entry(unit, ".ram")] = ram; }
            // The seat's sound is left out, since Load rebuilds the seat from the starter bundle's
            // own content.
            if (unit != seat && set.SoundRom is { } sound) { others[Entry(unit, SoundExtension)] = sound; }
        }

        // A seat outside the group's units throws here.
        AstraBoardSet seating = group.Units[seat];

        // A seat's own profile takes the link address its group runs it at.
        if (AstraBoardSet.ReadProfile(seatStarter.ProfileJson) is { } starter
            && starter.LinkType != seating.Profile.LinkType)
        {
            seatStarter.ProfileJson = AstraBoardSet.ProfileJson(
                starter with
                {
                    LinkType = seating.Profile.LinkType,
                    Provenance = starter.Provenance
                        + string.Create(CultureInfo.InvariantCulture,
                            $"; link address {seating.Profile.LinkType} as its group runs it"),
                },
                seating.Name);
        }

        // Only the board key changes. The rest of the seat's manifest stays.
        seatStarter.Manifest = seatStarter.Manifest with { Board = BoardKey };
        return seatStarter.WithOtherEntries(others);
    }

    /// <summary>
    /// Builds the simulation: the seat's unit powered and sounding at the given rate, every other
    /// unit running off at 48 kHz, each with the battery the bundle stored for it.
    /// </summary>
    /// <param name="seatBattery">
    /// The seat's battery override, or null for the battery the bundle stored for it.
    /// </param>
    /// <param name="sampleRate">The seat's output rate.</param>
    public AstraLinkBoard CreateLinkBoard(byte[] seatBattery = null, int sampleRate = 48000)
    {
        // Only the seat is powered, and it runs at the requested rate. A null override falls back
        // to the stored battery, which may itself be null. The others run off at 48000.
        AstraConfiguration UnitConfiguration(int u) => u == SeatIndex
            ? Units[u].Configuration(true, seatBattery ?? _batteries[u], sampleRate)
            : Units[u].Configuration(false, _batteries[u], 48000);

        // Unit 0 goes in as the master and the rest follow as players in order. Load guarantees at
        // least two units.
        return new(
            UnitConfiguration(0),
            [.. Enumerable.Range(1, Units.Count - 1).Select(UnitConfiguration)],
            SeatIndex);
    }

    /// <summary>Builds the tick path.</summary>
    public IBoard CreateBoard() => CreateLinkBoard();

    private static string Entry(int unit, string extension) => $"{Folder}unit{unit}{extension}";
}
