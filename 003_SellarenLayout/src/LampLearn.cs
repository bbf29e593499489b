namespace Sellaren.Layout;

/// <summary>A light, and how many times it has changed state (<paramref name="Hits"/>).</summary>
public sealed record LampLearnEntry(string Slug, int Hits);

/// <summary>
/// Which lights have actually changed, and how often.
///
/// <para>
/// The first observation only sets a baseline. Every later one compares each light with the
/// previous observation and counts a change against that light. The ranking puts the most
/// recently changed lights first, then the most often changed ones.
/// </para>
///
/// <para>
/// Reset forgets every count and the baseline with it.
/// </para>
/// </summary>
public sealed class LampLearnRanking
{
    /// <summary>Top's default length.</summary>
    public const int DefaultTopCount = 8;

    /// <summary>
    /// Keys match regardless of case, so "Reel1" and "reel1" share one count. The entry keeps the
    /// spelling seen at its first change.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, bool>? _previous;
    private long _observations;

    /// <summary>One observation: every light, lit or not. The first observation only sets the
    /// baseline. Returns how many lights changed since the previous observation.</summary>
    public int Observe(IReadOnlyDictionary<string, bool> named)
    {
        ArgumentNullException.ThrowIfNull(named);
        return Observe(named, slug => named[slug]);
    }

    /// <summary>As above, with a value above zero counting as lit. Returns how many lights
    /// changed since the previous observation.</summary>
    public int Observe(IReadOnlyDictionary<string, double> named)
    {
        ArgumentNullException.ThrowIfNull(named);
        return Observe(named, slug => named[slug] > 0);
    }

    private int Observe<TValue>(IReadOnlyDictionary<string, TValue> named, Func<string, bool> isLit)
    {
        // The counter advances on the baseline too, so the earliest possible LastChange is 2. A
        // larger LastChange always means a later change.
        _observations++;

        if (_previous is null)
        {
            // Keys that differ only by case make ToDictionary throw here, because this comparer
            // treats them as duplicates.
            _previous = named.ToDictionary(item => item.Key, item => isLit(item.Key), StringComparer.OrdinalIgnoreCase);
            return 0;
        }

        var newlyLit = 0;
        foreach (var slug in named.Keys)
        {
            var now = isLit(slug);
            // A light must be present in both this and the previous observation to count. Lights
            // that just appeared or just vanished are skipped.
            if (_previous.TryGetValue(slug, out var was) && was != now)
            {
                // Both lit-to-unlit and unlit-to-lit count as a change.
                newlyLit++;
                if (!_entries.TryGetValue(slug, out var entry))
                {
                    entry = new Entry(slug);
                    _entries[slug] = entry;
                }

                entry.Hits++;
                entry.LastChange = _observations;
            }
        }

        // This replaces the baseline outright, so a light missing from this observation has
        // nothing to compare against next time.
        _previous = named.ToDictionary(item => item.Key, item => isLit(item.Key), StringComparer.OrdinalIgnoreCase);
        return newlyLit;
    }

    /// <summary>The most recently, and most often, changed <paramref name="count"/> lights.</summary>
    public IReadOnlyList<LampLearnEntry> Top(int count = DefaultTopCount) =>
        _entries.Values
            .OrderByDescending(entry => entry.LastChange)
            .ThenByDescending(entry => entry.Hits)
            .ThenBy(entry => entry.Slug, StringComparer.Ordinal)
            .Take(count)
            .Select(entry => new LampLearnEntry(entry.Slug, entry.Hits))
            .ToList();

    /// <summary>Forget everything, and the baseline with it (the next observation sets one again).</summary>
    public void Reset()
    {
        _entries.Clear();
        _previous = null;
        _observations = 0;
    }

    private sealed class Entry(string slug)
    {
        public string Slug { get; } = slug;
        public int Hits { get; set; }
        public long LastChange { get; set; }
    }
}
