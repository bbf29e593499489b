using Sellaren.Core.Boards.Sru;

namespace Sellaren.Layout.Boards.Sru;

/// <summary>The SRU games this side can recognise, each with its card checksum, outputs,
/// switches, coins and autoplay profile, copied in by hand.</summary>
public static class SruKnownGames
{
    /// <summary>One SRU game's identity and what its switches, outputs and coins mean.
    /// <c>Sha1</c> is the card's SHA1, the key a game is found by.</summary>
    public sealed record Entry(string Name, string Sha1, int CardKilobytes, SruOutputMap Outputs, string Switches, int Start, IReadOnlyList<SruCoinProfile> Coins, SruAutoplayProfile Autoplay);

    /// <summary>The coin profiles given, as a list.</summary>
    private static IReadOnlyList<SruCoinProfile> Coins(params SruCoinProfile[] coins) => coins;

    /// <summary><c>ewnb</c> and <c>ewna</c> (MAME <c>j_ewnb</c>/<c>j_ewna</c>, SHA1 <c>6EC67285CEC115E3B8A2905F6AD85768D1B5B713</c>, set <c>ewn1-3.bin</c>, 3K card).</summary>
    public static readonly SruOutputMap EachWayNudger = new()
    {
        Meters = [29, 30, 31, 32, 39, 40],
        Display = 33,
        PayoutCash = 53, PayoutToken = 54,
        Lockout = 55,
    };

    /// <summary><c>duda</c> (MAME <c>j_duda</c>, SHA1 <c>8896D12C6BCF8C735F35EAFBAF54284BA33FB5F2</c>, set <c>set1-1-3.bin</c>, 3K card).</summary>
    public static readonly SruOutputMap NudgeDoubleUp = EachWayNudger with { Meters = [29, 30, 31, 32, 39, 40, 50], };

    /// <summary>Lucky 2's rev 9 (MAME <c>j_lt</c>, SHA1 <c>12E0A086988420BBAF7317DCE30387554BF4069E</c>, ROMs <c>LT_9_1-4.BIN</c>, 4K card).</summary>
    public static readonly SruOutputMap LuckyTwos = new()
    {
        Meters = [28, 29, 30, 31, 32, 39, 40],
        Display = 33,
        PayoutCash = 53, PayoutToken = 54,
        Lockout = 55, Lockout50p = 42,
        ExtraLamps = true,
    };

    /// <summary>Every game this layer recognises.</summary>
    private static readonly Entry[] Entries =
    [
        new("Each Way Nudger (MAME j_ewnb, ewn1-3.bin)", "6EC67285CEC115E3B8A2905F6AD85768D1B5B713", 3, EachWayNudger, "80 00 00", 14,
            Coins(new(20, 5), new(21, 10), new(23, 50)),
            new SruAutoplayProfile
            {
                Credit = [3075],
                CreditUnitPence = 5,
                Start = 14,
                Holds = [8, 9, 10],
                Other = [13, 15, 16],
                Coins = [new(20, 5), new(21, 10)],
                CashPayoutPence = 10, TokenPayoutPence = 10,
                PriceOfPlay = 10,
            }),
        new("Nudge Double Up Deluxe (MAME j_duda, set1-1-3.bin)", "8896D12C6BCF8C735F35EAFBAF54284BA33FB5F2", 3, NudgeDoubleUp, "80 00 00", 14,
            Coins(new(20, 5), new(21, 10), new(23, 50)),
            new SruAutoplayProfile
            {
                Credit = [3075],
                CreditUnitPence = 5,
                Start = 14,
                Holds = [8, 9, 10],
                Other = [13, 15, 16],
                Coins = [new(20, 5), new(21, 10)],
                CashPayoutPence = 10, TokenPayoutPence = 10,
                PriceOfPlay = 10,
            }),
        new("Lucky 2's revision 9 (MAME j_lt, LT_9_1-4.BIN)", "12E0A086988420BBAF7317DCE30387554BF4069E", 4, LuckyTwos, "00 00 00", 14,
            Coins(new(21, 10), new(23, 50)),
            new SruAutoplayProfile
            {
                Credit = [3075],
                CreditUnitPence = 10,                     // this game's start credit is 10p, not 5p
                Start = 14,
                Holds = [8, 9, 10],
                Other = [12, 13, 15, 16],
                Coins = [new(21, 10)],
                CashPayoutPence = 20, TokenPayoutPence = 10,        // 0x14 and 0x0A
                PriceOfPlay = 10,
            }),
    ];

    /// <summary>The entry for the game with <paramref name="sha1"/>, or <c>null</c>.</summary>
    /// <param name="sha1">The card's printable 40-character checksum; compared case-insensitively.</param>
    /// <returns>The game's entry, or <c>null</c> when no row names this checksum.</returns>
    public static Entry? Find(string sha1) => Entries.FirstOrDefault(e => string.Equals(e.Sha1, sha1, StringComparison.OrdinalIgnoreCase));
}
