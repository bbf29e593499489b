using Sellaren.Layout.Boards.Pluto6.Format;

namespace Sellaren.Layout.Boards.Pluto6.Linked;

using RomBinding = Sellaren.Layout.Boards.Pluto6.Format.RomBinding;

/// <summary>
/// Grows or shrinks a linked cabinet: the operator-driven path for "we have N
/// stations now".
/// </summary>
/// <remarks>
/// <para>
/// Adding a station appends a ROM binding to the bundle's roster: a copy of
/// the bottom-most existing station's binding under a fresh board number.
/// </para>
/// <para>
/// The new station's elements are copies of the bottom-most existing
/// station's: each gets a fresh id on the new board and is moved right by one
/// station width plus a 20-unit gap, and the canvas widens to hold them.
/// </para>
/// </remarks>
public static class Pluto6LinkRoster
{
    /// <summary>
    /// Adds one player station, cloned from the bottom-most one already present.
    /// </summary>
    /// <remarks>
    /// Throws when the layout is not a Pluto 6 layout, or when the cabinet
    /// declares no player station at all (it is not a linked layout).
    /// </remarks>
    public static LayoutManifest AddStation(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        Pluto6BundleSection section = SectionOf(manifest);
        List<RomBinding> stations = [.. section.Roms
                .Where(rom => rom.Role == RomRole.Station)
                .OrderBy(rom => rom.Board)];
        if (stations.Count == 0)
            throw new InvalidDataException("The layout declares no player station to clone, so it is not a linked cabinet.");

        // The stations are sorted by board, so the template is the highest-numbered station.
        RomBinding template = stations[^1];
        // The new board is one past the highest board used by any binding or element, so it cannot
        // reuse a board that only has elements. For example, bindings on 0–2 and an element on 3
        // give board 4.
        int newBoard = (section.Roms.Select(rom => rom.Board).Concat(manifest.Elements.Select(e => e.BoardIndex))).Max() + 1;

        // The clone carries the template's bindings under the new board number.
        List<RomBinding> roms = [.. section.Roms, template with { Board = newBoard }];

        var ids = new HashSet<string>(manifest.Elements.Select(element => element.Id), StringComparer.OrdinalIgnoreCase);
        List<LayoutElement> elements = [.. manifest.Elements.Where(element => element.BoardIndex == template.Board)];
        List<LayoutElement> result = [.. manifest.Elements];
        double canvasWidth = manifest.CanvasWidth;

        if (elements.Count > 0)
        {
            (double left, double _, double right, double _, double width, double _) = Pluto6LinkComposer.BoundsOf(elements);
            // Each clone moves one template width plus the 20-unit gap. A station 300 wide moves
            // 320 right.
            double shift = width + 20d;
            for (int index = 0; index < elements.Count; index++)
            {
                LayoutElement element = elements[index];
                // The id is seeded with the new board, the index and the source id, and checked
                // against every existing id ignoring case.
                string id = Pluto6LinkComposer.UniqueElementId($"roster:station:{newBoard}:{index}:{element.Id}", ids);
                result.Add(element with { Id = id, BoardIndex = newBoard, X = element.X + shift });
            }

            // Keep the apron whatever its rule was: a cabinet that ended some
            // distance past its last station ends that far past it still.
            double trailingMargin = Math.Max(0d, manifest.CanvasWidth - right);
            // The canvas only ever grows. For example, canvas 1000 with right 940 keeps a 60
            // margin, and a 320 shift gives 940 + 320 + 60 = 1320.
            canvasWidth = Math.Max(manifest.CanvasWidth, right + shift + trailingMargin);
        }

        LayoutManifest updated = (section with { Roms = roms }).WriteTo(manifest with { Elements = result, CanvasWidth = canvasWidth });
        // Required features are recomputed from the written manifest, because the bindings and
        // elements changed.
        return updated with { RequiredFeatures = LayoutFeatures.Required(updated) };
    }

    /// <summary>
    /// Removes one player station: its chassis image, its console parts and
    /// the binding that polled it.
    /// </summary>
    public static LayoutManifest RemoveStation(LayoutManifest manifest, int board)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        Pluto6BundleSection section = SectionOf(manifest);
        if (!section.Roms.Any(rom => rom.Role == RomRole.Station && rom.Board == board))
            throw new ArgumentException($"Board {board} is not a player station of this cabinet.", nameof(board));
        // This runs after the membership check, so a wrong board is reported first. It refuses to
        // remove the only station.
        if (section.Roms.Count(rom => rom.Role == RomRole.Station) < 2)
            throw new InvalidOperationException("A linked cabinet keeps at least one station; removing the last one would leave a master with nothing to poll.");

        // The removed ids are taken before the elements go, so every group can drop them. A group
        // left empty is removed entirely.
        var removed = manifest.Elements.Where(element => element.BoardIndex == board).Select(e => e.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Pluto6BundleSection updatedSection = section with
        {
            Roms = section.Roms
                .Where(rom => rom.Role != RomRole.Station || rom.Board != board)
                .ToList()
        };

        LayoutManifest updated = updatedSection.WriteTo(manifest with
        {
            Elements = [.. manifest.Elements.Where(element => element.BoardIndex != board)],
            Groups = [.. manifest.Groups
                .Select(group => group.Where(id => !removed.Contains(id)).ToList())
                .Where(group => group.Count > 0)]
        });
        return updated with { RequiredFeatures = LayoutFeatures.Required(updated) };
    }

