namespace Sellaren.Layout.Boards.Space;

/// <summary>
/// The known game variants for board <c>space</c> and their RAM maps, keyed by the
/// program ROM's SHA-1.
/// </summary>
public static class SpaceKnownRamMaps
{
    /// <summary>The default start input.</summary>
    public const int DefaultStartInput = 8;

    /// <summary>
    /// The coin mechs' lines and their values in pence.
    /// </summary>
    public static readonly IReadOnlyList<SpaceCoinProfile> Coins =
    [
        new(16, 10), new(8, 20), new(64, 50), new(128, 100),
    ];

    /// <summary>The entries, keyed by the program ROM's SHA-1.</summary>
    private static readonly Entry[] Entries =
    [
        new(
            "Hi De Hi (hh525p9a, hh525p9b)",
            "172F35FA0C74E4C25E9CD3B9AC16FCC3B0C35511",
            new SpaceAutoplayProfile
            {
                Credit = [3870],
                Bank = [3882, 3885],
                CellBytes = 2,
                CreditUnitPence = 10,
                BankUnitPence = 10,
                Start = DefaultStartInput,
                Holds = [11, 12, 13],
                Other = [14, 15, 16],
                Collect = 10,
                TubePence = [0, 0, 20, 20, 0, 0, 0, 0],
                Coins = Coins,
                PriceOfPlay = 20,
            }),
    ];

    /// <summary>The known entry for this program ROM, or <see langword="null"/>.</summary>
    public static Entry? Find(string sha1) =>
        Entries.FirstOrDefault(e => string.Equals(e.Sha1, sha1,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>One known machine: its program ROM and its autoplay map.</summary>
    public sealed record Entry(string Name, string Sha1, SpaceAutoplayProfile Autoplay);
}
