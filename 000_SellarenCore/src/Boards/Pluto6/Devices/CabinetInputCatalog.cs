using System.Collections.Frozen;
using System.Globalization;
using Sellaren.Core.Boards.Pluto6.Programs;

namespace Sellaren.Core.Boards.Pluto6.Devices;

/// <summary>Where an input is read from.</summary>
public enum CabinetInputSource
{
    /// <summary>A line of the switch bank the program scans.</summary>
    SwitchBank,

    /// <summary>A bit of the board-status register: the doors and keys, not the panel.</summary>
    StatusRegister,
}

/// <summary>One input a board reads: its name, where it is read from and which bit it is.</summary>
/// <param name="Mask">The input's bit in its bank or register.</param>
/// <param name="ScanRow">The scan row it answers on; null for every row.</param>
public sealed record CabinetInputDefinition(string Name, CabinetInputSource Source, uint Mask, int? ScanRow = null)
{
    /// <summary>The switch-bank line, 0 to 31, or the register bit.</summary>
    public int Line => System.Numerics.BitOperations.TrailingZeroCount(Mask);
}

/// <summary>
/// The inputs of a Pluto 6 cabinet: the panel and service switches on the switch bank, the doors
/// on the status register, and every bare line of the bank by number.
/// </summary>
public static class CabinetInputCatalog
{
    private const int Lines = 32;

    /// <summary>The cabinet's own inputs.</summary>
    public static IReadOnlyDictionary<string, CabinetInputDefinition> Definitions { get; } = Build(
    [
        ("start", 0), ("cancel", 1), ("transfer", 2), ("hold-1", 3), ("hold-2", 4), ("hold-3", 5),
        ("autoplay", 6), ("test", 16), ("refill", 17), ("dump", 18), ("topup", 19), ("ram-clear", 20),
    ],
    [("cash-door", 0), ("serv-door", 1), ("hopp-door", 2)]);

    /// <summary>No inputs.</summary>
    public static IReadOnlyDictionary<string, CabinetInputDefinition> None { get; } =
        FrozenDictionary<string, CabinetInputDefinition>.Empty;

    /// <summary>The name of switch-bank line <paramref name="bit"/> read on every scan row: <c>line-7</c>.</summary>
    public static string NumberedLineName(int bit) => string.Create(CultureInfo.InvariantCulture, $"line-{bit}");

    /// <summary>The name of switch-bank line <paramref name="bit"/> read on scan row <paramref name="row"/>: <c>row-2-line-7</c>.</summary>
    public static string MatrixLineName(int row, int bit) => string.Create(CultureInfo.InvariantCulture, $"row-{row}-line-{bit}");

    /// <summary>The definition of a cabinet input or a numbered line; null for a name that is neither.</summary>
    public static CabinetInputDefinition? TryGet(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (Definitions.TryGetValue(name, out var definition))
        {
            return definition;
        }

        var parts = name.Split('-');
        return parts switch
        {
            ["line", var bit] when Bit(bit) is { } line
                => new(NumberedLineName(line), CabinetInputSource.SwitchBank, 1u << line),
            ["row", var row, "line", var bit] when Bit(row) is { } scan && Bit(bit) is { } line
                => new(MatrixLineName(scan, line), CabinetInputSource.SwitchBank, 1u << line, scan),
            _ => null,
        };
    }

    /// <summary>The definition of a cabinet input or a numbered line.</summary>
    /// <exception cref="ArgumentException">The name is neither.</exception>
    public static CabinetInputDefinition Get(string name)
        => TryGet(name) ?? throw new ArgumentException($"'{name}' is not an input of a Pluto 6 cabinet.", nameof(name));

    /// <summary><paramref name="catalog"/> with the named lines added where it lacks them.</summary>
    public static IReadOnlyDictionary<string, CabinetInputDefinition> WithLines(
        IReadOnlyDictionary<string, CabinetInputDefinition> catalog, IEnumerable<string> lines)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(lines);
        var with = new Dictionary<string, CabinetInputDefinition>(catalog, StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines)
        {
            if (!with.ContainsKey(line) && TryGet(line) is { } definition)
            {
                with[line] = definition;
            }
        }

        return with;
    }

    /// <summary>
    /// The inputs a board's program reads. On the canonical FPGA map the cabinet's own names
    /// hold; any other map is read line by line, each bank line under its number.
    /// </summary>
    public static IReadOnlyDictionary<string, CabinetInputDefinition> ForBoard(string imageSha256, bool canonical)
        => canonical ? Definitions : NumberedLines.Value;

    /// <summary>The cabinet's inputs, with the buttons the program's record names over them.</summary>
    public static IReadOnlyDictionary<string, CabinetInputDefinition> ForImage(string imageSha256, ProgramRecordStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (!store.TryGet(imageSha256, out var record) || record.Buttons is not { Count: > 0 } buttons)
        {
            return Definitions;
        }

        var inputs = new Dictionary<string, CabinetInputDefinition>(Definitions, StringComparer.OrdinalIgnoreCase);
        foreach (var button in buttons)
        {
            inputs[button.Input] = new(button.Input, CabinetInputSource.SwitchBank, 1u << button.Line, button.ScanRow);
        }

        return inputs;
    }

    private static readonly Lazy<IReadOnlyDictionary<string, CabinetInputDefinition>> NumberedLines = new(() =>
        Enumerable.Range(0, Lines).Select(line => TryGet(NumberedLineName(line))!)
            .ToFrozenDictionary(definition => definition.Name, StringComparer.OrdinalIgnoreCase));

    private static int? Bit(string text)
        => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value < Lines ? value : null;

    private static IReadOnlyDictionary<string, CabinetInputDefinition> Build(
        (string Name, int Line)[] bank, (string Name, int Bit)[] status)
        => bank.Select(input => new CabinetInputDefinition(input.Name, CabinetInputSource.SwitchBank, 1u << input.Line))
            .Concat(status.Select(input => new CabinetInputDefinition(input.Name, CabinetInputSource.StatusRegister, 1u << input.Bit)))
            .ToFrozenDictionary(definition => definition.Name, StringComparer.OrdinalIgnoreCase);
}
