using System.Globalization;

namespace Sellaren.Layout.Import;

/// <summary>
/// One reel's opto object: its opto type, the window of opto positions that type uses, how many pulses make a full
/// revolution, and whether the sensor is inverted.
/// </summary>
/// <remarks>
/// <para>
/// The type is <c>specific[150]</c> on a type 6 object, <c>specific[14]</c> on a type 8 object and <c>specific[1]</c>
/// otherwise. The pulse count is <c>specific[1]</c> (type 6, 96 by default), <c>specific[2]</c> (type 8, 320 by default) or
/// <c>specific[5]</c> (otherwise, 96 by default). The invert flag is <c>specific[4]</c>, <c>specific[15]</c> or
/// <c>specific[2]</c> where the object has it, and the record's word 60 where it does not.
/// </para>
/// </remarks>
public sealed record FmlReelOptoProfile
{
    /// <summary>The pulses a type 8 opto uses, unless its object says otherwise.</summary>
    public const int BandReelSteps = 320;

    /// <summary>
    /// Opto type → the first and last opto position.
    /// </summary>
    private static readonly (int Start, int End)[] Table =
    [
        (6, 8), (4, 6), (1, 4), (0, 4), (6, 10), (0, 2), (118, 2), (2, 4), (2, 14), (4, 8), (0, 7), (0, 2),
    ];

    /// <summary>The reel this opto belongs to.</summary>
    public int Reel { get; init; }

    /// <summary>The opto type.</summary>
    public int OptoType { get; init; }

    /// <summary>
    /// The defaults equal Table[0], the window any unknown type falls back to.
    /// </summary>
    public int IndexStart { get; init; } = 6;

    public int IndexEnd { get; init; } = 8;

    /// <summary>Pulses per revolution.</summary>
    public int Steps { get; init; } = 96;

    /// <summary>Whether the opto sensor's sense is inverted.</summary>
    public bool Inverted { get; init; }

    /// <summary>
    /// The pulses per revolution to give the emulated wheel, one per reel in order — or <c>null</c> if no reel's differs from
    /// <paramref name="otherwise"/>.
    /// </summary>
    public static int[]? StepsPerReel(IReadOnlyList<FmlReelOptoProfile>? optos, int reels, int otherwise)
    {
        // Reels outside 0..reels-1 and non-positive counts are ignored here, so null means every
        // usable count equals the fallback.
        if (optos is null || !optos.Any(o => o.Reel >= 0 && o.Reel < reels && o.Steps > 0 && o.Steps != otherwise))
        {
            return null;
        }

        // A reel with no profile, or a non-positive count, gets the fallback.
        return Enumerable.Range(0, Math.Max(0, reels))
            .Select(i => optos.FirstOrDefault(o => o.Reel == i) is { Steps: > 0 } found ? found.Steps : otherwise)
            .ToArray();
    }

    /// <summary>
    /// One profile per reel, in reel order, taken from the first opto object (types 3, 6 and 8) among
    /// <paramref name="records"/> that names each reel.
    /// </summary>
    public static IReadOnlyList<FmlReelOptoProfile> FromRecords(IReadOnlyList<FmlRecord> records, int reels)
    {
        ArgumentNullException.ThrowIfNull(records);
        var found = new Dictionary<int, FmlReelOptoProfile>();
        // Record types other than 3, 6 and 8 are skipped; type 3 takes the default arm below.
        foreach (FmlRecord record in records.Where(r => r.Type is 3 or 6 or 8))
        {
            int reel = (int)record.Int(5);
            // The first object naming a reel wins. Later ones for the same reel, and reels outside
            // 0..reels-1, are ignored.
            if (reel < 0 || reel >= reels || found.ContainsKey(reel))
            {
                continue;
            }

            (int typeOffset, int stepsOffset, int defaultSteps, int invertedOffset) = record.Type switch
            {
                6 => (150, 1, 96, 4),
                8 => (14, 2, BandReelSteps, 15),
                _ => (1, 5, 96, 2),
            };
            int type = (int)record.SpecificInt(typeOffset);
            (int start, int end) = Windows(type);
            // The object's own invert flag is used whenever its key is present, even if zero; only
            // its absence falls back to word 60.
            found[reel] = new FmlReelOptoProfile
            {
                Reel = reel,
                OptoType = type,
                IndexStart = start,
                IndexEnd = end,
                Steps = (int)record.SpecificInt(stepsOffset, defaultSteps),
                Inverted = invertedOffset > 0 && record.Specific.ContainsKey(invertedOffset)
                    ? record.SpecificInt(invertedOffset) != 0 : record.Int(60) != 0,
            };
        }
        // Reels without an opto object are missing, so a list index need not equal the reel
        // number.
        return found.Values.OrderBy(o => o.Reel).ToArray();
    }

    /// <summary>A type's window; anything bigger (or negative) is the default one.</summary>
    public static (int Start, int End) Windows(int optoType) => optoType >= 0 && optoType < Table.Length ? Table[optoType] : Table[0];

    /// <summary>What the import report says for one reel.</summary>
    public string Describe() =>
        string.Create(CultureInfo.InvariantCulture, $"reel {Reel} type {OptoType} ({IndexStart}, {IndexEnd}){(Inverted ? " inverted" : string.Empty)}{(Steps != 96 ? $" {Steps} steps" : string.Empty)}");
}
