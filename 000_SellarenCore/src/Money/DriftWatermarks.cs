namespace Sellaren.Core.Money;

/// <summary>
/// The highest and lowest drift seen, over the machine's lifetime and over
/// this session. Null until a drift has been seen; lifetime marks can be
/// seeded from a saved record.
/// </summary>
public sealed class DriftWatermarks
{
    public long? MaxLife { get; set; }
    public long? MinLife { get; set; }
    public long? MaxSess { get; set; }
    public long? MinSess { get; set; }

    /// <summary>Takes in the drift now, over the lifetime and over the session.</summary>
    public void Observe(long lifeDrift, long sessionDrift)
    {
        MaxLife = MaxLife is { } maxLife ? Math.Max(maxLife, lifeDrift) : lifeDrift;
        MinLife = MinLife is { } minLife ? Math.Min(minLife, lifeDrift) : lifeDrift;
        MaxSess = MaxSess is { } maxSess ? Math.Max(maxSess, sessionDrift) : sessionDrift;
        MinSess = MinSess is { } minSess ? Math.Min(minSess, sessionDrift) : sessionDrift;
    }

    /// <summary>Forgets the session's marks, for a new session.</summary>
    public void ClearSession()
    {
        MaxSess = null;
        MinSess = null;
    }

    /// <summary>Forgets every mark, for a machine whose meters were cleared.</summary>
    public void ClearAll()
    {
        ClearSession();
        MaxLife = null;
        MinLife = null;
    }
}
