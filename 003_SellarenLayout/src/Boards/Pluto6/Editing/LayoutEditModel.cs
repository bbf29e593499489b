using System;
using System.Collections.Generic;
using System.Linq;

namespace Sellaren.Layout.Boards.Pluto6.Editing;

using Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// A mutable view of one layout's elements, held while the editor changes it.
/// </summary>
/// <remarks>
/// The editor works on the visual layer of a manifest and writes the result
/// back through <see cref="ToManifest"/>. A manifest is immutable record graph; the
/// editor still has to reorder, add and delete elements one at a time, and
/// keeping the list mutable here avoids rebuilding the whole record on every
/// keystroke.
/// </remarks>
public sealed class LayoutEditModel
{
    /// <summary>
    /// Index 0 paints first, behind everything. The order here is the order that gets saved.
    /// </summary>
    private readonly List<LayoutElement> _elements = new();
    /// <summary>
    /// Each set holds element ids, compared ordinally so they match how Find and IndexOf match ids.
    /// </summary>
    private readonly List<HashSet<string>> _groups = new();
    private LayoutManifest _manifest;

    /// <summary>The fewest elements a group may have. One element is not a group.</summary>
    public const int MinimumGroupSize = 2;

    /// <summary>Carries the shape of <paramref name="manifest"/>, owning nothing it mutates.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="manifest"/> is <see langword="null"/>.</exception>
    public LayoutEditModel(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        _manifest = manifest;
        // Copied into this list, so edits never touch the manifest's own element list.
        _elements.AddRange(manifest.Elements);
        LoadGroups(manifest);
    }

    /// <summary>The layout's identity.</summary>
    public string Id => _manifest.Id;

    /// <summary>The title of the layout being edited.</summary>
    public string Name => _manifest.Name;

    /// <summary>The logical width, in device-independent units.</summary>
    public double CanvasWidth => _manifest.CanvasWidth;

    /// <summary>The logical height, in device-independent units.</summary>
    public double CanvasHeight => _manifest.CanvasHeight;

    /// <summary>The elements, back to front, exactly as the editor sees them.</summary>
    public IReadOnlyList<LayoutElement> Elements => _elements;

    /// <summary>The ROMs this layout has been dressed for, as the manifest carries them.</summary>
    /// <remarks>Read-only: <see cref="SetRomFitment"/> owns the record, so nothing beside it may change these directly.</remarks>
    public IReadOnlyList<RomBinding> Roms => _manifest.Roms;

    /// <summary>The theme a machine's reel strip is drawn in, as the manifest carries it.</summary>
    public IReadOnlyDictionary<string, string> ReelTheme => _manifest.ReelTheme;

    /// <summary>
    /// Snapshots the editor as a manifest, writing the elements and groups back in so a
    /// saved layout keeps them.
    /// </summary>
    public LayoutManifest ToManifest()
    {
        // Pruning first means a saved group never names a deleted element and never has fewer than
        // two members.
        PruneGroups();
        // ToArray copies, so later edits to this model do not reach the manifest it returns.
        var carried = _manifest with { Elements = _elements.ToArray() };

        // Members are sorted ordinally so the saved order does not depend on how the hash set
        // enumerates.
        return carried with
        {
            Groups = _groups.Select(group =>
                    (IReadOnlyList<string>)group.Order(StringComparer.Ordinal).ToList())
                .ToList()
        };
    }

    /// <summary>The groups the layout carries, each of at least two elements.</summary>
    public List<HashSet<string>> Groups
    {
        get
        {
            // Pruned on every read. The live list is returned, so callers that change it change
            // this model's groups.
            PruneGroups();

            return _groups;
        }
    }

    /// <summary>Takes up <paramref name="manifest"/> once the shell has loaded it.</summary>
    /// <remarks>
    /// The editor starts empty because the shell's own async load may not have finished. Adopting
    /// it when it lands is what carries that layout into the save flow.
    /// </remarks>
    /// <param name="takeGroups">Carry the groups too, for the one load that merely restores a layout.</param>
    public void ResetTo(LayoutManifest manifest, bool takeGroups = false)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        _manifest = manifest;
        // Clearing first keeps the new manifest's elements from landing after the old ones.
        _elements.Clear();
        _elements.AddRange(manifest.Elements);

