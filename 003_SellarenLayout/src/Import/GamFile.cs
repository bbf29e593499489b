using System.Globalization;
using System.Text;

namespace Sellaren.Layout.Import;

/// <summary>Reads a <c>.gam</c> file: one <c>KEY value</c> directive per line.</summary>
public sealed class GamFile
{
    /// <remarks>In document order, one pair per directive line; a directive without an argument has an
    /// empty value.</remarks>
    private readonly List<KeyValuePair<string, string>> _lines;

    private GamFile(string text, List<KeyValuePair<string, string>> lines)
    {
        Text = text;
        _lines = lines;
    }

    /// <summary>The file's text as it was parsed.</summary>
    public string Text { get; }

    /// <summary>The machine the artwork was made for.</summary>
    public string? System => Value("System");

    /// <summary>The ROM set.</summary>
    public string? Rom => Value("ROM");

    /// <summary>The sounds the machine plays, with braced lists split into their items.</summary>
    public IReadOnlyList<string> Sounds => [.. Values("Sound").SelectMany(SplitList)];

    /// <summary>The layout file the set names.</summary>
    public string? Layout => Value("Layout");

    /// <summary>The game's display name.</summary>
    public string? Game => Value("Game");

    /// <summary>Each <c>REEL</c> line's position, keyed by zero-based reel; the first line for a reel wins.</summary>
    public IReadOnlyDictionary<int, int> ReelPositions
    {
        get
        {
            Dictionary<int, int> positions = [];
            foreach (string value in Values("REEL"))
            {
                // Runs of spaces count as one separator, so "1   12" still gives two fields; any
                // fields past the second are ignored.
                string[] fields = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A line with fewer than two fields, a non-number, or a reel below 1 is skipped
                // without error. Reels are counted from 1 in the file, so "REEL 3 7" stores key 2
                // with position 7.
                if (fields.Length >= 2
                    && int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int reel)
                    && reel >= 1
                    && int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int position))
                {
                    // TryAdd keeps the first line for a reel and ignores later duplicates.
                    positions.TryAdd(reel - 1, position);
                }
            }

            return positions;
        }
    }

    /// <summary>Every directive in order, for a consumer that reads one this does not name.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Lines => _lines;

    /// <exception cref="IOException"/>
    public static GamFile Load(string path) => Parse(File.ReadAllBytes(path));

    /// <summary>The machine the file names, or <c>null</c> when the file is missing, unreadable or names none.</summary>
    public static string? ReadSystem(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        try
        {
            string? system = File.Exists(path) ? Load(path).System : null;
            // A present but empty System value counts as naming no machine.
            return system is { Length: > 0 } ? system.Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }


    /// <summary>Parses the bytes directly, in Latin-1, so each byte is one character of the text.</summary>
    public static GamFile Parse(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        return Parse(Latin1(bytes));
    }

    /// <summary>One <c>KEY value-until-end-of-line</c> per line; blank lines are skipped and every key is
    /// carried as written.</summary>
    public static GamFile Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        List<KeyValuePair<string, string>> lines = [];
        foreach (string raw in text.Split('\n'))
        {
            // Splitting on '\n' and trimming '\r' reads both LF and CRLF files the same way.
            string line = raw.TrimEnd('\r').Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // Only the first space separates key from value, so the value keeps its inner spaces.
            // A line without a space becomes a key with an empty value.
            int space = line.IndexOf(' ', StringComparison.Ordinal);
            lines.Add(space < 0 ? new KeyValuePair<string, string>(line, string.Empty) : new KeyValuePair<string, string>(line[..space], line[(space + 1)..].Trim()));
        }

        return new GamFile(text, lines);
    }

    /// <summary>The first value for a key, or <c>null</c>.</summary>
    public string? Value(string key)
    {
        foreach (KeyValuePair<string, string> line in _lines)
        {
            // Keys match ordinally and case-sensitively, so "rom" does not find "ROM".
            if (line.Key == key)
            {
                return line.Value;
            }
        }

        return null;
    }

    /// <summary>Every value for a key, in document order.</summary>
    public IReadOnlyList<string> Values(string key) => [.. _lines.Where(l => l.Key == key).Select(l => l.Value)];

    /// <summary>A braced, comma-separated list as its items; any other value as itself.</summary>
    private static IEnumerable<string> SplitList(string value)
    {
        string text = value.Trim();
        // A value needs both braces to count as a list. For example, "{a, b,,c}" gives a, b and c,
        // while a lone "{" is returned as it stands.
        return text.Length < 2 || text[0] != '{' || text[^1] != '}'
            ? [text]
            : text[1..^1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>Decodes bytes as Latin-1, one character per byte.</summary>
    internal static string Latin1(ReadOnlySpan<byte> bytes) => Encoding.Latin1.GetString(bytes);
}
