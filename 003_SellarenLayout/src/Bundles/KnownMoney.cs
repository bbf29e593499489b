using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sellaren.Layout.Bundles;

/// <summary>
/// The money tables shipped per board as embedded resources. Each table is read once per board
/// and cached.
/// </summary>
public static class KnownMoney
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Ordinal keys: "mpu4" and "MPU4" are cached, and resources looked up, as separate boards.
    /// </summary>
    private static readonly ConcurrentDictionary<string, KnownMoneyTable> Tables = new(StringComparer.Ordinal);

    /// <summary>The resource name a board's table is embedded under.</summary>
    public static string ResourceName(string board) => $"money/{board}.money.json";

    /// <summary>The file name a board's table is recorded under.</summary>
    public static string FileName(string board) => $"{board}.money.json";

    /// <summary>
    /// The table for a board, read once and cached per board. A board with no table is an empty
    /// table for that board. Never null.
    /// </summary>
    public static KnownMoneyTable For(string board)
    {
        ArgumentNullException.ThrowIfNull(board);
        // Under contention GetOrAdd can run the factory more than once for a key, but only one
        // table is kept. Reading a resource has no side effects, so a repeat is harmless.
        return Tables.GetOrAdd(board, key =>
        {
            using var stream = typeof(KnownMoney).Assembly.GetManifestResourceStream(ResourceName(key));
            // A missing resource caches an empty table stamped with the board key, so later calls
            // neither search again nor return null.
            return stream is null ? new KnownMoneyTable { Board = key } : Parse(stream);
        });
    }

    /// <summary>
    /// The money of the table's entry for a program and optional <paramref name="variant"/>, or
    /// null when there is no program digest or no such entry.
    /// </summary>
    public static MoneyProfile? Find(string board, string? programSha1, string? variant = null) =>
        programSha1 is null ? null
            : For(board).Find(programSha1, variant)?.Money;

    /// <summary>Reads a table from a stream.</summary>
    public static KnownMoneyTable Parse(Stream stream) =>
        JsonSerializer.Deserialize<KnownMoneyTable>(stream, Options) ?? new KnownMoneyTable();

    /// <summary>Renders a table as JSON with its entries sorted by digest.</summary>
    public static string ToJson(KnownMoneyTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        // The copy leaves the caller's table in its own order. Ignoring case makes upper- and
        // lower-case digests sort side by side.
        var sorted = table with
        {
            Entries = table.Entries.OrderBy(e => e.Sha1, StringComparer.OrdinalIgnoreCase).ToArray()
        };
        return JsonSerializer.Serialize(sorted, Options) + Environment.NewLine;
    }
}
