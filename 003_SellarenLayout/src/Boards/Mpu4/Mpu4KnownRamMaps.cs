using System;
using System.Collections.Generic;

namespace Sellaren.Layout.Boards.Mpu4;

/// <summary>Verified binary RAM worksheets by the SHA-1 of their complete ROM. A fingerprint belongs to the
/// precise image analysed — a different build using the same title deliberately is not inferred from it.</summary>
internal static class Mpu4KnownRamMaps
{
    /// <summary>
    /// Keys are compared ignoring case, so a fingerprint in upper- or lower-case hex finds the same
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, Entry> Maps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["7AD988F71A3523AD2B19FA7D6CDF74D4328FB3E1"] = new("Red Hot Roll", 521, 522, 1, 540, 10)
        {
            CashOut = 1011,
            CashOutPence = 10,
        },
        ["3865C891178FEB744AD11B2DEA491350EFC48BEA"] = new("Super Streak", 712, 713, 10, 726, 1),
        ["40FE67D854FBF48959E08FDB5743E14D340C16E7"] = new("Double Chance", 365, 0, 0, 380, 1)
        {
            CreditInPence = true,
            PricePence = 30,
            Coins = [0, 0, 0, 100],
            Collect = "3:04",
        }
    };

    internal sealed record Entry(string Game, int Plays, int Remainder, int RemainderPence,
        int Bank, int BankPence)
    {
        public int CashOut { get; init; }
        public int CashOutPence { get; init; }
        public bool CreditInPence { get; init; }
        public int? PricePence { get; init; }
        /// <summary>
        /// Coins and Collect stay null unless an entry sets them, as only Double Chance does here.
        /// </summary>
        public IReadOnlyList<int> Coins { get; init; }
        public string Collect { get; init; }
    }

    /// <summary>
    /// An unknown fingerprint gives null. A null fingerprint throws, because dictionary lookups
    /// reject null keys.
    /// </summary>
    public static Entry? Find(string sha1) => Maps.TryGetValue(sha1, out var entry) ? entry : null;
}
