/*
 * Keeps a small table of recognised AceSys1 program ROMs, each keyed by its hex SHA-1 and carrying
 * autoplay settings, plus the coin lines shared by them and by profiles that set none; Find looks
 * a ROM up by hash.
 */
namespace Sellaren.Layout.Boards.AceSys1;

/// <summary>AceSys1 ROMs the editor recognises on their own.</summary>
public static class AceSys1KnownRamMaps
{
    /// <summary>
    /// The Pound Sterling entry uses this as its Start input.
    /// </summary>
    public const int DefaultStartInput = 19;

    public sealed record Entry(string Name, string Sha1, AceSys1AutoplayProfile Autoplay);

    /// <summary>The known coin lines.</summary>
    public static readonly IReadOnlyList<AceSys1CoinProfile> Coins =
    [
        new(Line: 1 << 1, Pence: 10),
        new(Line: 1 << 0, Pence: 20),
        new(Line: 1 << 3, Pence: 50),
        new(Line: 1 << 4, Pence: 100),
    ];

    // Pound Sterling.
    private static readonly Entry[] Entries =
    [
        new("Pound Sterling (pstrling.bin)", "4CBE1205FA22E54B730F1FA5C01151368F35ED5F", new AceSys1AutoplayProfile
        {
            Credit = [0x8357], Bank = [],
            CellBytes = 1,
            CreditUnitPence = 10,
            Start = DefaultStartInput,
            Holds = [8, 9, 10],
            Other = [24],
            Collect = 11, TubePence = [20, 0, 10, 0],
            Coins = Coins, PriceOfPlay = 10
        }),
    ];

    /// <summary>
    /// Matching ignores case, so lowercase hex still finds the uppercase hashes stored here; an
    /// unknown hash gives null.
    /// </summary>
    public static Entry? Find(string sha1) => Entries.FirstOrDefault(e => string.Equals(e.Sha1, sha1, StringComparison.OrdinalIgnoreCase));
}
