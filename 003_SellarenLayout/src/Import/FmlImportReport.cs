namespace Sellaren.Layout.Import;

/// <summary>What became of one component of an imported layout.</summary>
/// <param name="Offset">Where the component sat in the file (its number, for a form file).</param>
/// <param name="Type">The component's type code.</param>
/// <param name="Element">The kind of element it became, or null when it became none.</param>
/// <param name="Skipped">Why it was set aside, or null when it was converted.</param>
/// <param name="Unparsed">What the reader could not read of it, or null.</param>
public sealed record FmlRecordOutcome(int Offset, int Type, string? Element, string? Skipped, string? Unparsed);

/// <summary>The account of one FML import: what was converted, what was set aside, and the notes made on the way.</summary>
public sealed class FmlImportReport
{
    private readonly List<string> _notes = [];
    private readonly List<FmlRecordOutcome> _outcomes = [];

    /// <summary>The file the import read.</summary>
    public string Source { get; init; } = "layout";

    /// <summary>The notes, in the order they were made.</summary>
    public IReadOnlyList<string> Notes => _notes;

    /// <summary>Every component's outcome, in file order.</summary>
    public IReadOnlyList<FmlRecordOutcome> Outcomes => _outcomes;

    /// <summary>Elements made, counted by kind.</summary>
    public Dictionary<string, int> Imported { get; } = new(StringComparer.Ordinal);

    /// <summary>Components set aside, counted by what they were.</summary>
    public Dictionary<string, int> Skipped { get; } = new(StringComparer.Ordinal);

    /// <summary>Components the reader could read only in part, counted by the shape of what stopped it.</summary>
    public Dictionary<string, int> Partial { get; } = new(StringComparer.Ordinal);

    /// <summary>Adds a note.</summary>
    public void Note(string note) => _notes.Add(note);

    /// <summary>Records what became of one component.</summary>
    public void Outcome(FmlRecordOutcome outcome) => _outcomes.Add(outcome);

    /// <summary>Counts one component set aside as <paramref name="what"/>.</summary>
    public void Skip(string what) => Skipped[what] = Skipped.GetValueOrDefault(what) + 1;

    /// <summary>One line naming what was set aside, most first, or null when nothing was.</summary>
    public string? SkippedSummary() => Skipped.Count == 0
        ? null
        : $"{Source}: {Skipped.Values.Sum()} component(s) not converted ("
          + string.Join(", ", Skipped.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal)
              .Select(kv => $"{kv.Value} × {kv.Key}")) + ").";
}
