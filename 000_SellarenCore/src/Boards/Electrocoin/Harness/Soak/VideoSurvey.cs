using System.Text;

namespace Sellaren.Core.Boards.Electrocoin.Harness.Soak;

/// <summary>A touch survey of a video game's screen: each control touched and what it did.</summary>
/// <param name="Machine">The machine surveyed.</param>
/// <param name="Findings">Each control touched, and what came of it.</param>
public sealed record VideoSurveyReport(string Machine, IReadOnlyList<(string Control, string Result)> Findings);

/// <summary>Lays a touch survey out as text, one control a line.</summary>
public static class VideoSurvey
{
    public static string Format(VideoSurveyReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var text = new StringBuilder().AppendLine($"Touch survey: {report.Machine}");
        int width = report.Findings.Select(f => f.Control.Length).DefaultIfEmpty(0).Max();
        foreach (var (control, result) in report.Findings) text.AppendLine($"  {control.PadRight(width)}  {result}");
        if (report.Findings.Count == 0) text.AppendLine("  (nothing surveyed)");
        return text.ToString();
    }
}
