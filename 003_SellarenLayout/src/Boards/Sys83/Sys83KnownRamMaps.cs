namespace Sellaren.Layout.Boards.Sys83;

/// <summary>
/// The ROM sets whose game RAM maps are known, keyed by the SHA-1 of the set.
/// </summary>
public static class Sys83KnownRamMaps
{
    /// <summary>The input a bench run starts a game on.</summary>
    public const int DefaultStartInput = 20;

    /// <summary>The machine's switches for a bench run.</summary>
    public const string DefaultSwitches = "00 20 00 00 00";

    /// <summary>The known entry for a ROM set's SHA-1, or <c>null</c> when the set is unknown.</summary>
    public static Entry? Find(string sha1) =>
        Entries.FirstOrDefault(e => string.Equals(e.Sha1, sha1, StringComparison.OrdinalIgnoreCase));

    /// <summary>The known ROM sets with their autoplay profiles.</summary>
    private static readonly Sys83KnownRamMaps.Entry[] Entries =
    [
        new(
            Name: "Cops 'n' Robbers DX (cops.p1-p4, game 39-332-138)",
            Sha1: "AEDC009048E432F6AAAB86FE007FF9FA55CB4DEF",
            Autoplay: new Sys83AutoplayProfile
            {
                Credit = [new(0x054F, 1), new(0x0550, 1)],
                Bank = [new(0x03FB, 2), new(0x03F6, 1)],
                CreditUnitPence = 10,
                BankUnitPence = 10,
                Start = 20,
                Holds = [16, 17, 18],
                Collect = 23,
                Other = [21, 22, 10, 19, 8, 9, 4],
                SlidePence = [20, 0, 0, 0, 0, 0, 0, 10],
                Coins = [new(2, 10), new(1, 20), new(0, 50)],
                PriceOfPlay = 10,
            },
            Switches: DefaultSwitches),
    ];

    /// <summary>A known ROM set: its name, its SHA-1, its autoplay profile and its bench switches.</summary>
    public sealed record Entry(string Name, string Sha1, Sys83AutoplayProfile Autoplay, string? Switches = null);
}
