namespace Sellaren.Layout.Import;

/// <summary>What importing a layout had to refuse to take.</summary>
/// <remarks>
/// The read has already happened by the time this is known, so it is noted beside the answer rather than
/// forcing a second read to ask the same question.
/// </remarks>
/// <param name="LogLines">In importer order, what the player needs to understand this one import.</param>
/// <param name="Summary">The artwork's own words for what this board is, or <c>null</c>.</param>
public sealed record ImportNotes(IReadOnlyList<string> LogLines, string? Summary)
{
    /// <summary>
    /// Shared empty notes, for a read that refused nothing and for files the book writes itself.
    /// </summary>
    public static ImportNotes None { get; } = new([], null);
}
