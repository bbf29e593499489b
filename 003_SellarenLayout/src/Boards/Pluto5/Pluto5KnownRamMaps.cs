/*
 * Maps a SHA-1 digest to one stored entry of switch text, opto types and autoplay profile; with
 * the single entry listed, any other hash yields null.
 */
namespace Sellaren.Layout.Boards.Pluto5;

// A small table of machines pinned down by hand, looked up by ROM hash.
public static class Pluto5KnownRamMaps
{
    /// <summary>
    /// Switches is kept as raw space-separated hex text, and nothing here parses it.
    /// </summary>
    public sealed record Entry(string Name, string Sha1, string Switches, IReadOnlyList<int> OptoTypes, Pluto5AutoplayProfile Autoplay);

    /// <summary>
    /// Lookup scans this array in order, so if two entries shared a hash, the first listed would
    /// win.
    /// </summary>
    private static readonly Entry[] Entries =
    [
        new(
            Name: "Temptation 500 DX (temp7_2)",
            Sha1: "67A8169B70EE0E708BB95E936D74DB124F145D2D",
            Switches: "00 00 00 20 00 02 00 00 00 00 00 00",
            OptoTypes: [3, 3, 3, 3, 3, 3],
            Autoplay: new()
            {
                Money = [22376, 22296, 22348, 22424, 22280, 18658],
                Play = [22424],
                Win = [22280, 18658],
                Start = 37,
                Other = [36, 61, 55, 63],
                Collect = 49,
                Transfer = 48,
                HopperCoinPence = 100,
                Coins = [new(2, 500), new(4, 1000)],
                PriceOfPlay = 50,
            }),
    ];

    /// <summary>
    /// Case is ignored, so a lowercase digest matches the uppercase stored one; a null or unknown
    /// hash returns null.
    /// </summary>
    public static Entry? Find(string sha1) =>
        Entries.FirstOrDefault(e => string.Equals(e.Sha1, sha1, StringComparison.OrdinalIgnoreCase));
}
