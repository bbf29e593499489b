using System.Text.Json;

namespace Sellaren.Core.Boards.Pluto6.Soak;

/// <summary>A board's books over its whole life, kept beside its battery.</summary>
public sealed class CabinetLifetimeStats
{
    public int GamesPlayed { get; set; }
    public long StakedPence { get; set; }
    public long WinningsPence { get; set; }
    public long CashInPence { get; set; }

    /// <summary>The longest losing run the board ever had.</summary>
    public int HighestLosingSpinsEver { get; set; }

    /// <summary>These totals with a session's counts added; the longest run is the longer of the two.</summary>
    public CabinetLifetimeStats Add(CabinetAccountingSnapshot session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return new CabinetLifetimeStats
        {
            GamesPlayed = GamesPlayed + session.GamesPlayed,
            StakedPence = StakedPence + session.StakedPence,
            WinningsPence = WinningsPence + session.WinningsPence,
            CashInPence = CashInPence + session.CashInPence,
            HighestLosingSpinsEver = Math.Max(HighestLosingSpinsEver, session.HighestLosingSpins),
        };
    }
}

/// <summary>The file a board's lifetime books are kept in, beside its battery.</summary>
public static class CabinetLifetimeStatsStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The books' file for a battery: <c>battery.nvram</c> keeps <c>battery.lifetime.json</c>.</summary>
    public static string SidecarPath(string batteryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(batteryPath);
        return Path.ChangeExtension(batteryPath, ".lifetime.json");
    }

    /// <summary>The books a file holds; empty books for no file or one that will not read.</summary>
    public static CabinetLifetimeStats Parse(byte[]? bytes)
    {
        if (bytes is not { Length: > 0 })
        {
            return new CabinetLifetimeStats();
        }

        try
        {
            return JsonSerializer.Deserialize<CabinetLifetimeStats>(bytes, Options) ?? new CabinetLifetimeStats();
        }
        catch (JsonException)
        {
            return new CabinetLifetimeStats();
        }
    }

    /// <summary>The books as the file keeps them.</summary>
    public static byte[] Serialize(CabinetLifetimeStats stats)
    {
        ArgumentNullException.ThrowIfNull(stats);
        return JsonSerializer.SerializeToUtf8Bytes(stats, Options);
    }
}
