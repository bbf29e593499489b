namespace Sellaren.Layout.Boards.M1ab;

/// <summary>
/// Display-RAM maps whose display bank is physically swapped relative to the game's own
/// <c>CREDIT</c>/<c>BANK</c> offsets, so the hardware runs at a different set-up point to its
/// display labels.
/// </summary>
public static class M1abKnownRamMaps
{
    /// <summary>
    /// A game's known map, found by its rom's SHA-1. <c>Switches</c> is a default switch string
    /// in hex bytes, or null to keep the file's default switches.
    /// </summary>
    public sealed record Entry(
        string Name,
        string Sha1,
        M1abAutoplayProfile Autoplay,
        string? Switches = null);

    /// <summary>
    /// Both known entries use this input as their Start.
    /// </summary>
    public const int DefaultStartInput = 47;

    /// <summary>
    /// Matches the hex digest in either case and returns null for an unknown rom.
    /// </summary>
    public static Entry? Find(string sha1) =>
        Entries.FirstOrDefault(e => string.Equals(e.Sha1, sha1, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each Switches string is eight hex bytes. SlidePence holds four values, and Bank holds two
    /// offsets against Credit's one.
    /// </summary>
    private static readonly Entry[] Entries =
    {
        new("Gladiators (sa4-639)", "749F6CB8EF7C2EF9C9634CE59719406EB0C89744",
            new M1abAutoplayProfile(){Credit = new ushort[]{1740}, Bank = new ushort[]{1145, 1147}, CreditUnitPence = 10, BankUnitPence = 10, Start = 47, Holds = new int[]{41, 42, 43}, Collect = 45, Other = new int[]{40, 46}, Coins = new M1abCoinProfile[]{new M1abCoinProfile(1, 20), new M1abCoinProfile(2, 50), new M1abCoinProfile(3, 100)}, PriceOfPlay = 20, SlidePence = new[] { 20, 20, 100, 20 }},
            Switches: "00 1C 00 00 00 80 40 00"),
        new("Eastenders Queen Vic (sa6-173)", "4C81B167A7CE2D91D5D97725E51347BDF3C9581D",
            new M1abAutoplayProfile(){Credit = new ushort[]{1738}, Bank = new ushort[]{1208, 1210}, CreditUnitPence = 1, BankUnitPence = 10, Start = 47, Holds = new int[]{41, 42, 43}, Collect = 45, Other = new int[]{40, 46, 32, 34, 35}, Coins = new M1abCoinProfile[]{new M1abCoinProfile(1, 20), new M1abCoinProfile(2, 50), new M1abCoinProfile(3, 100)}, PriceOfPlay = 20, SlidePence = new[] { 20, 20, 100, 20 }},
            Switches: "00 1C 00 00 00 00 40 00"),
    };
}
