namespace Sellaren.Layout.Boards.Mpu2;

/// <summary>
/// Autoplay profiles recorded for known program ROMs, keyed by the program
/// ROM's SHA-1.
/// </summary>
public static class Mpu2KnownRamMaps
{
    /// <summary>Fruitopoly program ROM.</summary>
    public const string FruitopolySha1 = "01405857909E9C16EDCCBEBD2F4FC0D94C95740F";

    /// <summary>
    /// The comparison ignores case, so a lowercase hash matches too. A null or unknown hash gives
    /// null.
    /// </summary>
    public static Mpu2AutoplayProfile? Find(string? sha1) =>
        string.Equals(sha1, FruitopolySha1, StringComparison.OrdinalIgnoreCase) ? Fruitopoly : null;

    /// <summary>
    /// Fruitopoly keeps the credit in one cell at $05, each unit worth ten
    /// pence. The cabinet takes ten-pence coins on line 1 and fifty-pence
    /// coins on line 3.
    /// </summary>
    public static Mpu2AutoplayProfile Fruitopoly { get; } = new()
    {
        Credit = [0x05],
        Bank = [],
        CellBytes = 1,
        CreditUnitPence = 10,
        BankUnitPence = 10,
        Start = 0x0D,
        Holds = [9, 10, 11],
        Coins = [new(1, 10), new(3, 50)],
        PriceOfPlay = 10,
        SlidePence = [0, 0, 0, 10],
    };
}
