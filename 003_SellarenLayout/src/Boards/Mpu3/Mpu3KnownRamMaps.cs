using System;
using System.Collections.Generic;
using System.Linq;

namespace Sellaren.Layout.Boards.Mpu3;

/// <summary>Carried maps for games with no daughterboard map of their own.</summary>
/// <remarks>
/// They live with the tool because they stand in for a file that does not exist.
/// </remarks>
public static class Mpu3KnownRamMaps
{
    public const string DefaultSwitches = "00 00 00 00 00 00";

    /// <summary>
    /// Match ignores case. Every entry has a hash, so a null hash finds nothing.
    /// </summary>
    public static Entry? Find(string? sha1) =>
        Entries.FirstOrDefault(e => string.Equals(e.Sha1, sha1, StringComparison.OrdinalIgnoreCase));

    /// <summary>A ROM that identifies a game on a board of its own, for a mod whose program ROM does not.</summary>
    public static string? FindCharacteriser(string? sha1, out string? name)
    {
        // The first matching pair wins. The name is set only on a match.
        foreach (var (fromSha1, toSha1, carries) in Characterisers)
        {
            if (!string.Equals(fromSha1, sha1, StringComparison.OrdinalIgnoreCase)) continue;
            name = carries;
            return toSha1;
        }

        name = null;
        return null;
    }

    /// <summary>
    /// Credit is BCD in 5p units, so a credit byte of 0x12 reads as 12 units, which is 60p. A bank
    /// of 0x0014 is 20 units, which is 200p.
    /// </summary>
    private static readonly Entry[] Entries =
    [
        // Cabaret 50 DX (MAME m3cabret).
        new("Cabaret 50 DX (cab50.p1-p3, MAME m3cabret)", "D977D8E929CD668C07C31A9E09DB3EB50523521E",
            new Mpu3AutoplayProfile
            {
                // Credit is a single BCD byte in 5p units; the bank a two-byte binary
                // magnitude in 10p units.
                Credit = [0x8a],
                Bank = [0x8d],
                CellBytes = 1,
                Bcd = true,
                BankCellBytes = 2,
                BankBcd = false,
                CreditUnitPence = 5,
                BankUnitPence = 10,
                Start = 9, Holds = [1, 2, 3, 4], Collect = 12,
                Other = [10], SlidePence = [10],
                Coins = [new(0, 10), new(1, 20)],
                PriceOfPlay = 5,
            }, null, [5, 13, 21, 29]),
    ];

    // A ROM whose own bytes match no entry, pointed at the one that identifies its game.
    private static readonly (string FromSha1, string ToSha1, string Name)[] Characterisers =
    [
        ("093B14D299496B28775C9E12A8F8B4D39D47477A",
            "C000",
            "Naughty But Nice (nn2-1, MAME m3nnice)")
    ];

    /// <summary>
    /// Switches and CoinInputs may be left out, and then the entry gives none of its own.
    /// </summary>
    public sealed record Entry(
        string Name,
        string Sha1,
        Mpu3AutoplayProfile Autoplay,
        string? Switches = null,
        IReadOnlyList<int>? CoinInputs = null);
}
