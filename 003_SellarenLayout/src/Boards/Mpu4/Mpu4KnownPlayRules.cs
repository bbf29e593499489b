/*
 * Holds a fixed table of per-game MPU4 play rules and looks one up by a ROM hash string. The
 * dictionary is built once when the class is first used, and Find is its only public way in. Find
 * returns the shared Entry or null, so callers must handle games with no rules. Entry and Line are
 * init-only records carrying the per-game values, and FeatureCode is the only optional one.
 */
using Sellaren.Layout.Boards.Mpu4;

namespace Sellaren.Layout.Boards.Mpu4;

/// <summary>
/// Known MPU4 play rules, one block per game, keyed by the ROM's SHA-1
/// (case-insensitive). Games without an entry yield no rules.
/// The stopped reels start at 24937 and their blocks are 32 bytes apart.
/// </summary>
internal static class Mpu4KnownPlayRules
{
    /// <summary>
    /// The OrdinalIgnoreCase comparer lets upper- or lower-case hex find the same entry. The
    /// initializer assigns through the indexer, so a repeated key would silently replace the
    /// earlier entry rather than throw.
    /// </summary>
    private static readonly Dictionary<string, Entry> Rules = new(StringComparer.OrdinalIgnoreCase)
    {
        ["7AD988F71A3523AD2B19FA7D6CDF74D4328FB3E1"] = new()
        {
            Game = "Red Hot Roll",
            StripAddresses = [24937, 24969, 25001],
            Stops = 16,
            Rows = 3,
            WinRow = 1,
            StepsPerStop = 6,
            PositionOffset = 2,
            PositionDirection = -1,
            NudgeStep = -1,
            PrizeRow = 25053,
            Lines = [new(48, 1), new(2, 2), new(4, 3), new(8, 4), new(16, 5), new(32, 6)],
            FeatureMask = 0xC0,
            PairRanking = [48, 2, 4, 8, 16, 32, 64, 128],
            Holds = ["3:08", "3:10", "3:20"],
            Roll = "3:40",
            StartLamp = 121,
            RollLamp = 40,
            HoldLamps = [32, 113, 114],
            NudgeLamp = 22,
            NudgesRemaining = 518,
            FeatureActive = 169,
            FeatureCode = 537,
            MaxHeldSpins = 3
        }
    };

    /// <summary>
    /// The key must match exactly apart from case, with no trimming. TryGetValue throws
    /// ArgumentNullException when sha1 is null.
    /// </summary>
    public static Entry? Find(string sha1)
        => Rules.TryGetValue(sha1, out var rule) ? rule : null;

    /// <summary>
    /// Every member except FeatureCode is required, so an Entry cannot be built without them.
    /// Record equality compares the list properties by reference.
    /// </summary>
    internal sealed record Entry
    {
        public required string Game { get; init; }
        public required IReadOnlyList<int> StripAddresses { get; init; }
        public required int Stops { get; init; }
        public required int Rows { get; init; }
        public required int WinRow { get; init; }
        public required int StepsPerStop { get; init; }
        public required int PositionOffset { get; init; }
        public required int PositionDirection { get; init; }
        public required int NudgeStep { get; init; }
        public required int PrizeRow { get; init; }
        public required IReadOnlyList<Line> Lines { get; init; }
        public required byte FeatureMask { get; init; }
        public required IReadOnlyList<byte> PairRanking { get; init; }
        public required IReadOnlyList<string> Holds { get; init; }
        public required string Roll { get; init; }
        public required int StartLamp { get; init; }
        public required int RollLamp { get; init; }
        public required IReadOnlyList<int> HoldLamps { get; init; }
        public required int NudgeLamp { get; init; }
        public required int NudgesRemaining { get; init; }
        public required int FeatureActive { get; init; }
        /// <summary>
        /// Left unset it is null, so readers must check it before use.
        /// </summary>
        public int? FeatureCode { get; init; }
        public required int MaxHeldSpins { get; init; }
    }

    /// <summary>
    /// This is a positional record, so the table writes each line as new(mask, index).
    /// </summary>
    internal sealed record Line(byte Mask, int PrizeIndex);
}
