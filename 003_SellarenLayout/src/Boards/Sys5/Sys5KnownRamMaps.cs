/*
 * Holds the autoplay settings for known series-5 ROM sets and looks them up by the ROM's SHA-1
 * hash. Each entry pairs a display name and hash with a profile giving the RAM cells for credit
 * and bank, the input numbers to press, the coin profiles and the price of play. An entry can also
 * carry a switch string, an extension port and DIP 1 bits. The table is built once, and callers
 * reach it only through Find.
 */
using System;
using System.Linq;
using Sellaren.Core.Boards.Sys5;

namespace Sellaren.Layout.Boards.Sys5;

/// <summary>
/// Per-game RAM maps for autoplay, keyed by the ROM SHA-1: where credit and bank sit, which
/// inputs play the game, and which coin pulses it takes.
/// </summary>
public static class Sys5KnownRamMaps
{
    /// <summary>
    /// Unset optional values fall back to no switches, extension port 255 and no DIP 1 bits. Only
    /// Trail Blazer overrides the port, and only Magic Dragons sets DIP 1 bits.
    /// </summary>
    public sealed record Entry(
        string Name,
        string Sha1,
        Sys5AutoplayProfile Autoplay,
        string? Switches = null,
        int ExtensionPort = 255,
        int Dip1On = 0);

    /// <summary>
    /// This switch string is shared by every entry that sets one, so the three entries stay
    /// identical.
    /// </summary>
    private const string PercentageKey10 = "00 00 00 00 00 28 00 00";
    private const int TrailExtension = 246;
    /// <summary>
    /// Bit 3 of DIP 1, which has the value 8.
    /// </summary>
    private const int PoundCoinDip = 1 << 3;

    /// <summary>
    /// Three profiles share this one array instance, so changing an element changes all of them.
    /// </summary>
    private static readonly int[] TubePence = [20, 100, 100, 100];

    /// <summary>
    /// Trail Blazer has an empty bank list and no collect input, unlike the other three entries.
    /// </summary>
    private static readonly Entry[] Entries =
    [
        new(
            "Trail Blazer (6435-6438.bin, MAME j5trail)",
            "CA2A220FD14F6A145802D9355E094A770090957A",
            new Sys5AutoplayProfile
            {
                Credit = [0x0409B4],
                Bank = [],
                CellBytes = 4,
                Start = 16,
                Holds = [19, 20, 21],
                Other = [17, 22],
                Coins = [new Sys5CoinProfile(4, 10)],
                PriceOfPlay = 10
            },
            Switches: null,
            ExtensionPort: TrailExtension),
        new(
            "Hollywood Nights (holly6p1-p4, MAME j5hollye)",
            "D628296C096FFC8E46D8FEECE43545570E92A9A6",
            new Sys5AutoplayProfile
            {
                Credit = [0x040A08],
                Bank = [0x040A10, 0x040A18],
                CellBytes = 4,
                Start = 16,
                Holds = [18, 19, 20],
                Collect = 22,
                TriacPence = TubePence,
                Other = [17, 21],
                Coins = [new Sys5CoinProfile(8, 20), new Sys5CoinProfile(16, 50), new Sys5CoinProfile(32, 100)],
                PriceOfPlay = 20
            },
            Switches: PercentageKey10),
        new(
            "Hollywood Nights 4.80 (hn1-hn4.bin, MAME j5hollyc)",
            "BC0997F32678158871174673C5C105DFFAE951D0",
            new Sys5AutoplayProfile
            {
                Credit = [0x040A64],
                Bank = [0x040A6C, 0x040A74],
                CellBytes = 4,
                Start = 16,
                Holds = [18, 19, 20],
                Collect = 22,
                TriacPence = TubePence,
                Other = [17, 21],
                Coins = [new Sys5CoinProfile(8, 20), new Sys5CoinProfile(16, 50), new Sys5CoinProfile(32, 100)],
                PriceOfPlay = 20
            },
            Switches: PercentageKey10),
        new(
            "Magic Dragons (magic dragon 1.1-1.4)",
            "1F966E034510B0C0CAD13D9ABBE537170C67AB70",
            new Sys5AutoplayProfile
            {
                Credit = [0x040830],
                Bank = [0x040838, 0x040840],
                CellBytes = 4,
                Start = 16,
                Holds = [18, 19, 20],
                Collect = 17,
                TriacPence = TubePence,
                Other = [21],
                Coins = [new Sys5CoinProfile(8, 20), new Sys5CoinProfile(16, 50)],
                PriceOfPlay = 20
            },
            Switches: PercentageKey10,
            Dip1On: PoundCoinDip),
    ];

    /// <summary>
    /// The match ignores case, so lower-case hex hashes also match. An unknown hash or a null
    /// argument finds no entry and returns null.
    /// </summary>
    public static Entry? Find(string sha1) =>
        Entries.FirstOrDefault(e => string.Equals(e.Sha1, sha1, StringComparison.OrdinalIgnoreCase));
}
