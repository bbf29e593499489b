using System.Linq;

namespace Sellaren.Layout.Boards.Mach2000;

/// <summary>
/// Autoplay maps of the known Mach 2000/VFD 2 programs, keyed by program ROM SHA-1
/// (<c>mach2000.md</c> names Cashbolt).
/// </summary>
public static class Mach2000KnownRamMaps
{
    /// <summary>One known program: its name and autoplay launch.</summary>
    public sealed record Entry(string Name, string Sha1, Mach2000AutoplayProfile Autoplay, string Switches);

    /// <summary>The known program with this ROM SHA-1, or null.</summary>
    public static Entry? Find(string sha1) => Entries.FirstOrDefault(e => string.Equals(e.Sha1, sha1, StringComparison.OrdinalIgnoreCase));

    /// <summary>The coin lines and their pence shared by the known programs.</summary>
    public static readonly IReadOnlyList<Mach2000CoinProfile> Coins = new Mach2000CoinProfile[]
    {
        new Mach2000CoinProfile(1, 100),
        new Mach2000CoinProfile(2, 50),
        new Mach2000CoinProfile(4, 20),
        new Mach2000CoinProfile(8, 10),
    };

    /// <summary>The Start input when a profile names none.</summary>
    public const int DefaultStartInput = 0;

    /// <summary>
    /// Static initializers run in textual order, so Coins must stay above this array or the entry's
    /// Coins would be null. Find scans these entries in order and ignores case, so the first entry
    /// with a matching hash wins. Each switch string spells the five bytes SwitchLevels reads.
    /// </summary>
    static readonly Entry[] Entries =
    [
        new Entry(
            "Cashbolt (CBolt1.BIN, CBolt2.BIN)",
            "AED09273EC51B682BE8CC8D971E44194C9954343",
            new Mach2000AutoplayProfile
            {
                Credit = [new Mach2000CellProfile(0x0101, 0x0A, Bcd: true)],
                Bank =
                [
                    new Mach2000CellProfile(0x0106, 10, Bcd: false),
                    new Mach2000CellProfile(0x0108, 10, Bcd: false),
                    new Mach2000CellProfile(0x010A, 50, Bcd: false),
                    new Mach2000CellProfile(0x010C, 100, Bcd: false),
                ],
                Start = 0,
                Holds = [3, 4, 5],
                Other = [1, 2, 6, 8],
                Collect = 7,
                CashOut = 0,
                TubePence = [20, 100, 50, 10],
                Coins = Coins,
                PriceOfPlay = 10,
            },
            "00 F0 00 00 00"),
    ];
}
