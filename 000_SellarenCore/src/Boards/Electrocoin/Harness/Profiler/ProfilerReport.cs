using System.Net;
using System.Text;

namespace Sellaren.Core.Boards.Electrocoin.Harness.Profiler;

/// <summary>A profiler run written out as a page: the triage, the check, and each finding.</summary>
public static class ProfilerReport
{
    public static void WriteHtml(ProfilerResult result, string path)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        static string E(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>")
            .Append(E(result.Draft?.Name ?? "ROM profile")).Append(" findings</title></head><body>\n")
            .Append("<h1>").Append(E(result.Draft?.Name ?? "No profile")).Append("</h1>\n")
            .Append("<p><b>").Append(E(result.Prove.Class.ToString())).Append("</b>: ").Append(E(result.Prove.Reason)).Append("</p>\n");
        if (result.Certification is { } certification)
            html.Append("<p>").Append(certification.Passed ? "Passed: " : "Failed: ").Append(E(certification.Summary)).Append("</p>\n");
        html.Append("<table border=\"1\" cellpadding=\"4\"><tr><th>Field</th><th>Confidence</th><th>Note</th></tr>\n");
        foreach (var finding in result.Findings)
            html.Append("<tr><td>").Append(E(finding.Field)).Append("</td><td>").Append(E(finding.Confidence.ToString()))
                .Append("</td><td>").Append(E(finding.Note)).Append("</td></tr>\n");
        html.Append("</table>\n</body></html>\n");
        File.WriteAllText(path, html.ToString(), new UTF8Encoding(false));
    }
}
