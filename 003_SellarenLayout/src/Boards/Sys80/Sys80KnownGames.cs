using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Sys80;

/// <summary>Title-by-title facts for known sys80 ROM sets, keyed on the SHA-1 of the set:
/// coin inputs, payout drives, autoplay shortcuts, reel optos and held switches.</summary>
public static class Sys80KnownGames
{
    /// <summary>
    /// Carried as hex text and handed unchanged to the Nudge Shuffle entry's Outputs. Nothing in
    /// this class parses it, so a damaged edit shows up only where Outputs is read. Replace it
    /// whole rather than patching pairs.
    /// </summary>
    private const string NudgeShuffleOutputs =
        "0E000E000E000E000E000E000E000E000E000E000E000E000E000E000E0000000E000E000E0000000000000000000000000000000000000000000800000000000000000000000000030103020202020000000E00020302010000020405080509050A050B070107000E0000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000400";

    /// <summary>
    /// Handed unchanged to the Bars of Gold entry's Outputs, like the table above. Its length and
    /// contents are independent of the other table, so neither can be derived from the other.
    /// </summary>
    private const string BarsOfGoldOutputs =
        "0E000E000E000E000E000E000E000E000E000E000E000E0000000000000000000000000000000000000000000000000000000000000000000000000002010000000000000202000002040000000000000000000000000000000003010000030200000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000006080609060A060B060C060D060E060F0600060106020603060406050606060704000401040204030404040504060407";

    /// <summary>The same opto fitting on each of the three reels, 400 steps a turn.</summary>
    private static FmlReelOptoProfile[] Optos(int type)
    {
        // The window depends only on the opto type, so it is looked up once and shared by all
        // three reels. The type is passed on without any range check here.
        var (start, end) = FmlReelOptoProfile.Windows(type);
        // This yields reels 0, 1 and 2. Each call builds a fresh array, so two entries using
        // Optos(10) never share profile objects.
        return [.. Enumerable.Range(0, 3).Select(r => new FmlReelOptoProfile
        {
            Reel = r, OptoType = type, IndexStart = start, IndexEnd = end, Steps = 400,
        })];
    }

    /// <param name="Name">Plaque name + dump set.</param>
    /// <param name="Sha1">SHA-1 of the concatenated ROM data.</param>
    /// <param name="Outputs">Packed output patterns, when known.</param>
    /// <param name="Coins">Coin inputs the title accepts.</param>
    /// <param name="PayoutTriacs">Tube-drive index → tube that bank runs, by plaque.</param>
    /// <param name="Autoplay">Named shortcuts onto the cabinet's switch inputs, when the title
    /// declares them.</param>
    /// <param name="ReelOptos">Per-plaque optical reel fitting, when known.</param>
    /// <param name="ClosedSwitches">Switch sense inputs a plaque's test fitting holds closed.</param>
    public sealed record Entry(
        string Name,
        string Sha1,
        string? Outputs,
        IReadOnlyList<Sys80Coin> Coins,
        IReadOnlyDictionary<int, int>? PayoutTriacs,
        Sys80AutoplayProfile? Autoplay,
        IReadOnlyList<FmlReelOptoProfile>? ReelOptos = null,
        IReadOnlyList<int>? ClosedSwitches = null);

    /// <summary>The known title whose ROM set has this SHA-1 (compared without regard to case),
    /// or null.</summary>
    public static Entry? Find(string sha1) =>
        Entries.FirstOrDefault(e => string.Equals(e.Sha1, sha1, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Find returns the first match, so a second entry with the same SHA-1 would never be reached.
    /// Hashes are stored in upper case, but a lower-case lookup still matches. A null lookup
    /// matches no entry and returns null. Coin order here is kept as listed, and two inputs may
    /// share a value, as 20 and 26 do in Clickety Click.
    /// </summary>
    private static readonly Entry[] Entries =
    [
        new(
            "Bars of Gold (PCP, three 4 KB ROMs)",
            "48F44B38ABA272CB9A1C8D3F1A2300B1A0408EF1",
            BarsOfGoldOutputs,
            Coins:
            [
                new Sys80Coin(22, 10),
                new Sys80Coin(23, 20),
                new Sys80Coin(25, 50),
            ],
            PayoutTriacs: null,
            Autoplay: null,
            ReelOptos: Optos(10)
        ),
        new(
            "Masterspy (PCP, three 4 KB ROMs)",
            "34C7CC61BA10ED1B4A5ACBED3A51B4D6315181BC",
            Outputs: null,
            Coins:
            [
                new Sys80Coin(23, 2),
                new Sys80Coin(22, 10),
                new Sys80Coin(24, 20),
                new Sys80Coin(25, 50),
            ],
            PayoutTriacs: null,
            Autoplay: null,
            ReelOptos: Optos(10)
        ),
        new(
            "Clickety Click DX (two 4 KB ROMs)",
            "05926269E47FD62F5654185689D2F2A786C03D81",
            Outputs: null,
            Coins:
            [
                new Sys80Coin(20, 10),
                new Sys80Coin(21, 20),
                new Sys80Coin(26, 10),
            ],
            PayoutTriacs: new Dictionary<int, int>
            {
                [1] = 10,
                [2] = 20,
            },
            Autoplay: null,
            ReelOptos: Optos(3),
            ClosedSwitches: [23]
        ),
        new(
            "Nudge Shuffle DX (six 1 KB ROMs)",
            "3747454A2751BD2045641EA48016A73ABCE2DFE2",
            NudgeShuffleOutputs,
            Coins:
            [
                new Sys80Coin(20, 10),
            ],
            PayoutTriacs: new Dictionary<int, int>
            {
                [1] = 10,
                [2] = 10,
            },
            Autoplay: new Sys80AutoplayProfile
            {
                Credit = [0x3C02],
                CreditUnitPence = 10,
                WordCells = true,
                Start = 15,
                Holds = [8, 9, 10],
                Other = [13, 14, 26, 27],
                Coins = [new Sys80Coin(20, 10)],
                PriceOfPlay = 10,
            },
            ReelOptos: Optos(3),
            ClosedSwitches: [23]
        ),
    ];
}
