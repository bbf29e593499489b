using System.Collections;
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Core.Boards.Pluto6.Ui;

namespace Sellaren.Core.Boards.Pluto6.Devices;

/// <summary>The 64 output lines, as seen driven high since the last read: line n is bit n.</summary>
public sealed record OutputLineLevels(ulong SeenHigh);

/// <summary>
/// A board's lamps at one moment: the level of each named lamp, the raw matrix rows (row n holds
/// column n's 32 lines, line m at bit m) and the output lines, with the lamp table that names them.
/// </summary>
public sealed class NamedLampLevels : IReadOnlyDictionary<string, double>
{
    private readonly IReadOnlyDictionary<string, double> _levels;

    public NamedLampLevels(IReadOnlyDictionary<string, double> levels, IReadOnlyList<uint> rows,
        OutputLineLevels? outputLines, IReadOnlyDictionary<string, CabinetLampDefinition>? lamps)
    {
        _levels = levels ?? throw new ArgumentNullException(nameof(levels));
        Rows = rows ?? throw new ArgumentNullException(nameof(rows));
        OutputLines = outputLines;
        Lamps = lamps;
    }

    /// <summary>The lamp table the names come from; null where the board has none.</summary>
    public IReadOnlyDictionary<string, CabinetLampDefinition>? Lamps { get; }

    /// <summary>The matrix rows, one a column.</summary>
    public IReadOnlyList<uint> Rows { get; }

    /// <summary>The output lines; null where the board does not report them.</summary>
    public OutputLineLevels? OutputLines { get; }

    /// <summary>An output line's address, as the lamp grid outlines it.</summary>
    public static string LineAddress(int line, bool inverted) => new OutputLineAddress(line, inverted).Slug;

    /// <summary>A matrix cell's address, as the lamp grid outlines it.</summary>
    public static string CellAddress(int column, int line) => LampAddress.FromMatrixIndex(column, line).Slug;

    /// <summary>The reference a binding of <paramref name="text"/> lights from: a lamp's own name (as stored), or an address; null for neither.</summary>
    public string? Bindable(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var named = _levels.Keys.FirstOrDefault(name => string.Equals(name, text, StringComparison.OrdinalIgnoreCase));
        return named ?? (LampAddress.IsAddress(text) ? text : null);
    }

    /// <summary>Every named lamp and its level, in reference order.</summary>
    public IReadOnlyList<KeyValuePair<string, double>> ReferenceRows()
        => [.. _levels.OrderBy(pair => pair.Key, LampReferenceOrder.Comparer)];

    /// <summary>Every lit matrix cell no lamp is named at, by address.</summary>
    public IReadOnlyList<KeyValuePair<string, double>> UnnamedCellRows()
    {
        var rows = new List<KeyValuePair<string, double>>();
        for (var column = 0; column < Rows.Count; column++)
        {
            for (var line = 0; line < 32; line++)
            {
                if ((Rows[column] & (1u << line)) != 0
                    && (Lamps is null || MatrixLampBinding.NamedAt(Lamps, column, line) is null))
                {
                    rows.Add(new(CellAddress(column, line), 1d));
                }
            }
        }

        return rows;
    }

    /// <summary>A reference's display name and address: a named lamp's, or an address's own; null for anything else.</summary>
    public (string Name, string Address)? Detail(string reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        if (LampAddress.IsAddress(reference))
        {
            return (reference, reference);
        }

        if (Lamps is null || !Lamps.TryGetValue(reference, out var lamp))
        {
            return null;
        }

        var address = lamp.Auxiliary is { } line ? line.Slug
            : lamp is { Column: { } column, Line: { } cell } ? CellAddress(column, cell)
            : string.Empty;
        return (lamp.DisplayName, address);
    }

    public double this[string key] => _levels[key];
    public IEnumerable<string> Keys => _levels.Keys;
    public IEnumerable<double> Values => _levels.Values;
    public int Count => _levels.Count;
    public bool ContainsKey(string key) => _levels.ContainsKey(key);
    public bool TryGetValue(string key, out double value) => _levels.TryGetValue(key, out value);
    public IEnumerator<KeyValuePair<string, double>> GetEnumerator() => _levels.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
