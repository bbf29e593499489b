using System.Globalization;
using System.IO.Compression;
using System.Text;
using Sellaren.Core.Boards.Scorpion4;
using Sellaren.Layout.Bundles;

namespace Sellaren.Layout.Boards.Scorpion4;

/// <summary>
/// A linked Scorpion 4 cabinet: one cartridge per player unit and one for the
/// Top Box, every cartridge running its own program and machine RAM, with the
/// units sharing a link port.
/// </summary>
public sealed class Scorpion4LinkBoardSet : IBoardSet
{
    /// <summary>The board a linked bundle names for itself.</summary>
    public const string BoardKey = "scorpion4-link";

    /// <summary>Where the units' cartridges live in the bundle.</summary>
    const string Folder = "scorpion4-link/";

    /// <summary>The seat this layout drives, as its own entry in the bundle.</summary>
    const string SeatEntry = Folder + "seat";

    /// <summary>The LinkType each unit is wired as, in the same order.</summary>
    const string LinksEntry = Folder + "links";

    Scorpion4LinkBoardSet(string name, IReadOnlyList<Scorpion4BoardSet> units,
        IReadOnlyList<int> linkTypes, int seat)
    {
        Name = name;
        Units = units;
        LinkTypes = linkTypes;
        SeatIndex = seat;
    }

    public string Board => BoardKey;

    public string Name { get; }

    /// <summary>The machine money reads against, taken from the seat.</summary>
    public MoneyProfile Money => Seat.Money;

    /// <summary>The board whose money charts this one uses.</summary>
    public string MoneyTableBoard => "scorpion4";

    public string ProgramRomSha1 => Seat.Profile.ProgramRomSha1;

    public int MoneyCellBytes => Seat.MoneyCellBytes;

    /// <summary>The cartridges, the seat's being the cabinet's own card.</summary>
    public IReadOnlyList<Scorpion4BoardSet> Units { get; }

    /// <summary>Which unit each cartridge is, the link port's own numbering.</summary>
    public IReadOnlyList<int> LinkTypes { get; }

    /// <summary>The cartridge this layout drives, the one the player sits at.</summary>
    public int SeatIndex { get; }

    /// <summary>The seat's cartridge, whose card the cabinet is.</summary>
    public Scorpion4BoardSet Seat => Units[SeatIndex];

    public static Scorpion4LinkBoardSet Load(LayoutBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // A missing or unparsable seat entry means seat 0.
        var seat = bundle.OtherEntries.TryGetValue(SeatEntry, out var entry)
            && int.TryParse(Encoding.ASCII.GetString(entry), NumberStyles.None, CultureInfo.InvariantCulture, out var stored)
            ? stored : 0;
        // The LinkTypes entry is required. A malformed number throws FormatException rather than
        // InvalidDataException.
        var links = bundle.OtherEntries.TryGetValue(LinksEntry, out var linksEntry)
            ? Encoding.ASCII.GetString(linksEntry).Split(',').Select(t => int.Parse(t, NumberStyles.None, CultureInfo.InvariantCulture)).ToArray()
            : throw new InvalidDataException("A linked Scorpion 4 layout must list its units' LinkTypes.");
        var units = new List<Scorpion4BoardSet>();
        // Units are read from index 0 up to the first missing image, so a gap ends the list and
        // any later units are ignored.
        for (int unit = 0; bundle.OtherEntries.TryGetValue(Entry(unit, ".bin"), out var image); unit++)
        {
            if (!bundle.OtherEntries.TryGetValue(Entry(unit, ".json"), out var profile))
                throw new InvalidDataException($"Linked unit {unit} has no profile.");
            var json = Encoding.UTF8.GetString(profile);
            // The seat's unit is loaded from the bundle as a whole, not from its unit entries.
            // Sound, battery and EEPROM for the other units are optional and null when absent.
            units.Add(unit == seat
                ? Scorpion4BoardSet.Load(bundle)
                : Scorpion4BoardSet.FromImage($"{bundle.Manifest.Name} unit {unit}", json, image,
                    bundle.OtherEntries.GetValueOrDefault(Entry(unit, ".snd")),
                    bundle.OtherEntries.GetValueOrDefault(Entry(unit, ".ram")),
                    bundle.OtherEntries.GetValueOrDefault(Entry(unit, ".eep"))));
        }
        // Needs at least two units, a seat that indexes one of them, and one LinkType per unit.
        // The seat cannot be negative because NumberStyles.None admits no sign.
        if (units.Count < 2 || seat >= units.Count || links.Length != units.Count)
            throw new InvalidDataException("A linked Scorpion 4 layout must carry its top box and at least one player, a LinkType for each, and seat one of them.");
        return new Scorpion4LinkBoardSet(bundle.Manifest.Name, units, links, seat);
    }

    public static LayoutBundle Compose(LayoutBundle seatStarter, IReadOnlyList<Scorpion4BoardSet> units, IReadOnlyList<int> linkTypes, int seat)
    {
        ArgumentNullException.ThrowIfNull(seatStarter);
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(linkTypes);
        var others = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [SeatEntry] = Encoding.ASCII.GetBytes(seat.ToString(CultureInfo.InvariantCulture)),
            [LinksEntry] = Encoding.ASCII.GetBytes(string.Join(',', linkTypes.Select(t => t.ToString(CultureInfo.InvariantCulture)))),
        };
        // Every unit, the seat included, is written under its index, so Load finds no gap.
        for (int unit = 0; unit < units.Count; unit++)
        {
            var board = units[unit];
            others[Entry(unit, ".bin")] = board.GameImage;
            others[Entry(unit, ".json")] = Encoding.UTF8.GetBytes(Scorpion4BoardSet.ProfileJson(board.Profile, board.Name));
            if (board.SoundRom is { } sound) others[Entry(unit, ".snd")] = sound;
            if (board.Battery is { } ram) others[Entry(unit, ".ram")] = ram;
            if (board.Eeprom is { } eep) others[Entry(unit, ".eep")] = eep;
        }
        // Sets the board key so the bundle loads as a linked set.
        seatStarter.Manifest = seatStarter.Manifest with { Board = BoardKey };
        return seatStarter.WithOtherEntries(others);
    }

    public Sellaren.Core.Boards.IBoard CreateBoard() => CreateLinkBoard();

    public Scorpion4LinkBoard CreateLinkBoard(byte[]? seatBattery = null, int sampleRate = 48_000)
    {
        Sellaren.Core.Boards.Scorpion4.Scorpion4Configuration Configuration(int u)
        {
            // Only the seat runs live and takes the given battery and sample rate.
            var configuration = u == SeatIndex
                ? Units[u].Configuration(audio: true, battery: seatBattery, sampleRate: sampleRate)
                : Units[u].Configuration(audio: false);
            // Each cartridge's random module is seeded apart from the others by its unit index.
            return configuration with { RandomModuleSeed = configuration.RandomModuleSeed + (ulong)u };
        }
        // Each unit is paired with the LinkType at the same index.
        return new Scorpion4LinkBoard(
            Enumerable.Range(0, Units.Count).Select(u => (Configuration(u), LinkTypes[u])).ToArray(),
            SeatIndex);
    }

    /// <summary>
    /// Unit 2 with ".bin" gives "scorpion4-link/unit2.bin".
    /// </summary>
    static string Entry(int unit, string extension) => $"{Folder}unit{unit}{extension}";
}
