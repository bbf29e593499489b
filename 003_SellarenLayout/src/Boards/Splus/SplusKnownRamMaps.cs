namespace Sellaren.Layout.Boards.Splus;

/// <summary>
/// Known S+ title autoplay maps, matched per ROM set by the program ROM's
/// SHA-1 and the data ROM's.
/// </summary>
public static class SplusKnownRamMaps
{
    /// <summary>The matched map: the title, and its autoplay gesture.</summary>
    public sealed record Entry(string Name, string Sha1, string SlaveSha1, SplusAutoplayProfile Autoplay);

    /// <summary>
    /// Find matches only when both hashes match, ignoring case. A set without a data ROM passes a
    /// null data hash, which never equals an entry's, so this entry needs its data ROM too.
    /// </summary>
    private static readonly Entry[] Entries =
    [
        new("Wild Cherry (SP1271, SS3758 5c 1 line 97.41%)",
            "7114652A733B26CD711DBE4D65DDE065BA73619F",
            "7002E0C1AF119FC509A93B006037E8E97178310A",
            new SplusAutoplayProfile
            {
                Credit = [0x1020],
                CellBytes = 4,
                Bcd = true,
                CreditUnitPence = 5,
                Spin = 14,
                BetOne = 16,
                MaxBet = 17,
                CashOut = 18,
                CoinPence = 5,
                MaxCoinsBet = 5
            })
    ];

    /// <summary>The map for a ROM set, or null when nothing is known.</summary>
    public static Entry? Find(string programSha1, string? slaveSha1) => Entries.FirstOrDefault(e =>
        string.Equals(e.Sha1, programSha1, StringComparison.OrdinalIgnoreCase)
        && string.Equals(e.SlaveSha1, slaveSha1, StringComparison.OrdinalIgnoreCase));
}
