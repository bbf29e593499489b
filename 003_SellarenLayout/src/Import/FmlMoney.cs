namespace Sellaren.Layout.Import;

/// <summary>
/// The money wiring a funds component carries: common property 25 holds the acceptor kind (7 for a
/// note acceptor) and 26 the line or note the component feeds.
/// </summary>
public static class FmlMoney
{
    private const int KindProperty = 25;
    private const int IndexProperty = 26;

    /// <summary>The notes a note acceptor's lines take, in pence, by line.</summary>
    private static readonly int[] Notes = [500, 1000, 2000, 5000];

    /// <summary>The component's acceptor kind, or null where it is no funds component.</summary>
    public static int? Kind(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return record.Common.ContainsKey(KindProperty) && record.Int(KindProperty) is var kind && kind != 0 ? (int)kind : null;
    }

    /// <summary>The acceptor line the component feeds, or null where it is no funds component.</summary>
    public static int? Index(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return Kind(record) is not null && record.Common.ContainsKey(IndexProperty) ? (int)record.Int(IndexProperty) : null;
    }

    /// <summary>The note a note acceptor's line takes, in pence, or null for a line it does not have.</summary>
    public static int? NotePence(int index) => index >= 0 && index < Notes.Length ? Notes[index] : null;
}
