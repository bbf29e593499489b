namespace Sellaren.Layout.Library;

/// <summary>One shelf's hold on one ROM: its position and how that position was recorded.</summary>
public sealed record LibraryShelfMember(
    long ShelfId,
    string Subject,

    /// <summary>The member's path, the value its order is keyed on.</summary>
    string Path,

    /// <summary>Where on the shelf it holds, from 0, dense.</summary>
    int Position,

    System.DateTime AddedUtc);

/// <summary>How a shelf's saved order answers first on the path it was last written against.</summary>
public static class LibraryShelfMembers
{
    /// <summary>The held paths from <paramref name="candidatePaths"/> that a shelf should show, in shelf order.</summary>
    public static IReadOnlyList<string> PathsFor(
        IEnumerable<LibraryShelfMember> members,
        IReadOnlyDictionary<string, string> subjectByPath,
        IReadOnlyCollection<string> candidatePaths)
        => Resolve(members, subjectByPath, candidatePaths).Select(r => r.Path).ToList();

    /// <summary>The same resolution, keeping to which saved member each resolved path was held by.</summary>
    /// <remarks>
    /// Which member an overlaid order key applies to: the ordering keys on the path, and this is what gets a name
    /// off again afterwards. A member that resolved to nothing is absent, not paired with null.
    /// </remarks>
    public static IReadOnlyList<(LibraryShelfMember Member, string Path)> Resolve(
        IEnumerable<LibraryShelfMember> members,
        IReadOnlyDictionary<string, string> subjectByPath,
        IReadOnlyCollection<string> candidatePaths)
    {
        ArgumentNullException.ThrowIfNull(members);
        ArgumentNullException.ThrowIfNull(subjectByPath);
        ArgumentNullException.ThrowIfNull(candidatePaths);

        // Maps any casing of a library path to the library's own spelling, so results come back
        // spelled as the library has them. Where two candidates differ only by case, TryAdd keeps
        // the first.
        var candidates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in candidatePaths)
        {
            candidates.TryAdd(path, path);
        }

        // OrderBy is stable: members with equal positions keep their input order. Lower positions
        // claim paths first.
        var saved = members.OrderBy(m => m.Position).ToList();

        // A held path still in the library is its own answer, and reserves one. Only the rest get hunted by subject,
        // so a member that changed subject cannot steal the slot another is waiting for by path.
        var held = new HashSet<string>(
            saved.Where(m => candidates.ContainsKey(m.Path)).Select(m => m.Path),
            StringComparer.OrdinalIgnoreCase);

        var resolved = new List<(LibraryShelfMember, string)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in saved)
        {
            // Null when the saved path is no longer among the candidates.
            var path = candidates.GetValueOrDefault(member.Path);

            // Only "fp:" subjects are hunted for elsewhere. A member with any other subject whose
            // path has gone is dropped.
            if (path is null && member.Subject.StartsWith("fp:", StringComparison.OrdinalIgnoreCase))
            {
                // Takes the first match in candidatePaths' order that is neither already claimed
                // nor reserved by a held path.
                path = candidatePaths.FirstOrDefault(c =>
                    !seen.Contains(c)
                    && !held.Contains(c)
                    && subjectByPath.TryGetValue(c, out var subject)
                    && string.Equals(subject, member.Subject, StringComparison.OrdinalIgnoreCase));
            }

            // A path goes to at most one member. If positions 0 and 1 both name path A, only
            // position 0 keeps it.
            if (path is not null && seen.Add(path))
            {
                resolved.Add((member, path));
            }
        }

        return resolved;
    }
}
