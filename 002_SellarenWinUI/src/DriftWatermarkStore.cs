using System.Text.Json;
using Sellaren.Cabinet;
using Sellaren.Core.Storage;

namespace Sellaren.WinUI;

/// <summary>
/// The lifetime figures the stats panel keeps for one battery beyond a session: the drift marks,
/// the longest losing streak ever, and the lifetime record the meters were read against.
/// </summary>
internal sealed class DriftWatermarkValues
{
    public long? LiveMaxDriftLifePence { get; init; }
    public long? LiveMinDriftLifePence { get; init; }
    public int? MaxDriftLifeTenP { get; init; }
    public int? MinDriftLifeTenP { get; init; }
    public int? LongestLosingStreakEver { get; init; }
    public long? WageredPence { get; init; }
    public long? WinningsPence { get; init; }
    public long? MetersTakenPence { get; init; }
    public long? MetersPaidPence { get; init; }

    /// <summary>These figures with a lifetime record's, or with none.</summary>
    public DriftWatermarkValues WithLifetime(LifetimeRecord? lifetime) => new()
    {
        LiveMaxDriftLifePence = LiveMaxDriftLifePence,
        LiveMinDriftLifePence = LiveMinDriftLifePence,
        MaxDriftLifeTenP = MaxDriftLifeTenP,
        MinDriftLifeTenP = MinDriftLifeTenP,
        LongestLosingStreakEver = LongestLosingStreakEver,
        WageredPence = lifetime?.WageredPence,
        WinningsPence = lifetime?.WinningsPence,
        MetersTakenPence = lifetime?.MetersTakenPence,
        MetersPaidPence = lifetime?.MetersPaidPence,
    };

    /// <summary>The lifetime record kept with the figures; null where any part of it is missing.</summary>
    public LifetimeRecord? Lifetime() => LifetimeRecord.FromSaved(WageredPence, WinningsPence, MetersTakenPence, MetersPaidPence);
}

/// <summary>
/// Keeps a battery's <see cref="DriftWatermarkValues"/> in a file beside it, so they follow the
/// battery and go when its memory is cleared.
/// </summary>
internal static class DriftWatermarkStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string PathFor(string batteryPath) => batteryPath + ".drift.json";

    /// <summary>The figures kept for a battery; null where none are, or they cannot be read.</summary>
    public static DriftWatermarkValues? Load(string batteryPath)
    {
        try
        {
            return JsonSerializer.Deserialize<DriftWatermarkValues>(File.ReadAllText(PathFor(batteryPath)), JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Keeps a battery's figures, replacing any kept before.</summary>
    public static void Save(string batteryPath, DriftWatermarkValues values) =>
        AtomicFile.WriteAllText(PathFor(batteryPath), JsonSerializer.Serialize(values, JsonOptions));

    /// <summary>Forgets a battery's figures.</summary>
    public static void Delete(string batteryPath)
    {
        try
        {
            File.Delete(PathFor(batteryPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
