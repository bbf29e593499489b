using System;
using System.Collections.Generic;
using System.Linq;

namespace Sellaren.Layout.Boards.Impact;

/// <summary>Autoplay profiles for known program ROMs, keyed by the program-ROM SHA-1.
/// A build with no entry here is left unmodified.</summary>
public static class ImpactKnownRamMaps
{
    /// <summary>Returns the entry whose SHA-1 matches <paramref name="sha1"/> (case-insensitive),
    /// or null when the build is not listed.</summary>
    public static Entry? Find(string sha1) =>
        Entries.FirstOrDefault(e => string.Equals(e.Sha1, sha1, StringComparison.OrdinalIgnoreCase));

    /// <summary>The coin table shared by the listed builds.</summary>
    public static readonly IReadOnlyList<ImpactCoinProfile> ReelMoneyCoins =
    [
        new ImpactCoinProfile(Line: 1, Pence: 100),
        new ImpactCoinProfile(Line: 2, Pence: 50),
        new ImpactCoinProfile(Line: 4, Pence: 20),
        new ImpactCoinProfile(Line: 8, Pence: 10),
        new ImpactCoinProfile(Line: 32, Pence: 5),
    ];

    /// <summary>
    /// Static fields initialise in textual order, so this must stay below ReelMoneyCoins; placed
    /// above it, the Where call would meet null and the type would fail to load. Find takes the
    /// first SHA-1 match, so a duplicate hash hides later entries. Start, Holds and Other reuse the
    /// inputs of ImpactPanel.PlayerButtons.
    /// </summary>
    private static readonly Entry[] Entries =
    [
        new Entry(
            "Reel Money (RMoney1.hex + RMoney2.hex, MAME j6reelmn)",
            Sha1: "5D03952CE865F0AFB40A095A5F6D8D8EA5322CEB",
            new ImpactAutoplayProfile
            {
                Credit = [0x0040006Cu],
                Bank = [0x00400094u],
                CellBytes = 4,
                Start = 40,
                Holds = [43, 44, 45],
                Other = [33, 34, 35, 41, 42, 46],
                Coins = [.. ReelMoneyCoins.Where(c => c.Pence is 20 or 50 or 100)],
                PriceOfPlay = 25,
            },
            HopperSense: 80),
    ];

    /// <summary>One known build: its name, program-ROM SHA-1, autoplay profile and hopper
    /// sense value.</summary>
    public sealed record Entry(
        string Name,
        string Sha1,
        ImpactAutoplayProfile Autoplay,
        int HopperSense = 80);
}
