namespace Sellaren.Layout.Editing;

/// <summary>
/// The textual shape of a prize card's rows: what the control's text edit shows and accepts - one
/// row per line, symbol cells separated by commas and an optional award after a pipe.
///
/// <see cref="Format"/> spaces the text for display, and <see cref="Parse"/> trims every cell and
/// the award, so the spacing never reaches the model.
/// </summary>
public static class PrizeCardText
{
    /// <summary>The character that separates an award from a row's symbol cells.</summary>
    private const char AwardSeparator = '|';

    /// <summary>The character that separates one row's symbol cells.</summary>
    private const char SymbolSeparator = ',';

    /// <summary>
    /// One row per line: the symbol cells joined with commas, and the award, when there is one,
    /// after a pipe.
    /// </summary>
    public static string Format(IReadOnlyList<PrizeCardRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // The spacing in ", " and " | " is for display only; Parse trims it away, so formatting
        // and reading back gives the same rows. An empty award writes no pipe at all.
        return string.Join(
            Environment.NewLine,
            rows.Select(row =>
                string.Join(", ", row.Symbols)
                + (row.Award is { Length: > 0 } award ? " | " + award : string.Empty)));
    }

    /// <summary>
    /// One row per non-blank line: comma-separated symbol cells and an optional award after a
    /// pipe, cells and the award trimmed, and an empty award read as none.
    ///
    /// Blank lines are skipped entirely rather than becoming blank rows, so a pasted or retyped
    /// table with stray empty lines never invents rows.
    /// </summary>
    public static IReadOnlyList<PrizeCardRow> Parse(string text)
    {
        var rows = new List<PrizeCardRow>();
        // A null text reads as no rows. Any empty piece left by mixed line endings is blank and is
        // skipped below.
        foreach (var line in (text ?? string.Empty).Split(["\r\n", "\n", "\r"], StringSplitOptions.None))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // Only the first pipe splits the line, so "A, B | 10 | x" has the award "10 | x".
            var pipe = line.IndexOf(AwardSeparator);
            var symbols = pipe < 0 ? line : line.Substring(0, pipe);
            var award = pipe < 0 ? string.Empty : line.Substring(pipe + 1).Trim();

            rows.Add(new PrizeCardRow
            {
                Symbols = symbols.Split(SymbolSeparator)
                    .Select(cell => cell.Trim())
                    .ToArray(),
                Award = award.Length > 0 ? award : null,
            });
        }
        return rows;
    }
}
