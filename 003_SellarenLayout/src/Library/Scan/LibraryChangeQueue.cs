using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Sellaren.Layout.Library.Scan;

/// <summary>Debounces file-system change events into rescan targets.
/// Quiet period plus longest wait: a folder being written gets one rescan,
/// not one per chunk, without a change in a busy folder waiting forever.
/// Changes collapse to one target per folder, and too many changed folders
/// under one root collapse further to the root.</summary>
public sealed class LibraryChangeQueue
{
    private readonly object _gate = new();

    /// <summary>Every pending target, by root and folder, until a rescan
    /// drains it.</summary>
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.OrdinalIgnoreCase);
    private List<LibraryRoot> _roots = [];

    /// <summary>
    /// With the defaults, a folder written every 200 ms never goes quiet for 500 ms, yet comes due
    /// 3 s after its first change.
    /// </summary>
    public TimeSpan Quiet { get; init; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan Longest { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>More than this many changed folders under one root, and the
    /// target becomes the root itself.</summary>
    public int StormFolders { get; init; } = 16;

    public bool IsEmpty
    {
        get
        {
            lock (_gate) return _pending.Count == 0;
        }
    }

    /// <summary>Targets follow the configured roots: pending changes of a
    /// removed library are dropped.</summary>
    public void SetRoots(IReadOnlyList<LibraryRoot> roots)
    {
        ArgumentNullException.ThrowIfNull(roots);
        lock (_gate)
        {
            // Copied, so the caller's list can change without touching the queue.
            _roots = [.. roots];
            // Roots are matched by path, so pending work under a root that is kept survives.
            foreach (string key in _pending.Where(kv => !_roots.Any(r => LibraryPaths.SamePath(r.Path, kv.Value.Target.Root.Path))).Select(kv => kv.Key).ToList())
                _pending.Remove(key);
        }
    }

    /// <summary>Records one change. Returns false when no library root covers
    /// the path.</summary>
    public bool Add(string path, DateTime utc)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        lock (_gate)
        {
            string? containing = Path.GetDirectoryName(path);
            // With nested roots, the longest covering path, which is the most specific root, owns
            // the change.
            LibraryRoot? root = _roots.Where(r => r.Covers(path)).MaxBy(r => r.Path.Length);
            if (root is null) return false;

            // A file changed under a recursive root rescans its own folder,
            // so an unrelated file deep in a big library does not drag the
            // rescan over the whole root. Otherwise the root is the target.
            string folder = !root.Recursive || containing is null || LibraryPaths.SamePath(path, root.Path) || !LibraryPaths.IsAtOrUnder(containing, root.Path)
                ? root.Path
                : containing;
            // Under recursive root /lib, a change to /lib/a/b.mkv targets /lib/a.
            Touch(new LibraryRescanTarget(root, folder), utc);
            return true;
        }
    }

    /// <summary>An overflow means changes for the whole root were lost:
    /// nothing under it is known reliable, so the root is rescanned.</summary>
    public void Overflow(string rootPath, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(rootPath);
        lock (_gate)
        {
            // Only an exact root path counts; an overflow reported for an unknown path is dropped.
            LibraryRoot? root = _roots.FirstOrDefault(r => LibraryPaths.SamePath(r.Path, rootPath));
            if (root is not null) Touch(new LibraryRescanTarget(root, root.Path), utc);
        }
    }

    /// <summary>Drains every target whose window has closed: quiet for
    /// <see cref="Quiet"/>, or open for <see cref="Longest"/>.</summary>
    public IReadOnlyList<LibraryRescanTarget> TakeDue(DateTime utc)
    {
        lock (_gate)
        {
            List<Pending> due = _pending.Values
                .Where(p => utc - p.Last >= Quiet || utc - p.First >= Longest)
                .ToList();
            // Nothing due leaves the queue untouched.
            if (due.Count == 0) return [];

            // Per root: a storm or a whole-root change collapses to the
            // root; otherwise a folder under one already kept is covered by
            // it. Pending entries covered by a kept target are drained too.
            List<LibraryRescanTarget> targets = [];
            foreach (var group in due.GroupBy(p => p.Target.Root.Path, StringComparer.OrdinalIgnoreCase))
            {
                LibraryRoot root = group.First().Target.Root;
                List<LibraryRescanTarget> kept = [];
                // Counts due folders only: with the default 16, a 17th due folder under one root
                // turns the target into the root.
                if (group.Count() > StormFolders || group.Any(p => p.Target.IsWholeRoot))
                    kept.Add(new LibraryRescanTarget(root, root.Path));
                else
                {
                    // Shortest first, so a parent is kept before any folder under it.
                    foreach (Pending p in group.OrderBy(p => p.Target.Folder.Length))
                    {
                        if (kept.Any(k => LibraryPaths.IsAtOrUnder(p.Target.Folder, k.Folder))) continue;
                        kept.Add(p.Target);
                    }
                }
                // Drains every pending entry under a kept target, due or not, since the rescan
                // covers it.
                foreach (string key in _pending
                             .Where(kv => LibraryPaths.SamePath(kv.Value.Target.Root.Path, root.Path)
                                          && kept.Any(k => LibraryPaths.IsAtOrUnder(kv.Value.Target.Folder, k.Folder)))
                             .Select(kv => kv.Key).ToList())
                        _pending.Remove(key);
                // Sorted per root so the order does not depend on dictionary order.
                targets.AddRange(kept.OrderBy(k => k.Folder, StringComparer.OrdinalIgnoreCase));
            }
            return targets;
        }
    }

    private void Touch(LibraryRescanTarget target, DateTime utc)
    {
        string key = $"{target.Root.Path}\n{target.Folder}";
        // A repeat moves only Last; First stays, so Longest counts from the first change of the
        // burst.
        _pending[key] = _pending.TryGetValue(key, out Pending? existing)
            ? existing with { Last = utc }
            : new Pending(target, utc, utc);
    }

    private sealed record Pending(LibraryRescanTarget Target, DateTime First, DateTime Last);
}

/// <summary>What one debounced change asks the scanner to rescan: a folder
/// under a configured root, or the root itself.</summary>
public sealed record LibraryRescanTarget(LibraryRoot Root, string Folder)
{
    /// <summary>Whether the target is the whole root.</summary>
    public bool IsWholeRoot => LibraryPaths.SamePath(Folder, Root.Path);
}
