using Sellaren.Layout;

namespace Sellaren.Cabinet;

/// <summary>One square of a <see cref="LampGrid"/>: the lamp it names, and what it is drawn as.</summary>
public sealed record LampGridCell(
    int Slot,
    string Reference,
    LampBinding Binding,
    string Address)
{
    /// <summary>The lamp's name, when the layout carries one.</summary>
    public string? Name { get; init; }

    /// <summary>The cell's friendly label, when the layout gives one.</summary>
    public string? Alias { get; init; }
}