    /// <summary>
    /// Lays the cabinet out so that it seats exactly <paramref name="stations"/>
    /// of the player stations it has, centered in the panel.
    /// </summary>
    /// <remarks>
    /// The stations beyond the first <paramref name="stations"/> (in board
    /// order) are removed; a cabinet is grown back with
    /// <see cref="AddStation"/>.
    /// </remarks>
    public static LayoutManifest Reseat(LayoutManifest manifest, int stations)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentOutOfRangeException.ThrowIfLessThan(stations, 1);

        List<int> all = [.. SectionOf(manifest).Roms
            .Where(rom => rom.Role == RomRole.Station)
            .Select(rom => rom.Board)
            .OrderBy(board => board)];
        if (all.Count == 0)
            throw new InvalidDataException("The layout declares no player station, so it is not a linked cabinet.");
        if (stations > all.Count)
            throw new InvalidOperationException($"This cabinet seats {all.Count}; use AddStation to grow it to {stations}.");

        // Measure the margins around the station row before the spare stations
        // go, so the seated row is laid out again within them.
        (double Left, double Top, double Right, double Bottom, double Width, double Height) row = Pluto6LinkComposer.BoundsOf(manifest.Elements.Where(element => all.Contains(element.BoardIndex)).ToArray());
        // Negative margins clamp to zero. A row from 40 to 1900 on a 2000 canvas keeps margins of
        // 40 and 100.
        double panelLeft = Math.Max(0d, row.Left);
        double panelRight = Math.Max(0d, manifest.CanvasWidth - row.Right);
        LayoutManifest result = manifest;
        // Spares are removed in board order. At least one station always remains, so
        // RemoveStation's last-station guard never fires here.
        foreach (int spare in all.Skip(stations))
            result = RemoveStation(result, spare);

        return LayOutRow(result, [.. all.Take(stations)], panelLeft, panelRight);
    }

    private static LayoutManifest LayOutRow(LayoutManifest manifest, IReadOnlyList<int> boards, double leftMargin, double rightMargin)
    {
        // Boards without elements are skipped and take no slot in the row.
        List<LayoutElement[]> stationGroups = [.. boards.Select(board => manifest.Elements.Where(element => element.BoardIndex == board).ToArray()).Where(elements => elements.Length > 0)];
        if (stationGroups.Count == 0)
            return manifest;

        var stationBoards = boards.ToHashSet();
        LayoutElement[] otherParts = [.. manifest.Elements.Where(element => !stationBoards.Contains(element.BoardIndex))];
        // The panel is the background that spans the whole canvas. SingleOrDefault throws if two
        // elements qualify.
        LayoutElement panel = otherParts.SingleOrDefault(element => element is BackgroundElement && element.X <= 0d && element.X + element.Width >= manifest.CanvasWidth);
        LayoutElement[] panelParts = [.. otherParts.Where(element => element != panel)];

        (double Left, double Top, double Right, double Bottom, double Width, double Height) first = Pluto6LinkComposer.BoundsOf(stationGroups[0]);
        // Every station is sized as the first one. Three stations 300 wide need 3 × 300 + 2 × 20 =
        // 940.
        double stationsWidth = first.Width * stationGroups.Count + 20d * (stationGroups.Count - 1);
        double panelWidth = panelParts.Length == 0 ? 0d : Pluto6LinkComposer.BoundsOf(panelParts).Width;
        // The canvas fits the margins plus the row, and the remaining parts plus 20 each side.
        // With margins 40 and 100 and a 940 row, that is 1080.
        double canvasWidth = Math.Max(leftMargin + stationsWidth + rightMargin, panelParts.Length == 0 ? 0d : panelWidth + 40d);

        var shifts = new Dictionary<int, double>();
        // The row is centred; the margins only set the width. (1080 − 940) / 2 puts it at 70.
        double stationsLeft = (canvasWidth - stationsWidth) / 2d;
        for (int index = 0; index < stationGroups.Count; index++)
        {
            double target = stationsLeft + index * (first.Width + 20d);
            // The shift is measured from each station's own left edge, so the stations end up at
            // an even pitch even if they were uneven before.
            shifts[stationGroups[index][0].BoardIndex] = target - Pluto6LinkComposer.BoundsOf(stationGroups[index]).MinX;
        }

        if (panelParts.Length > 0)
        {
            (double panelLeft, double _, double _, double _, double _, double _) = Pluto6LinkComposer.BoundsOf(panelParts);
            // All non-panel parts keep their spacing and are centred together. Shifts are keyed by
            // board, so a board's elements all move alike.
            double shift = (canvasWidth - panelWidth) / 2d - panelLeft;
            foreach (int board in panelParts.Select(element => element.BoardIndex).Distinct())
                shifts[board] = shift;
        }

        // The chassis panel spans the canvas; it must still span it once the
        // canvas has changed width, so it is widened rather than shifted.
        List<LayoutElement> elements = [.. manifest.Elements.Select(element =>
        {
            // The panel is checked before the shift lookup, so it is stretched, never moved.
            if (element == panel)
                return element with { X = 0d, Width = canvasWidth };

            // Elements on boards with no shift are kept unchanged.
            return shifts.TryGetValue(element.BoardIndex, out double shift) && shift != 0d
                ? element with { X = element.X + shift }
                : element;
        })];

        return manifest with { Elements = elements, CanvasWidth = canvasWidth };
    }

    private static Pluto6BundleSection SectionOf(LayoutManifest manifest)
        => Pluto6BundleSection.Read(manifest)
            ?? throw new InvalidDataException("The layout is not a Pluto 6 layout, so it has no stations.");
}
