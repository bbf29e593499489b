using System.Globalization;
using Sellaren.Core.Boards.Pluto6.Programs;

namespace Sellaren.Core.Boards.Pluto6.Devices;

/// <summary>The order a player panel's inputs are laid out in, and the legends they carry.</summary>
public static class PanelInputOrder
{
    /// <summary>The named panel inputs, left to right; the rest follow by line, then by name.</summary>
    private static readonly string[] Named = ["start", "hold-1", "hold-2", "hold-3", "hold-4", "hold-5", "cancel", "transfer", "autoplay"];

    /// <summary>The switch-bank lines at and above this carry service switches, not the panel.</summary>
    private const int FirstServiceLine = 16;

    /// <summary>
    /// The buttons a panel shows with their legends: the program's own buttons where its record
    /// names them, else the panel lines of <paramref name="cabinet"/>, each under its name.
    /// </summary>
    public static IReadOnlyList<(string Input, string Label)> Legends(
        IReadOnlyDictionary<string, CabinetInputDefinition> cabinet, IReadOnlyList<ProgramButtonDefinition>? buttons)
    {
        ArgumentNullException.ThrowIfNull(cabinet);
        var legends = buttons is { Count: > 0 }
            ? buttons.Select(button => (button.Input, Label: string.IsNullOrWhiteSpace(button.Label) ? LabelOf(button.Input) : button.Label))
            : cabinet.Values
                .Where(input => input.Source == CabinetInputSource.SwitchBank && input.Line < FirstServiceLine)
                .Select(input => (Input: input.Name, Label: LabelOf(input.Name)));
        var byInput = legends.GroupBy(legend => legend.Input, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        return [.. Ordered(byInput.Keys).Select(input => byInput[input])];
    }

    /// <summary><paramref name="names"/> in panel order.</summary>
    public static IEnumerable<string> Ordered(IEnumerable<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        return names
            .OrderBy(name => Array.FindIndex(Named, named => string.Equals(named, name, StringComparison.OrdinalIgnoreCase)) is var at and >= 0 ? at : int.MaxValue)
            .ThenBy(name => NumberedLineBit(name) is var bit and >= 0 ? bit : int.MaxValue)
            .ThenBy(name => name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The line a bare numbered line's name gives (<c>line-7</c> gives 7); -1 for any other name.</summary>
    public static int NumberedLineBit(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return name.StartsWith("line-", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(name.AsSpan(5), NumberStyles.None, CultureInfo.InvariantCulture, out var bit) && bit < 32
                ? bit
                : -1;
    }

    private static string LabelOf(string input) => input.Replace('-', ' ').ToUpperInvariant();
}
