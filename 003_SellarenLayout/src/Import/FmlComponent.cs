namespace Sellaren.Layout.Import;

/// <summary>
/// One decoded component of an FML layout: its type code, its place and
/// size, and the elements it became.
/// </summary>
/// <param name="Index">The component's number in the file.</param>
/// <param name="Type">The component's type code.</param>
/// <param name="X">The component's left edge.</param>
/// <param name="Y">The component's top edge.</param>
/// <param name="Width">The component's width.</param>
/// <param name="Height">The component's height.</param>
/// <param name="Number">
/// The component's own number, where its type has one. Null otherwise.
/// </param>
/// <param name="Caption">
/// The text the component is given, where its type takes one. Null otherwise.
/// </param>
/// <param name="ElementIds">
/// The ids of the manifest elements the component became.
/// </param>
public sealed record FmlComponent(
    int Index,
    int Type,
    int X,
    int Y,
    int Width,
    int Height,
    int? Number,
    string? Caption,
    IReadOnlyList<string> ElementIds);
