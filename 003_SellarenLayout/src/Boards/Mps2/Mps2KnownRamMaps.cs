namespace Sellaren.Layout.Boards.Mps2;

/// <summary>The known MPS2 ROMs: their play rules, coins and hopper payouts.</summary>
public static class Mps2KnownRamMaps
{
    /// <summary>All four coin slots: £1, 50p, 20p and 10p.</summary>
    public static readonly IReadOnlyList<Mps2CoinProfile> Coins = [new(20, 100), new(21, 50), new(22, 20), new(23, 10)];
    /// <summary>The pay tubes' coin values: 10p, 50p, 20p, £1.</summary>
    public static readonly IReadOnlyList<int> TubePence = [10, 50, 20, 100];
    /// <summary>The coin slots' inputs.</summary>
    public static readonly IReadOnlyList<int> CoinInputs = [.. Coins.Select(c => c.Input)];
    /// <summary>The start button's input.</summary>
    public const int DefaultStartInput = 3;

    /// <summary>
    /// Find returns the first entry whose Sha1 matches ignoring case, so each hash should appear
    /// only once. These entries reuse the Coins and TubePence lists above. Static fields initialise
    /// in textual order, so those lists must stay declared before this array, or they would still
    /// be null here.
    /// </summary>
    private static readonly Entry[] Entries =
        [
            new(
                Name: "Hi Roller (highroller1.bin + highroller2.bin)",
                Sha1: "A2C0C758B2B4ED39DED160C4DEC82819ACE54BD5",
                Autoplay: new()
                {
                    Credit = [60474], Bank = [], Start = 11, Collect = 10,
                    Holds = [4, 5, 6],
                    Other = [3, 8, 9],
                    Coins = Coins, TubePence = TubePence,
                    PriceOfPlay = 10,
                }),
            new(
                Name: "Super Nudge Gambler (sngp1.bin + sngp2.bin)",
                Sha1: "7E2706AC13E76E2ED1FB46ED9ABC7C67C9A28C86",
                Autoplay: new()
                {
                    Credit = [60588], Bank = [], CreditUnitPence = 10,
                    Start = DefaultStartInput,
                    Holds = [8, 4, 5, 6], Other = [10],
                    // the Gambler's cabinet has no £1 slot
                    Coins = [new(21, 50), new(22, 20), new(23, 10)],
                    TubePence = TubePence, PriceOfPlay = 10,
                },
                TubeOutputs: [0, 1, 2, 15]),
        ];

    /// <summary>A known ROM's profile entry, by its SHA-1.</summary>
    public static Entry? Find(string sha1) => Entries.FirstOrDefault(e => string.Equals(e.Sha1, sha1, StringComparison.OrdinalIgnoreCase));

    /// <summary>A known ROM's hopper payout, in pence.</summary>
    public static int? HopperCoinPence(string sha1) => HopperCoins.TryGetValue(sha1, out var pence) ? pence : null;

    /// <summary>Known ROMs' hopper payouts, in pence, by SHA-1.</summary>
    private static readonly Dictionary<string, int> HopperCoins = new(StringComparer.OrdinalIgnoreCase) { ["2D8368FE940D1D55E84DB4F053FAA83F5BA6FA2A"] = 50 };

    /// <summary>One known MPS2 machine's entry: its ROM pair and its play rules.</summary>
    public sealed record Entry(string Name, string Sha1, Mps2AutoplayProfile Autoplay, IReadOnlyList<int>? TubeOutputs = null);
}
