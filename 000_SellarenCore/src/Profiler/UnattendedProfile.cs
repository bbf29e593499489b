using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Harness.Profiler;

namespace Sellaren.Core.Profiler;

/// <summary>
/// Whether a profiler run gives a profile good enough to use without asking anyone: an installed
/// profile that matches the ROM exactly, or a draft cloned from a sibling that leaves nothing
/// undetermined and loads against the ROM.
/// </summary>
public static class UnattendedProfile
{
    /// <summary>The verdict on a profiler run.</summary>
    /// <param name="Profile">The profile to use, or null where none is good enough.</param>
    /// <param name="ProfileJson">Its JSON, or null.</param>
    /// <param name="Explanation">Why it is used, or why not.</param>
    public sealed record Verdict(RomProfile? Profile, string? ProfileJson, string Explanation);

    public static Verdict Judge(ProfilerResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (result.Draft is null || result.DraftJson is null)
            return new Verdict(null, null, result.Prove.Reason);
        switch (result.Prove.Class)
        {
            case RomTriageClass.Known:
                return new Verdict(result.Draft, result.DraftJson, $"the installed profile {result.Draft.Name}");
            case RomTriageClass.Unknown:
                int open = result.Findings.Count(f => f.Confidence == FindingConfidence.Unknown);
                if (open > 0)
                    return new Verdict(null, null, $"the draft from {result.Prove.NearestSibling?.Name} leaves {open} finding(s) undetermined");
                if (result.Certification is { Passed: false } failed)
                    return new Verdict(null, null, failed.Summary);
                return new Verdict(result.Draft, result.DraftJson, $"a draft cloned from {result.Prove.NearestSibling?.Name}");
            default:
                return new Verdict(null, null, result.Prove.Reason);
        }
    }
}
