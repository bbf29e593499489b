/*
 * Maps program ROM SHA-1 hashes, matched without regard to case, to what is known about each ROM:
 * its name, alpha display orientation, hopper coin value and an optional autoplay profile with
 * prices per stake key. Find returns an entry or null, and AutoplayFor turns an entry's stored
 * profile into one priced for a given stake. CoinMech sits above Roms because static initializers
 * run in textual order and every entry reads it; declared below, their Coins would be null.
 */
using System;
using System.Collections.Generic;

namespace Sellaren.Layout.Boards.Mpu5;

internal static class Mpu5KnownRoms
{
    internal sealed record Entry(string Name, bool AlphaPosition0Leftmost)
    {
        /// <summary>
        /// Defaults to 100 when an entry leaves it unset, as every entry here does.
        /// </summary>
        public int HopperCoinPence { get; init; } = 100;

        public Mpu5AutoplayProfile? Autoplay { get; init; }

        public IReadOnlyDictionary<int, int>? PriceByStakeKey { get; init; }

        /// <summary>
        /// Returns a priced copy only when the entry has both a profile and a price for that key;
        /// for Addams Family, key 3 yields PriceOfPlay 25 and key 2 yields null, while the stored
        /// profile keeps PriceOfPlay 0.
        /// </summary>
        public Mpu5AutoplayProfile? AutoplayFor(int stakeKey) =>
            Autoplay is not null && PriceByStakeKey is not null && PriceByStakeKey.TryGetValue(stakeKey, out var price)
                ? Autoplay with { PriceOfPlay = price }
                : null;
    }

    /// <summary>
    /// Null for an unknown hash; lowercase hex matches too.
    /// </summary>
    public static Entry? Find(string sha1) => Roms.TryGetValue(sha1, out var entry) ? entry : null;

    // The coin mech profiles shared by every entry below.
    internal static readonly Mpu5CoinProfile[] CoinMech =
    [
        new(56, 10), new(208, 20), new(176, 50), new(88, 100), new(248, 200),
    ];

    // Known program ROMs by SHA-1: each one's alpha display orientation and an autoplay
    // profile, priced per stake key.
    private static readonly Dictionary<string, Entry> Roms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["7BA256D331AD2E17A640B15A4DF073224B3A8C07"] = new("Addams Family (m5addamsh)", true)
        {
            Autoplay = new()
            {
                Credit = [new(0xFFFF_0758, 2)],
                Bank = [new(0xFFFF_075A, 4)],
                Start = 32,
                Holds = [37, 38, 39],
                Other = [33, 34, 35, 36, 47],
                Collect = 47,
                Coins = Mpu5KnownRoms.CoinMech,
                PriceOfPlay = 0,
            },
            PriceByStakeKey = new Dictionary<int, int> { [1] = 10, [3] = 25 },
        },
        ["9BB03D2AEA09301B0AEA74D311A167AA9BF83CD7"] = new("Gold Rush Stampede base unit (gr3b03)", true)
        {
            Autoplay = new()
            {
                Credit = [new(0xFFFF_05D4, 2)],
                Bank = [new(0xFFFF_05D6, 4)],
                Start = 32,
                Holds = [33, 34, 35],
                Other = [36, 37, 38],
                Coins = Mpu5KnownRoms.CoinMech,
                PriceOfPlay = 0,
            },
            PriceByStakeKey = new Dictionary<int, int> { [4] = 30 },
        },
        ["B5E0860C4A2783E6E49EAB4FD113BCAFAC83DE88"] = new("Barking Mad (bark06)", false)
        {
            Autoplay = new()
            {
                Credit = [new(0xFFFF_0526, 2)],
                Bank = [new(0xFFFF_052C, 4)],
                Start = 32,
                Holds = [34, 35, 36],
                Other = [33, 37],
                Collect = 37,
                Coins = Mpu5KnownRoms.CoinMech,
                PriceOfPlay = 0,
            },
            PriceByStakeKey = new Dictionary<int, int> { [4] = 30 },
        },
    };
}
