using System.Globalization;
using System.Text;

namespace Sellaren.Core.Boards.Pluto6.Soak;

/// <summary>What a soak run of one machine came to.</summary>
/// <param name="Findings">Each invariant that did not hold, in words; none for a clean run.</param>
public sealed record Pluto6SoakRun(
    int RequestedGames, int GamesPlayed, bool Booted, bool Cancelled, double BoardSeconds,
    CabinetAccountingSnapshot Books, IReadOnlyList<string> Findings);

/// <summary>A soak run written out for the operator.</summary>
public static class Pluto6SoakReport
{
    /// <summary>
    /// The run, a line a figure, ending in its verdict: <c>RESULT           PASS</c> where the
    /// machine booted, played every game asked of it and broke no invariant, else <c>FAIL</c>
    /// and the findings.
    /// </summary>
    public static string Format(Pluto6SoakRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        var pass = run.Booted && !run.Cancelled && run.GamesPlayed >= run.RequestedGames && run.Findings.Count == 0;
        var text = new StringBuilder();
        void Line(string label, string value) => text.Append(label.PadRight(17)).AppendLine(value);
        Line("GAMES", $"{run.GamesPlayed:N0} of {run.RequestedGames:N0}");
        Line("BOARD TIME", string.Create(CultureInfo.InvariantCulture, $"{run.BoardSeconds:0.0} s"));
        Line("BOOTED", run.Booted ? "yes" : "no");
        Line("COINS IN", string.Create(CultureInfo.InvariantCulture, $"{run.Books.CoinsAccepted} (£{run.Books.CashInPence / 100.0:0.00}), {run.Books.CoinsRefused} refused"));
        Line("COINS PAID", run.Books.CoinsDispensed.ToString(CultureInfo.InvariantCulture));
        if (run.Cancelled)
        {
            Line("STOPPED", "by the operator");
        }

        Line("RESULT", pass ? "PASS" : "FAIL");
        foreach (var finding in run.Findings)
        {
            text.Append("  - ").AppendLine(finding);
        }

        return text.ToString();
    }
}
