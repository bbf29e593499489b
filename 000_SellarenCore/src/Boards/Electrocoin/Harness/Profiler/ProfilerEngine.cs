using System.Security.Cryptography;
using Sellaren.Core.Profiler;

namespace Sellaren.Core.Boards.Electrocoin.Harness.Profiler;

/// <summary>
/// Profiles an Electrocoin game ROM against the installed references. A ROM an installed profile
/// was proved on is known; one whose header names a game an installed ROM also is gets a draft
/// cloned from the nearest such sibling (by bytes in common); one naming a game nothing installed
/// is gets a draft from scratch, its hardware undetermined; anything else is noise.
/// </summary>
public static class ProfilerEngine
{
    /// <summary>Profiles <paramref name="rom"/>, reporting its progress to <paramref name="progress"/>.</summary>
    public static ProfilerResult Profile(string fileName, byte[] rom, IReadOnlyList<ProfilerReference> references,
        ProfilerOptions? options = null, IProgress<string>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(rom);
        ArgumentNullException.ThrowIfNull(references);
        options ??= new ProfilerOptions(Certify: true, RunSoak: false, SoakGames: 0);
        string sha = Sha(rom);

        progress?.Report("Triaging the ROM...");
        if (rom.Length is not (16 * 1024 or 32 * 1024) || !rom.AsSpan().ContainsAnyExcept(rom[0]))
            return Noise($"{fileName} is not a 16 KB or 32 KB program: it is {rom.Length:N0} bytes{(rom.Length > 0 && !rom.AsSpan().ContainsAnyExcept(rom[0]) ? " of one value" : string.Empty)}.");

        if (references.FirstOrDefault(r => Sha(r.Rom) == sha) is { } exact)
        {
            return new ProfilerResult
            {
                Prove = new ProfilerProve(RomTriageClass.Known, $"{fileName} is the ROM of the installed profile {exact.Name}.")
                {
                    ElcId = exact.Profile.ElcId, ExactMatch = exact,
                },
                Draft = exact.Profile,
                DraftJson = exact.ProfileJson,
            };
        }

        var header = RomHeader.Parse(rom);
        if (header.ElcId is not { } elcId)
            return Noise($"{fileName} carries no identity block, so no game family is known for it.");

        progress?.Report($"Looking for installed games of family {elcId}...");
        var siblings = references
            .Where(r => string.Equals(r.Profile.ElcId ?? RomHeader.Parse(r.Rom).ElcId, elcId, StringComparison.OrdinalIgnoreCase))
            .Select(r => (Reference: r, Shared: Shared(rom, r.Rom)))
            .OrderByDescending(s => s.Shared)
            .ToList();
        string name = Path.GetFileNameWithoutExtension(fileName);

        RomProfile draft;
        List<ProfilerFinding> findings;
        ProfilerProve prove;
        if (siblings.Count == 0)
        {
            prove = new ProfilerProve(RomTriageClass.Derivable,
                $"{fileName} is game family {elcId}, but no installed game is of that family.") { ElcId = elcId };
            draft = new RomProfile { Name = name, GeneratedBy = "profiler: from scratch" };
            findings =
            [
                new("coins", FindingConfidence.Unknown, "no sibling to take the coin loom from"),
                new("lamps", FindingConfidence.Unknown, "no sibling to take the lamp map from"),
                new("georgeCells", FindingConfidence.Unknown, "no sibling to take the RAM map from"),
                new("dip", FindingConfidence.Unknown, "no sibling to take the DIP plan from"),
            ];
        }
        else
        {
            var nearest = siblings[0];
            if (siblings.Count > 1 && siblings[1].Shared == nearest.Shared
                && !string.Equals(siblings[1].Reference.Name, nearest.Reference.Name, StringComparison.Ordinal))
            {
                return Noise($"{fileName} is as near {nearest.Reference.Name} as {siblings[1].Reference.Name}, so neither can be cloned.",
                    RomTriageClass.Ambiguous, elcId);
            }
            prove = new ProfilerProve(RomTriageClass.Unknown,
                $"{fileName} is game family {elcId}; the nearest installed game is {nearest.Reference.Name} ({nearest.Shared * 100 / rom.Length}% of bytes in common).")
            {
                ElcId = elcId, NearestSibling = nearest.Reference,
            };
            draft = nearest.Reference.Profile with { Name = name, GeneratedBy = $"profiler: cloned from {nearest.Reference.Name}", RunsInSellaren = false };
            findings =
            [
                new("coins", FindingConfidence.Inherited, $"from {nearest.Reference.Name}"),
                new("lamps", FindingConfidence.Inherited, $"from {nearest.Reference.Name}"),
                new("georgeCells", FindingConfidence.Inherited, $"from {nearest.Reference.Name}"),
                new("dip", FindingConfidence.Inherited, $"from {nearest.Reference.Name}"),
            ];
        }

        draft = draft with { ElcId = elcId, BuildStamp = header.BuildStamp ?? draft.BuildStamp, RomSizeBytes = rom.Length };
        findings.Add(new("elcId", FindingConfidence.Derived, "read from the ROM header"));
        findings.Add(new("romSizeBytes", FindingConfidence.Derived, "the ROM's own size"));
        string json = RomProfileJson.Serialize(draft, sha);

        ProfilerCertification? certification = null;
        if (options.Certify)
        {
            progress?.Report("Checking the draft against the ROM...");
            certification = Certify(rom, json);
        }
        return new ProfilerResult
        {
            Prove = prove,
            Draft = RomProfileJson.Deserialize(json),
            DraftJson = json,
            Findings = findings,
            Certification = certification,
        };
    }

    /// <summary>Whether the draft loads as the profile of this ROM.</summary>
    private static ProfilerCertification Certify(byte[] rom, string json)
    {
        try
        {
            BundleProfileLoader.LoadValidated(rom, json, null);
            return new ProfilerCertification(true, "The draft loads as this ROM's profile.");
        }
        catch (InvalidDataException ex)
        {
            return new ProfilerCertification(false, $"The draft does not load as this ROM's profile: {ex.Message}");
        }
    }

    private static ProfilerResult Noise(string reason, RomTriageClass triage = RomTriageClass.Noise, string? elcId = null)
        => new() { Prove = new ProfilerProve(triage, reason) { ElcId = elcId } };

    /// <summary>How many bytes two ROMs have in common, place for place.</summary>
    private static int Shared(byte[] a, byte[] b)
    {
        int shared = 0;
        for (int i = 0, n = Math.Min(a.Length, b.Length); i < n; i++)
            if (a[i] == b[i]) shared++;
        return shared;
    }

    private static string Sha(byte[] rom) => Convert.ToHexString(SHA256.HashData(rom)).ToLowerInvariant();
}
