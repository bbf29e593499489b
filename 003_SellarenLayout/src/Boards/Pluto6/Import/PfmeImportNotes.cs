using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Pluto6.Import;

/// <summary>
/// P1-03: turn a <see cref="PfmeImportReport"/> into the status-bar wording a user sees, or <see
/// cref="ImportNotes.None"/> when the conversion was lossless.
/// </summary>
/// <remarks>
/// The report already names every element, entry, colour and field that did not carry across;
/// this only groups them (two PFME buttons that fail the same way read as one entry with a count)
/// and words them for the workspace.
/// </remarks>
public static class PfmeImportNotes
{
    public static ImportNotes From(PfmeImportReport report, string layoutName)
    {
        ArgumentNullException.ThrowIfNull(report);

        // IsClean ignores DroppedFields, so a report with only dropped fields yields no notes.
        if (report.IsClean) return ImportNotes.None;

        var lines = new List<string>();
        Group("elements with no SELLAREN equivalent, left out", report.UnmappedElements, lines, layoutName);
        Group("archive entries not carried", report.DroppedEntries, lines, layoutName);
        Group("colours not recognised, left at the default", report.UnresolvedColours, lines, layoutName);
        Group("fields not carried", report.DroppedFields, lines, layoutName);

        var parts = new List<string>();
        // Counts are of entries, not of distinct groups: three identical failures count as 3.
        if (report.UnmappedElements.Count > 0)
            parts.Add(Count(report.UnmappedElements.Count, "element") + " with no SELLAREN equivalent");
        if (report.DroppedEntries.Count > 0)
            parts.Add(Count(report.DroppedEntries.Count, "file") + " inside it");
        if (report.UnresolvedColours.Count > 0)
            parts.Add(Count(report.UnresolvedColours.Count, "colour") + " it did not recognise");

        // IsClean was false, so at least one of these three lists is non-empty and the summary
        // always names something.
        var summary = "Some of the PFME layout did not carry across: " + string.Join(", ", parts)
            + ". The open log lists them.";

        return new ImportNotes(lines, summary);
    }

    /// <summary>
    /// Plural by appending "s": Count(2, "file") gives "2 files".
    /// </summary>
    private static string Count(int n, string noun) => n == 1 ? $"1 {noun}" : $"{n} {noun}s";

    /// <summary>
    /// One line per distinct entry, with a count where there is more than one - the log is where
    /// the full detail lives and the bar is not the place for a 40-entry bundle listing.
    /// </summary>
    private static void Group(string what, List<string> items, List<string> lines, string layoutName)
    {
        if (items.Count == 0) return;
        // Grouping is exact and ordinal, so entries differing only in case stay apart. "a", "a",
        // "b" becomes "a x2, b", in first-seen order.
        var groups = items.GroupBy(item => item, StringComparer.Ordinal)
            .Select(g => g.Count() == 1 ? g.Key : $"{g.Key} x{g.Count()}");
        lines.Add($"import \"{layoutName}\": {what}: {string.Join(", ", groups)}");
    }
}
