/*
 * Maps the SHA-1 of a known Scorpion 2 dump to an Entry holding its display name, two
 * switch-setting strings and, optionally, credit autoplay locators and payout slides. A caller
 * passes the dump's hex digest to Find, which looks it up case-insensitively and returns null for
 * a dump not in the table. The table is built once, when the class is first used.
 */
namespace Sellaren.Layout.Boards.Scorpion2;

/// <summary>
/// The switch settings, credit autoplay locators and payout slides of known Scorpion 2 dumps, by the SHA-1 of the dump.
/// </summary>
internal static class Scorpion2KnownRamMaps
{
    /// <summary>
    /// These values match the Input column of Scorpion2Panel.PlayerButtons: cancel 8, holds 9 to
    /// 11, collect 12, exchange 16 and start 18.
    /// </summary>
    private const int Cancel = 8;
    private const int Hold1 = 9;
    private const int Hold2 = 10;
    private const int Hold3 = 11;
    private const int Collect = 12;
    private const int Exchange = 16;
    private const int Start = 18;
    /// <summary>
    /// Inputs 19 and 20 have no row in Scorpion2Panel; the Big Breakfast entry lists them among its
    /// Other inputs.
    /// </summary>
    private const int TakeBigBreakfast = 19;
    private const int TakeFeature = 20;
    /// <summary>
    /// Same text as the MameSwitches written out in the Super Multi Nudge and Doctor Who entries.
    /// </summary>
    private const string DrWhoPorts = "00 00 00 01 0F 00 07 0F 00 00 00 00";
    /// <summary>
    /// Same text as the Big Breakfast entry's MameSwitches.
    /// </summary>
    private const string BigBreakfastPorts = "00 00 00 00 01 00 00 00 00 00 00 00";

    /// <summary>
    /// Unlike Scorpion2KnownSwitchPresets.Entry, both switch strings are non-nullable here.
    /// Autoplay and Payout are init properties, so an entry can omit either one and read back null.
    /// </summary>
    internal sealed record Entry(string Name, string Switches, string MameSwitches)
    {
        /// <summary>The credit autoplay locators, or <c>null</c> for a dump with none.</summary>
        public Scorpion2AutoplayProfile? Autoplay { get; init; }

        /// <summary>The payout slides the dump's layout dispenses, or <c>null</c> when none are set.</summary>
        public IReadOnlyList<Scorpion2SlideProfile>? Payout { get; init; }
    }

    /// <summary>
    /// The OrdinalIgnoreCase comparer lets a lowercase digest match its uppercase key. A duplicate
    /// key in the initializer would throw while the type initializes.
    /// </summary>
    public static Entry? Find(string sha1) => Maps.GetValueOrDefault(sha1);

    /// <summary>
    /// Shared by the Doctor Who and Big Breakfast entries. It must stay above Maps: static field
    /// initializers run in textual order, so if it were moved below, those entries would capture
    /// null for Payout.
    /// </summary>
    private static readonly Scorpion2SlideProfile[] BfmTubes =
    [
        new Scorpion2SlideProfile(1, 20),
        new Scorpion2SlideProfile(2, 20),
        new Scorpion2SlideProfile(3, 100),
        new Scorpion2SlideProfile(4, 20),
    ];

    /// <summary>The known dumps' maps, by the SHA-1 of the dump.</summary>
    private static readonly IReadOnlyDictionary<string, Entry> Maps = new Dictionary<string, Entry> (StringComparer.OrdinalIgnoreCase)
    {
        ["0E2F44FA64DFA342752E53E9D514CA64E70B3046"] = new Entry(
            "Super Multi Nudge (MAME sc2smnud, drwho ports; strobe 3 switch 1 closed)",
            Switches:     "00 00 00 03 0F 00 07 0F 00 00 00 00",
            MameSwitches: "00 00 00 01 0F 00 07 0F 00 00 00 00")
        {
            Autoplay = new Scorpion2AutoplayProfile
            {
                Credit = [new Scorpion2RamCellProfile(542, 2, 0, 549), new Scorpion2RamCellProfile(138, 2, 1)],
                Bank = [new Scorpion2RamCellProfile(544, 2, 1)],
                Start = 18,
                Holds = [9, 10, 11],
                Other = [12],
                Collect = 12,
                Coins = [10, 20, 50, 100, 0],
                PriceAddress = 549,
            },
            Payout = [new Scorpion2SlideProfile(3, 100)],
        },

        ["876A812F69903FD99F896B35EEAF132C215B0035"] = new Entry(
            "Doctor Who The Timelord (MAME sc2drwho, drwho ports; strobe 3 switch 1 closed, the layout's percentage key 9)",
            Switches:     "00 00 00 03 0F 00 09 0F 00 00 00 00",
            MameSwitches: "00 00 00 01 0F 00 07 0F 00 00 00 00")
        {
            Autoplay = new Scorpion2AutoplayProfile
            {
                Credit = [new Scorpion2RamCellProfile(6583, 2, 10)],
                Bank = [new Scorpion2RamCellProfile(6837, 2, 10)],
                Start = 18,
                Holds = [9, 10, 11],
                Other = [12, 8, 16],
                Collect = 12,
                Coins = [10, 20, 50, 100, 0],
                PriceOfPlay = 20,
            },
            Payout = BfmTubes,
        },

        ["25EE10138BDDF453588E3C458268533A88A51217"] = new Entry(
             "Big Breakfast (MAME sc2brkfs, bbrkfst ports; the layout's doors, stake, GBP 6 token jackpot and percentage keys)",
             Switches:     "00 00 00 1B 0F 04 0A 00 00 00 00 00",
             MameSwitches: "00 00 00 00 01 00 00 00 00 00 00 00")
        {
          Autoplay = new Scorpion2AutoplayProfile
          {
              Credit   = [new Scorpion2RamCellProfile(6721, 2, 5)],
              Bank     = [new Scorpion2RamCellProfile(6700, 2, 10)],
              Start    = 18,
              Holds    = [9, 10, 11],
              Other    = [12, 8, 16, 19, 20],
              Collect  = 12,
              Coins    = [10, 20, 50, 100, 0],
              PriceOfPlay = 20,
          },
          Payout = BfmTubes,
        },
    };
}