        // Groups name elements, so the right group cannot outlive the elements.
        // A retheme replaces every element at once; there the old groups are not
        // merely stale but wrong, and must go for the retheme to drag nothing.
        if (takeGroups)
        {
            // When takeGroups is false, the existing groups are dropped instead, since the new
            // elements may reuse the old ids.
            LoadGroups(manifest);
        }
        else
        {
            _groups.Clear();
        }
    }

    /// <summary>Reads <paramref name="manifest"/>'s groups in, merging any that share an element.</summary>
    private void LoadGroups(LayoutManifest manifest)
    {
        // Cleared so a reload replaces the groups rather than adding to them.
        _groups.Clear();

        foreach (var ids in manifest.Groups)
        {
            // Ids repeated within one saved group collapse into one member here.
            _groups.Add(new HashSet<string>(ids, StringComparer.Ordinal));
        }

        PruneGroups();
    }

    /// <summary>Drops members no element has, and groups that have emptied below two.</summary>
    private void PruneGroups()
    {
        foreach (var group in _groups)
        {
            // Find scans the whole list, so this costs members times elements.
            group.RemoveWhere(id => Find(id) is null);
        }

        // Small groups go before merging. A merge only grows a group, so it cannot drop one below
        // two.
        _groups.RemoveAll(group => group.Count < MinimumGroupSize);

        // A group that came to sit inside another would drag part of it along;
        // it was the same click, so it reads as one group, which is what it is.
        for (var later = 0; later < _groups.Count; later++)
        {
            // Counts down so RemoveAt never shifts an index this loop has yet to visit. The group
            // at the lower index absorbs the one at the higher index and keeps its place.
            for (var earlier = _groups.Count - 1; earlier > later; earlier--)
            {
                if (_groups[later].Overlaps(_groups[earlier]))
                {
                    _groups[later].UnionWith(_groups[earlier]);
                    _groups.RemoveAt(earlier);
                    // The grown group may now overlap one already passed, so scan again from the top.
                    earlier = _groups.Count;
                }
            }
        }
    }

    /// <summary>Renames the layout, the title the picker lists it under.</summary>
    public void Rename(string name)
    {
        // Empty and whitespace names are refused, as well as null.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // Only the name changes. Id, canvas, ROMs and theme carry over from the previous record.
        _manifest = _manifest with { Name = name };
    }

    /// <summary>Records, or clears the override of, one board's plug fitment, carrying anything already under it.</summary>
    public void SetRomFitment(int board, PlugFitmentOverride fitment) =>
        _manifest = _manifest.WithBoardFitment(board, fitment);

    /// <summary>Records, or replaces, one board's door-slot data, carrying anything already under it.</summary>
    public void SetRomDoors(int board, IReadOnlyList<CabinetDoor> doors) =>
        _manifest = _manifest.WithBoardDoors(board, doors);

    /// <summary>The file's reference for one theme asset, or <see langword="null"/> when the layout carries none under it.</summary>
    public string? ReelThemePath(string themeKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(themeKey);

        // The lookup uses the stored dictionary's comparer. After any SetReelTheme or
        // MoveReelTheme that comparer is case-insensitive.
        return _manifest.ReelTheme.TryGetValue(themeKey, out var path) ? path : null;
    }

    /// <summary>Records, or clears, the file, as the manifest references it, under one theme key.</summary>
    /// <remarks>Clearing is what acting against the original theme means: the layout then inherits whatever that engine is dressed in.</remarks>
    public void SetReelTheme(string themeKey, string? assetPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(themeKey);

        // Copied, so the previous manifest's dictionary is left as it was. Keys are
        // case-insensitive: "Reel" and "reel" are one entry. If two stored keys differ only by
        // case, this copy throws ArgumentException.
        var theme = new Dictionary<string, string>(_manifest.ReelTheme, StringComparer.OrdinalIgnoreCase);

        // A blank path counts as clearing, so a key is never stored against an empty path.
        if (string.IsNullOrWhiteSpace(assetPath))
        {
            // Removing a key that is not there is a no-op.
            theme.Remove(themeKey);
        }
        else
        {
            theme[themeKey] = assetPath;
        }

        _manifest = _manifest with { ReelTheme = theme };
    }

    /// <summary>Keeps what a theme key has been dressed in under its new name.</summary>
    public void MoveReelTheme(string oldKey, string newKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(oldKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(newKey);

        // A rename that only changes case would otherwise remove the entry and write it back under
        // the same key. A missing old key creates nothing.
        if (string.Equals(oldKey, newKey, StringComparison.OrdinalIgnoreCase) ||
            !_manifest.ReelTheme.TryGetValue(oldKey, out var path))
        {
            return;
        }

        var theme = new Dictionary<string, string>(_manifest.ReelTheme, StringComparer.OrdinalIgnoreCase);
        // If newKey already has a path, that path is overwritten by the moved one.
        theme.Remove(oldKey);
        theme[newKey] = path;

        _manifest = _manifest with { ReelTheme = theme };
    }

    /// <summary>The element carrying <paramref name="id"/>, or <see langword="null"/>.</summary>
    public LayoutElement? Find(string id) =>
        _elements.FirstOrDefault(element => string.Equals(element.Id, id, StringComparison.Ordinal));

    /// <summary>The position of the element carrying <paramref name="id"/>, or -1.</summary>
    public int IndexOf(string id) =>
        _elements.FindIndex(element => string.Equals(element.Id, id, StringComparison.Ordinal));

    /// <summary>Swaps the element carrying its id for <paramref name="replacement"/>, in place.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="replacement"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidOperationException">The layout carries no element under that id.</exception>
    public void Replace(LayoutElement replacement)
    {
        ArgumentNullException.ThrowIfNull(replacement);

        // Only the first element with this id is replaced.
        var index = IndexOf(replacement.Id);

        if (index < 0)
        {
            throw new InvalidOperationException($"The layout carries no element '{replacement.Id}' to replace.");
        }

        // The replacement keeps the old element's paint position.
        _elements[index] = replacement;
    }

    /// <summary>Moves and resizes one element, leaving everything the element is beyond its place alone.</summary>
    /// <remarks>
    /// Moving and resizing are one gesture, so the editor lands both here in one step rather
    /// than two writes that could each stop the layout being valid on its own.
    /// </remarks>
    /// <exception cref="InvalidOperationException">The layout carries no element under that id.</exception>
    public void SetBounds(string id, ElementBounds bounds)
    {
        var index = IndexOf(id);

        if (index < 0)
        {
            throw new InvalidOperationException($"The layout carries no element '{id}' to place.");
        }

        // The element keeps its paint position. Only what ApplyTo changes is replaced.
        _elements[index] = bounds.ApplyTo(_elements[index]);
    }

    /// <summary>Adds an element at a position in the paint order, clamped to the ends.</summary>
    /// <param name="index">0 paints first, behind everything else.</param>
    /// <exception cref="ArgumentNullException"><paramref name="element"/> is <see langword="null"/>.</exception>
    public void Insert(int index, LayoutElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // Out-of-range indices clamp to the ends: with 5 elements, -3 inserts at 0 and 99 inserts
        // at 5, on top. Ids are not checked for duplicates.
        _elements.Insert(Math.Clamp(index, 0, _elements.Count), element);
    }

    /// <summary>Adds an element on top of the paint order.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="element"/> is <see langword="null"/>.</exception>
    public void Add(LayoutElement element) => Insert(_elements.Count, element);

    /// <summary>Removes the element carrying <paramref name="id"/>.</summary>
    /// <returns>whether there was one to remove.</returns>
    public bool Remove(string id)
    {
        var index = IndexOf(id);

        if (index < 0)
        {
            return false;
        }

        // Groups still list this id until the next prune drops it.
        _elements.RemoveAt(index);

        return true;
    }

    /// <summary>Carries a new paint order over, back to front.</summary>
    /// <remarks>
    /// The order has to name every element exactly once. A reorder that quietly dropped one,
    /// duplicated another, or named an element the layout does not own would ship a layout
    /// whichever way the next edit fell, so all three are refused here rather than trusted
    /// to the editor's own bookkeeping.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="order"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="order"/> does not name each element exactly once.
    /// </exception>
    public void Reorder(IReadOnlyList<string> order)
    {
        ArgumentNullException.ThrowIfNull(order);

        // With the counts equal, refusing unknown and repeated ids is enough to prove every
        // element is named exactly once.
        if (order.Count != _elements.Count)
        {
            throw new ArgumentException(
                "A paint order has to name every element exactly once.", nameof(order));
        }

        // Built apart from the live list, so a throw partway through leaves the current order
        // untouched.
        var reordered = new List<LayoutElement>(_elements.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var id in order)
        {
            var element = Find(id)
                ?? throw new ArgumentException($"The paint order names '{id}', which is not in this layout.", nameof(order));

            if (!seen.Add(element.Id))
            {
                throw new ArgumentException($"The paint order names '{id}' more than once.", nameof(order));
            }

            reordered.Add(element);
        }

        // Only replaced once every id has been checked.
        _elements.Clear();
        _elements.AddRange(reordered);
    }

    /// <summary>Does <paramref name="element"/> refuse the pointer?</summary>
    /// <remarks>
    /// The canvas backdrop behind everything is locked unless its flag says otherwise,
    /// because a click on it is always a misfire rather than an attempt on the backdrop itself.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="element"/> is <see langword="null"/>.</exception>
    public bool IsLocked(LayoutElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // An explicit Locked value wins either way. Only null falls back to the backdrop test.
        return element.Locked ?? IsBackdrop(element);
    }

    /// <summary>The element, with its lock set to <paramref name="locked"/>.</summary>
    public LayoutElement WithLock(LayoutElement element, bool locked)
    {
        ArgumentNullException.ThrowIfNull(element);

        // A background keeps an explicit false, so an unlocked backdrop stays unlocked instead of
        // reverting to the full-canvas default. Other elements store null for unlocked, which
        // IsLocked reads as false.
        return element is BackgroundElement
            ? element with { Locked = locked }
            : element with { Locked = locked ? true : null };
    }

    /// <summary>
    /// Allows half a unit either way. On a 1280-wide canvas, a background at X 0.4 and 1279.5 wide
    /// still counts as the backdrop.
    /// </summary>
    private bool IsBackdrop(LayoutElement element) =>
        element is BackgroundElement &&
        element.X <= 0.5 &&
        element.Y <= 0.5 &&
        element.Width >= CanvasWidth - 0.5 &&
        element.Height >= CanvasHeight - 0.5;
}
