/*
 * Maps the SHA-1 of a known Scorpion 2 dump to a name and switch settings only, with no autoplay
 * or payout data; none of its hashes also appears in Scorpion2KnownRamMaps. Find looks a digest up
 * case-insensitively and returns null for an unknown dump.
 */
namespace Sellaren.Layout.Boards.Scorpion2;

/// <summary>
/// The switch settings of known Scorpion 2 dumps, by the SHA-1 of the dump.
/// </summary>
internal static class Scorpion2KnownSwitchPresets
{
    /// <param name="Switches">The switch inputs held shut for the dump.</param>
    internal sealed record Entry(string Name, string? Switches, string? MameSwitches);

    /// <summary>
    /// A private copy of the same text as Scorpion2KnownRamMaps.DrWhoPorts, so editing one leaves
    /// the other unchanged. Most entries use it as Switches with MameSwitches null; Gold Reserve
    /// instead uses it as MameSwitches, beside its own Switches string.
    /// </summary>
    private const string DrWhoPorts = "00 00 00 01 0F 00 07 0F 00 00 00 00";

    /// <summary>
    /// A duplicate key here, even one that differs only in letter case, would make the collection
    /// initializer throw while the type initializes.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Entry> Presets = new Dictionary<string, Entry> (StringComparer.OrdinalIgnoreCase)
    {
        ["AEE8A1AF609921A0B33DB7B460E4A58517BF9276"] = new ("Easy Money (MAME sc2easy, drwho ports)", DrWhoPorts, null),
        ["56A12BB96FE7CCE07734842F6C5581648154154E"] = new ("Hey Presto (MAME sc2heypr, drwho ports)", DrWhoPorts, null),
        ["A9D86ED16FC2FF2B83B60E48A1704B4E189C3AC7"] = new ("Majestic Bells (MAME sc2majes, drwho ports)", DrWhoPorts, null),
        ["FA0B7BB8F23A86AFF3B2370B39639DCEBE908097"] = new ("Majestic Bells DX GBP 10 (no MAME set; sc2majes's drwho ports)", DrWhoPorts, null),
        ["1FA06C834397F97E3723091EB331ADAB91E3D720"] = new ("Make A Million GBP 10 (MAME sc2mam, drwho ports)", DrWhoPorts, null),
        ["168743D4D116850C3C23DB3CD0149C7F5F8B4DA3"] = new ("Make A Million GBP 8 (MAME sc2mam3, drwho ports)", DrWhoPorts, null),
        ["6A2814735E0894BB5152CBA8F90D98CFA98C250B"] = new ("Road To Wembley (MAME sc2wembl9, drwho ports)", DrWhoPorts, null),
        ["9BC8BC3D1BE1F282573A3AD6994F06EE7BB64DFD"] = new ("Surprise Surprize (MAME sc2suprz2, drwho ports)", DrWhoPorts, null),
        ["34DFE67F8CBDF1CBA806DCC7A3E872A8B59747D3"] = new ("Along The Prom (MAME sc2prom, drwho ports)", DrWhoPorts, null),
        ["B5D35704DA425E7CA84500071F34B4D65D87B9FA"] = new ("Party Time (MAME sc2ptytm1, drwho ports)", DrWhoPorts, null),
        ["8A31C67641BCE3C2160BB1C651535902374349B4"] = new ("Round The Town (MAME sc2town1, drwho ports)", DrWhoPorts, null),
        ["7E122A9D48F49648FEEEB3FE430013402A5DC8D7"] = new ("Gold Reserve (MAME sc2goldr1, drwho ports; strobe 3 switch 1 closed)",
            Switches: "00 00 00 03 0F 00 07 0F 00 00 00 00", MameSwitches: DrWhoPorts),

    };

    /// <summary>
    /// A found entry may still carry null Switches or MameSwitches, so callers check each one
    /// separately.
    /// </summary>
    public static Entry? Find(string sha1) => Presets.GetValueOrDefault(sha1);
}
