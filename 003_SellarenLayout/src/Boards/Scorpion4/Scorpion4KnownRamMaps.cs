namespace Sellaren.Layout.Boards.Scorpion4;

/// <summary>
/// Where the wager, credit and hopper cells of the Scorpion 4 programs lie in retained
/// memory. Each machine lays its own memory out differently, so the cells are keyed by
/// the program ROM they were found on.
/// </summary>
public static class Scorpion4KnownRamMaps
{
    /// <summary>
    /// The program ROMs whose address block carries no parallel-hopper port.
    /// </summary>
    static readonly HashSet<string> NoParallelHoppers = new(StringComparer.OrdinalIgnoreCase)
    {
        "F24C76007D3963DDAB9B0AB719C43124ED621E3F", "17F5029FD19199E5E2BBFF980A8BF78DB0DA05E2", "B15AFF9646FED5F0F5DCCA08433EEDF83EE03AD7",
        "94F6DF845D922BB0307D91113E0FF771C2AF4C7D", "990ADBAAF93405FFE15B569C4FF721076221143B", "C973F1B3E8F5895CF6C93402D6D3A33AF22EB811",
        "17195298B67030DEF5060CB50A46C4881417C3A6", "C1FA038666179082B521EB0851874FB0F6BD916D", "EDD68DE44E8F7FA310F258B6ACEBDE3BAA2DE793",
        "B1DDB5075321B060576A1AEB5FB0F01545C66EE4", "104234F66D2A5C3CD307727DA57A5E0F9FD0CF00", "80440BCD14562261EBC03D88C25C912D148407D9",
        "AE53986216D54DCD0A50DC4C00E69746E2E8C453", "2436EF722987AEBD4A3D54A6BAA9E43BFDF67057", "137D2F9A4B3ED8E041B61CC195C32655E8F2C7AD",
        "139C40ADF2F9F70D52E0EF98AFACE7AB036C1672", "91CC2C458F20F1E570AC0251932E1153A09A3288", "FA59759410ACA675BC0A6FB5E7CF0CA52B9AD4F4",
        "06E65AAAC7C9E390D874CB723EFB25267C30E325", "FD3DD488EF4B50C782BA8414E338D6A31EA82646", "220BB9C7FF11E9D302E6F61E53270AD7A7B9D156",
        "CA629CBE055B244BC864256C2F423D04CB868D67", "1E4A92C2262F3E9287AB7FF7617E4DB4E97692C9", "68C90D3F2DCBC668F3E25D165D6D01E3465C8823",
    };

    /// <summary>Whether a board's parallel-hopper block is unused, by its program ROM.</summary>
    public static bool ParallelHoppersUnused(string sha1) => NoParallelHoppers.Contains(sha1);

    /// <summary>The accounting chart known for a program ROM, if any.</summary>
    public static Scorpion4AccountingProfile? FindAccounting(string sha1) => KnownAccounting.GetValueOrDefault(sha1);

    /// <summary>The autoplay chart known for a program ROM, if any.</summary>
    public static Scorpion4AutoplayProfile? Find(string sha1) => Known.GetValueOrDefault(sha1);

    /// <summary>The autoplay chart, where one is known for a machine.</summary>
    static readonly Dictionary<string, Scorpion4AutoplayProfile> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["7E05B9E2FA7D45283EA4C5B06211E539BD63F3B4"] = new Scorpion4AutoplayProfile
        {
            Credit = [new(6374)],
            Bank = [new(6574)],
            Start = 20,
            Holds = [10, 11, 12, 16],
            Other = [8, 17, 18, 64, 65, 66, 67, 68],
            Collect = 9,
            Coins = [100, 50, 20, 10, 0, 5],
            CoinPulseMs = 100,
            HopperCoins = [0, 0, 100],
            PriceOfPlay = 100,
            Stake = new Scorpion4RamCellProfile(48948)
        },
    };

    /// <summary>The accounting chart, where one is known for a machine.</summary>
    static readonly Dictionary<string, Scorpion4AccountingProfile> KnownAccounting = new(StringComparer.OrdinalIgnoreCase)
    {
        ["057DAE9AEFB18C29376888E25242B86CD9BE2475"] = new Scorpion4AccountingProfile
        {
            Credit = [new(128)],
            Wagered =
            [
                new(4160, Bytes: 4, Pence: 100), new(4176),
            ],
            Won =
            [
                new(4192, Bytes: 4, Pence: 100), new(4208),
            ],
            GamePercent = new Scorpion4RamCellProfile(4288),
        },
    };
}
