using System;
using System.Collections.Generic;

namespace Sellaren.Layout.Boards.Scorpion5;

/// <summary>
/// Known Scorpion5 ROM dumps and their defaults.
/// </summary>
internal static class Scorpion5KnownRoms
{
    /// <summary>
    /// 5p/10p/20p/50p/£1 coin profile.
    /// </summary>
    internal static readonly Scorpion5CoinProfile[] CoinSet0 =
    [
        new Scorpion5CoinProfile(4, 10),
        new Scorpion5CoinProfile(3, 20),
        new Scorpion5CoinProfile(2, 50),
        new Scorpion5CoinProfile(1, 100),
        new Scorpion5CoinProfile(6, 200)
    ];

    /// <summary>One shipping Scorpion5 build and its switch classification.</summary>
    internal sealed record Entry(string Name)
    {
        /// <summary>The switch payload.</summary>
        public string? Switches { get; init; }

        /// <summary>The live "Dip1" value.</summary>
        public int? Dip1 { get; init; }

        /// <summary>Why <see cref="Dip1"/> is known.</summary>
        public string? Dip1Reason { get; init; }

        /// <summary>
        /// Null when the build has no autoplay data.
        /// </summary>
        public Scorpion5AutoplayProfile? Autoplay { get; init; }
    }

    /// <summary>Keyed by the dump's SHA1 hex.</summary>
    private static readonly Dictionary<string, Entry> Roms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["fb4f27c4847b04db6eb1341055b9509a1f9fcae8"] = new Entry("777 Heaven (95428102)")
        {
            Switches = "00 00 00 00 01 00 00 00 00 00 00 00 0E 00 00 00",
            Autoplay = new Scorpion5AutoplayProfile
            {
                Credit = new[] { new Scorpion5RamCellProfile(16786476, 4) },
                Bank = new[] { new Scorpion5RamCellProfile(16786332, 4), new Scorpion5RamCellProfile(16786764, 4) },
                Start = 18,
                Holds = new[] { 9, 10, 11 },
                Other = new[] { 16, 40 },
                Collect = 8,
                Coins = CoinSet0,
                PriceOfPlay = 50
            }
        }
    };

    /// <summary>
    /// Null for an unknown hash; matching ignores case, so upper- and lowercase hex both find the
    /// entry.
    /// </summary>
    public static Entry? Find(string sha1) => Roms.TryGetValue(sha1, out Entry? rom) ? rom : null;
}
