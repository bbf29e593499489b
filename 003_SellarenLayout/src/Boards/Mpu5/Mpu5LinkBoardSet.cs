/*
 * Reads and writes a linked MPU5 layout whose units are stored as bundle entries under
 * "mpu5-link/": a seat index, plus unit{n}.bin, .json and an optional .ram for each unit. Load
 * rebuilds the unit list from those entries, and Compose writes the same entry names back from a
 * starter bundle and a unit list. Money and the ROM hash come from the seated unit. Board creation
 * passes unit 0 as master and the rest as slaves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Sellaren.Core.Boards.Mpu5;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu5;

/// <summary>
/// A bundle carrying a link system: a master and at least one base unit, played from one
/// seat whose unit supplies the money.
/// </summary>
public sealed class Mpu5LinkBoardSet : IBoardSet
{
    public const string BoardKey = "mpu5-link";
    private const string Folder = "mpu5-link/";
    private const string SeatEntry = "mpu5-link/seat";

    private Mpu5LinkBoardSet(string name, IReadOnlyList<Mpu5BoardSet> units, int seat)
    {
        Name = name;
        Units = units;
        SeatIndex = seat;
    }

    public string Board => BoardKey;
    public string Name { get; }
    public MoneyProfile Money => Seat.Money;
    public string MoneyTableBoard => "mpu5";
    public string ProgramRomSha1 => Seat.Profile.ProgramRomSha1;
    public IReadOnlyList<Mpu5BoardSet> Units { get; }
    public int SeatIndex { get; }
    public Mpu5BoardSet Seat => Units[SeatIndex];

    public static Mpu5LinkBoardSet Load(LayoutBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // Only plain digits parse (NumberStyles.None): "2" gives seat 2, while a missing entry,
        // "-1", " 2" or an overflowing value falls back to seat 0.
        int seat = bundle.OtherEntries.TryGetValue(SeatEntry, out byte[]? s)
            && int.TryParse(Encoding.ASCII.GetString(s), NumberStyles.None, CultureInfo.InvariantCulture, out int n)
                ? n : 0;
        var units = new List<Mpu5BoardSet>();
        // Units are read from index 0 until the first missing .bin, so they must be numbered
        // without gaps; a unit after a gap is not loaded.
        for (int u = 0; ; u++)
        {
            if (!bundle.OtherEntries.TryGetValue(Entry(u, ".bin"), out byte[]? rom)) break;
            if (!bundle.OtherEntries.TryGetValue(Entry(u, ".json"), out byte[]? profile))
                throw new InvalidDataException($"Linked unit {u} has no profile.");
            string json = Encoding.UTF8.GetString(profile);
            // The seated unit is built from the bundle's main content via Load, the others from
            // their stored entries, with a null battery when no .ram entry exists.
            units.Add(u == seat ? Mpu5BoardSet.Load(bundle)
                : Mpu5BoardSet.FromParts(
                    $"{bundle.Manifest.Name} unit {u}", json, rom,
                    bundle.OtherEntries.GetValueOrDefault(Entry(u, ".ram"))));
        }
        // For example, two units with a stored seat of 2 fail here.
        if (units.Count < 2 || seat >= units.Count)
            throw new InvalidDataException("A linked MPU5 layout must carry its master and at least one base unit, and seat one of them.");
        return new Mpu5LinkBoardSet(bundle.Manifest.Name, units, seat);
    }

    /// <summary>
    /// Assembles a link layout's bundle from a starter bundle: the seat index, each unit's
    /// program ROM, profile and battery, with the board key and the embeddedContent feature
    /// set on its manifest.
    /// </summary>
    public static LayoutBundle Compose(LayoutBundle seatStarter, IReadOnlyList<Mpu5BoardSet> units, int seat)
    {
        ArgumentNullException.ThrowIfNull(seatStarter);
        ArgumentNullException.ThrowIfNull(units);
        var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [SeatEntry] = Encoding.ASCII.GetBytes(seat.ToString(CultureInfo.InvariantCulture)),
        };
        for (int u = 0; u < units.Count; u++)
        {
            var unit = units[u];
            // The unit's program ROM files are concatenated into one .bin entry.
            entries[Entry(u, ".bin")] = unit.ProgramRom.SelectMany(file => file).ToArray();
            entries[Entry(u, ".json")] = Encoding.UTF8.GetBytes(Mpu5BoardSet.ProfileJson(unit.Profile, unit.Name));
            if (unit.Battery is { } battery) entries[Entry(u, ".ram")] = battery;
        }
        var bundle = seatStarter.WithOtherEntries(entries);
        // embeddedContent is appended only when absent, so composing from a bundle that already
        // requires it never duplicates it.
        bundle.Manifest = seatStarter.Manifest with
        {
            Board = BoardKey,
            RequiredFeatures = seatStarter.Manifest.RequiredFeatures.Contains("embeddedContent")
                ? seatStarter.Manifest.RequiredFeatures
                : [.. seatStarter.Manifest.RequiredFeatures, "embeddedContent"],
        };
        return bundle;
    }

    /// <summary>
    /// Uses no seat battery and the 48 kHz default sample rate.
    /// </summary>
    public Sellaren.Core.Boards.IBoard CreateBoard() => CreateLinkBoard();

    public Sellaren.Core.Boards.Mpu5.Mpu5LinkBoard CreateLinkBoard(byte[]? seatBattery = null, int sampleRate = 48_000)
    {
        Sellaren.Core.Boards.Mpu5.Mpu5Configuration Unit(int u) =>
            u == SeatIndex ? Units[u].Configuration(seatBattery, sampleRate) : Units[u].Configuration();
        // With three units and seat 1, unit 0 becomes the master and units 1 and 2 the slaves;
        // only unit 1 gets seatBattery and sampleRate.
        return new(Unit(0), [.. Enumerable.Range(1, Units.Count - 1).Select(Unit)], SeatIndex);
    }

    /// <summary>
    /// Entry(2, ".ram") gives "mpu5-link/unit2.ram".
    /// </summary>
    private static string Entry(int unit, string extension) => Folder + "unit" + unit + extension;
}
