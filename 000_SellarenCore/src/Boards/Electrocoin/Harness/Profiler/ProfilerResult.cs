using Sellaren.Core.Profiler;

namespace Sellaren.Core.Boards.Electrocoin.Harness.Profiler;

/// <summary>What profiling a ROM found: its triage, the draft profile, the findings behind it and the check made on it.</summary>
public sealed record ProfilerResult
{
    public required ProfilerProve Prove { get; init; }

    /// <summary>The profile drafted (or, for a known ROM, the installed one); null where none could be.</summary>
    public RomProfile? Draft { get; init; }

    public string? DraftJson { get; init; }

    /// <summary>How each part of the draft was arrived at.</summary>
    public IReadOnlyList<ProfilerFinding> Findings { get; init; } = [];

    /// <summary>The check made on the draft; null where none was asked for.</summary>
    public ProfilerCertification? Certification { get; init; }

    /// <summary>Whether every autoplay (George) cell of a cloned draft was found again in this ROM.</summary>
    public bool GeorgeMapFullyRePinned { get; init; }
}

/// <summary>The ROM's triage: what it is, and the references it was matched with.</summary>
public sealed record ProfilerProve(RomTriageClass Class, string Reason)
{
    /// <summary>The game id the header carries.</summary>
    public string? ElcId { get; init; }

    /// <summary>The installed profile whose ROM this is.</summary>
    public ProfilerReference? ExactMatch { get; init; }

    /// <summary>The installed game of the same id whose ROM is nearest this one.</summary>
    public ProfilerReference? NearestSibling { get; init; }
}

/// <summary>One part of a draft and how sure it is.</summary>
/// <param name="Field">The profile field.</param>
/// <param name="Confidence">How it was arrived at.</param>
/// <param name="Note">Where it came from.</param>
public sealed record ProfilerFinding(string Field, FindingConfidence Confidence, string Note);

/// <summary>The check made on a draft.</summary>
/// <param name="Passed">Whether the draft passed.</param>
/// <param name="Summary">What was checked and found.</param>
public sealed record ProfilerCertification(bool Passed, string Summary);
