using System;
using System.Linq;
using Sellaren.Core.Boards.Sys85;

namespace Sellaren.Layout.Boards.Sys85;

/// <summary>
/// Where known System 85 programs keep their credit, holds, coins and service
/// switches, looked up by the program ROM's SHA-1.
/// </summary>
public static class Sys85KnownRamMaps
{
    /// <summary>The attract switches unheld.</summary>
    public const string DefaultSwitches = "00 00 00 60 00";

    /// <summary>The program's start-game input.</summary>
    public const int DefaultStartInput = 17;

    /// <summary>
    /// Hashes may be written in either case, because Find ignores case.
    /// </summary>
    private static readonly Entry[] Entries =
    [
        new("Cash Explosion 2p (2pceic1/2pceic2, MAME b85cexpl)",
            "EF7DC5B413E5F2C6A843260D5836458927ADA12A",
            new Sys85AutoplayProfile
            {
                Credit = [1628],
                Bank = [],
                CellBytes = 2,
                CreditUnitPence = 2,
                PaidOut = 284,
                PaidOutUnitPence = 2,
                Start = DefaultStartInput,
                Holds = [9, 10, 11, 12],
                Collect = 13,
                Other = [8, 14],
                Coins = [new(2, 50), new(3, 100)],
                PriceOfPlay = 2,
            },
            Switches: DefaultSwitches)
    ];

    /// <summary>
    /// Returns null when no entry matches, including when sha1 is null.
    /// </summary>
    public static Entry Find(string sha1) =>
        Entries.FirstOrDefault(e => string.Equals(e.Sha1, sha1, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Switches defaults to null and CoinRow to 0 when an entry leaves them out.
    /// </summary>
    public sealed record Entry(string Name, string Sha1, Sys85AutoplayProfile Autoplay, string Switches = null, int CoinRow = 0);
}
