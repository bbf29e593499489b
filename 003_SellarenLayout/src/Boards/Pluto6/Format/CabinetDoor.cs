namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>What the top of the front door says, and what - if anything - runs down the middle of it.</summary>
/// <remarks>
///   Both lines default to nothing, which is the stock front, and the renderer writes nothing out for an empty field.
/// </remarks>
public sealed record CabinetDoor
{
    /// <summary>The headline - the part of the door that says what kind of machine this is.</summary>
    public required string Label { get; init; } = "";

    /// <summary>What runs down the middle of the door. Empty leaves the slot open.</summary>
    public required string Line { get; init; } = "";
}
