using System.Globalization;
using System.Text.RegularExpressions;

namespace Sellaren.Core.Boards.Pluto6.Programs;

/// <summary>A cell of the lamp matrix: a scan column and one of its 32 lines.</summary>
public readonly partial record struct LampAddress(int Column, int Line)
{
    /// <summary>The cell's reference, <c>lamp{column}.{line}</c>.</summary>
    public string Slug => string.Create(CultureInfo.InvariantCulture, $"lamp{Column}.{Line}");

    /// <summary>The cell at <paramref name="column"/> and <paramref name="line"/>.</summary>
    public static LampAddress FromMatrixIndex(int column, int line) => new(column, line);

    /// <summary>Whether <paramref name="name"/> is an address rather than a lamp's name: a matrix cell or an output line.</summary>
    public static bool IsAddress(string name) => Pattern().IsMatch(name);

    [GeneratedRegex(@"^(lamp\d+\.\d+|out\d+(-low)?)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();
}

/// <summary>One of the board's 64 output lines, read as driven high or, for an active-low load, low.</summary>
public readonly record struct OutputLineAddress(int Line, bool ActiveLow)
{
    /// <summary>The line's reference, <c>out{line}</c>, or <c>out{line}-low</c> when read inverted.</summary>
    public string Slug => string.Create(CultureInfo.InvariantCulture, $"out{Line}{(ActiveLow ? "-low" : "")}");
}

/// <summary>A lamp a program names: where it is driven from, and what to call it.</summary>
/// <param name="DisplayName">The lamp's name as the operator reads it.</param>
/// <param name="Column">The matrix column it is driven from; null for an output-line lamp.</param>
/// <param name="Line">The matrix line it is driven from; null for an output-line lamp.</param>
public sealed record CabinetLampDefinition(string DisplayName, int? Column = null, int? Line = null)
{
    /// <summary>The output line it is driven from, where it is not a matrix cell.</summary>
    public OutputLineAddress? Auxiliary { get; init; }
}

/// <summary>Finds the named lamp driven from a cell or a line.</summary>
public static class MatrixLampBinding
{
    /// <summary>The first lamp, in name order, driven from output line <paramref name="line"/> read as it says.</summary>
    public static (string Name, CabinetLampDefinition Lamp)? NamedOnLine(
        IReadOnlyDictionary<string, CabinetLampDefinition> lamps, OutputLineAddress line)
        => First(lamps, lamp => lamp.Auxiliary == line);

    /// <summary>The first lamp, in name order, driven from the matrix cell.</summary>
    public static (string Name, CabinetLampDefinition Lamp)? NamedAt(
        IReadOnlyDictionary<string, CabinetLampDefinition> lamps, int column, int line)
        => First(lamps, lamp => lamp.Auxiliary is null && lamp.Column == column && lamp.Line == line);

    private static (string Name, CabinetLampDefinition Lamp)? First(
        IReadOnlyDictionary<string, CabinetLampDefinition> lamps, Func<CabinetLampDefinition, bool> match)
    {
        ArgumentNullException.ThrowIfNull(lamps);
        foreach (var (name, lamp) in lamps.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (match(lamp))
            {
                return (name, lamp);
            }
        }

        return null;
    }
}
