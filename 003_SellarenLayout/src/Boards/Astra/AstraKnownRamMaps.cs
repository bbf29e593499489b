/*
 * Looks up autoplay data for a main EPROM by its SHA-1 hex string. The data covers RAM cells for
 * credit and bank, the start, hold and other inputs, coin values and masks, the coin pulse length
 * and the price of play.
 */
namespace Sellaren.Layout.Boards.Astra;

/// <summary>Known MDB Astra runtime addresses.</summary>
public static class AstraKnownRamMaps
{
    /// <summary>
    /// Keys are compared ordinal-ignore-case, so a lower-case hash finds the same entry. The second
    /// entry sets CoinMasks but leaves Bank and HopperCoins unset, which the first entry fills.
    /// </summary>
    private static readonly Dictionary<string, AstraAutoplayProfile> Known =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["836E9E7C702C2882D03B6DD9A288EC4EE7088F10"] = new()
            {
                Credit = new[] { new AstraRamCellProfile(0xD038, 4, 1) },
                Bank = new[]
                {
                    new AstraRamCellProfile(0xD018, 4, 1),
                    new AstraRamCellProfile(0xD068, 4, 1)
                },
                Start = 0x34,
                Holds = new[] { 0x2D, 0x37, 0x36 },
                Other = new[] { 0x35, 0x29 },
                Coins = new[] { 0x00, 0x0A, 0x64, 0x14, 0x32 },
                CoinPulseMs = 100,
                HopperCoins = new[] { 0x00, 0x64 },
                PriceOfPlay = 25
            },
            ["675FD673085155FFD4211F2FB4C8E8252FE76072"] = new()
            {
                Credit = new[] { new AstraRamCellProfile(0x1ED8, 4, 1) },
                Start = 0x43,
                Holds = new[] { 0x34, 0x35, 0x36 },
                Other = new[] { 0x33, 0x3F },
                Coins = new[] { 0x64 },
                CoinMasks = new[] { 0x13 },
                CoinPulseMs = 100,
                PriceOfPlay = 30
            }
        };

    /// <summary>
    /// Returns null for any hash not in the table.
    /// </summary>
    public static AstraAutoplayProfile? Find(string sha1) => Known.GetValueOrDefault(sha1);
}
