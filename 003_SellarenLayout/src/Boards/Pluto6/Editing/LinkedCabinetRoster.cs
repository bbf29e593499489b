namespace Sellaren.Layout.Boards.Pluto6.Editing;

using Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// Grows and shrinks the player roster of an existing linked-cabinet layout.
///
/// A linked cabinet is an ordinary <see cref="LayoutManifest"/> with one
/// <c>station</c> ROM per player, so the roster is a set of stations laid
/// out side by side. Growing it places one more copy of a station's
/// placements next to the others on a fresh board, and shrinking it removes
/// a station's placements again. Placements on other boards are left where
/// they are and the canvas only ever widens.
/// </summary>
public static class LinkedCabinetRoster
{
    /// <summary>
    /// Seats one more player playfield beside the existing stations and enrols
    /// it as a player station on a fresh board.
    ///
    /// The new station is a copy of the highest-numbered existing one,
    /// rebased onto <c>highest board + 1</c> with every placement shifted
    /// clear of the station it was copied from.
    /// </summary>
    public static LayoutManifest AddStation(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // Ordered by board so that the last entry is the highest-numbered station, which becomes
        // the template.
        var stations = manifest.Roms
            .Where(rom => rom.Role == RomRole.Station)
            .OrderBy(rom => rom.Board)
            .ToList();
        if (stations.Count == 0)
        {
            throw new InvalidDataException(
                "The layout declares no player station to clone, so it is not a linked cabinet.");
        }

        var template = stations[^1];
        // The new board is one past every board used by a ROM or a placement, so it cannot collide
        // with a board that has placements but no ROM. Max never sees an empty sequence here,
        // because the station check guarantees at least one ROM.
        int board = manifest.Roms.Select(r => r.Board)
            .Concat(manifest.Elements.Select(e => e.Board)).Max() + 1;

        var roms = manifest.Roms.ToList();
        // The copy keeps the template's role and every other field; only the board changes.
        roms.Add(template with { Board = board });

        // Seeded with every existing id and compared ignoring case, the same way RemoveStation
        // matches ids.
        var existingIds = new HashSet<string>(manifest.Elements.Select(e => e.Id), StringComparer.OrdinalIgnoreCase);
        var copied = manifest.Elements.Where(element => element.Board == template.Board).ToList();
        var elements = manifest.Elements.ToList();
        var idMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        double canvasWidth = manifest.CanvasWidth;

        // A template board with no placements adds only the ROM, and the canvas width stays as it
        // was.
        if (copied.Count > 0)
        {
            var bounds = LinkedCabinetComposer.BoundsOf(copied);
            const double gap = 20;

            // The player reads left to right, so the newest station sits to
            // the right of the one it was copied from.
            double shift = bounds.Width + gap;

            // Example: a template spanning X 100 to 400 is 300 wide, so the shift is 320 and the
            // copies span 420 to 720, leaving the 20-unit gap.
            for (int index = 0; index < copied.Count; index++)
            {
                var element = copied[index];
                string id = LinkedCabinetComposer.UniqueElementId(
                    $"roster:station:{board}:{index}:{element.Id}", existingIds);
                // TryAdd keeps the first mapping when two copied ids differ only by case.
                idMap.TryAdd(element.Id, id);

                elements.Add(element with {
                    Id      = id,
                    Board   = board,
                    X       = element.X + shift
                });
            }

            // The space to the right of the template is kept to the right of the copy. Example:
            // canvas 500 and MaxX 400 give a margin of 100 and a width of max(500, 400 + 320 +
            // 100) = 820. The Max keeps the canvas from narrowing.
            double rightMargin = Math.Max(0, manifest.CanvasWidth - bounds.Right);
            canvasWidth = Math.Max(manifest.CanvasWidth, bounds.Right + shift + rightMargin);
        }

        // Each skin keeps all its overrides and gains a duplicate, under the new id, of every
        // override aimed at a copied placement.
        var skins = manifest.Skins
            .Select(skin => skin with {
                Overrides = skin.Overrides
                    .Concat(skin.Overrides
                        .Where(item => idMap.ContainsKey(item.ElementId))
                        .Select(item => item with { ElementId = idMap[item.ElementId] }))
                    .ToArray()
            })
            .ToArray();

        var result = manifest with {
            Roms          = roms,
            Elements      = elements,
            Skins         = skins,
            CanvasWidth   = canvasWidth
        };
        // RequiredFeatures is derived from the finished manifest, so it has to be computed after
        // the other fields are replaced.
        return result with {
            RequiredFeatures = LayoutFeatures.Required(result)
        };
    }

    /// <summary>
    /// Removes one player station and every placement that belonged to it,
    /// returning the manifest in its canvas otherwise untouched.
    /// </summary>
    public static LayoutManifest RemoveStation(LayoutManifest manifest, int board)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // Only a board with a Station ROM qualifies; a board holding only other ROMs or placements
        // is rejected.
        if (!manifest.Roms.Any(rom => rom.Role == RomRole.Station && rom.Board == board))
        {
            throw new ArgumentException($"Board {board} is not a player station of this cabinet.", nameof(board));
        }
        if (manifest.Roms.Count(rom => rom.Role == RomRole.Station) < 2)
        {
            throw new InvalidOperationException(
                "A linked cabinet keeps at least one station; removing the last one would leave a master with nothing to poll.");
        }

        // Ids are collected before the placements go, so overrides pointing at them can be dropped
        // from every skin.
        var removedIds = manifest.Elements
            .Where(element => element.Board == board)
            .Select(element => element.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only the station ROM on this board is removed, and ROMs with other roles on the same
        // board stay. Every placement on the board goes, and CanvasWidth is not changed.
        var result = manifest with {
            Roms        = manifest.Roms
                .Where(rom => rom.Role != RomRole.Station || rom.Board != board)
                .ToList(),
            Elements    = manifest.Elements
                .Where(element => element.Board != board)
                .ToList(),
            Skins       = manifest.Skins
                .Select(skin => skin with {
                    Overrides = skin.Overrides
                        .Where(item => !removedIds.Contains(item.ElementId))
                        .ToArray()
                })
                .ToArray()
        };
        return result with {
            RequiredFeatures = LayoutFeatures.Required(result)
        };
    }

    /// <summary>
    /// Seats a linked cabinet's players side by side, removing stations until
    /// there are exactly <paramref name="stations"/>.
    /// </summary>
    public static LayoutManifest Reseat(LayoutManifest manifest, int stations)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Zero is refused because a cabinet always keeps at least one station, which matches
        // RemoveStation.
        ArgumentOutOfRangeException.ThrowIfLessThan(stations, 1);

        var boards = manifest.Roms
            .Where(rom => rom.Role == RomRole.Station)
            .Select(rom => rom.Board)
            .OrderBy(board => board)
            .ToList();
        if (boards.Count == 0)
        {
            throw new InvalidDataException(
                "The layout declares no player station, so it is not a linked cabinet.");
        }
        // Growing the roster is AddStation's job; refuse rather than half-do it.
        if (stations > boards.Count)
        {
            throw new InvalidOperationException(
                $"This cabinet seats {boards.Count}; use AddStation to grow it to {stations}.");
        }

        // The bounds span every placement on these boards, artwork included, so
        // the reflow carries a whole playfield across together instead of
        // shifting a background under a panel it was laid out against.
        var bounds = LinkedCabinetComposer.BoundsOf(
            manifest.Elements.Where(element => boards.Contains(element.Board)).ToArray());
        // Margins are measured over all stations before any are removed, so the row keeps the
        // outer margins of the full cabinet. A negative MinX counts as no margin.
        double leftMargin = Math.Max(0, bounds.X);
        double rightMargin = Math.Max(0, manifest.CanvasWidth - bounds.Right);

        var result = manifest;
        // The lowest-numbered boards are kept. When stations equals the count, nothing is removed
        // and the row is only laid out again.
        foreach (int board in boards.Skip(stations))
        {
            result = RemoveStation(result, board);
        }
        return LayOutRow(result, boards.Take(stations).ToList(), leftMargin, rightMargin);
    }

    /// <summary>
    /// Lays the stations out left to right, centred on a canvas wide enough
    /// for the row and the margins the cabinet had. Shared artwork on other
    /// boards is centred on the canvas, and a backdrop panel spanning the
    /// whole canvas is stretched to the new width.
    /// </summary>
    private static LayoutManifest LayOutRow(
        LayoutManifest manifest,
        IReadOnlyList<int> boards,
        double leftMargin,
        double rightMargin)
    {
        // Stations with no placements drop out of the row. If none has any, the manifest comes
        // back unchanged, canvas included.
        var players = boards.Select(board => manifest.Elements
            .Where(element => element.Board == board).ToArray()).Where(elements =>
            elements.Length > 0).ToList();
        if (players.Count == 0)
        {
            return manifest;
        }

        var stationBoards = boards.ToHashSet();
        var extra = manifest.Elements.Where(element => !stationBoards.Contains(element.Board)).ToArray();
        // At most one backdrop may span the canvas, because SingleOrDefault throws if two do. The
        // backdrop is resized rather than moved.
        var panel = extra.SingleOrDefault(element => element is BackgroundElement
            && element.X <= 0 && element.X + element.Width >= manifest.CanvasWidth);
        var artwork = extra.Where(element => element != panel).ToArray();

        var firstBounds = LinkedCabinetComposer.BoundsOf(players[0]);
        // Every slot uses the first station's width. Example: three stations 300 wide give 300 × 3
        // + 20 × 2 = 940.
        double row = firstBounds.Width * players.Count + 20 * (players.Count - 1);
        double artworkWidth = artwork.Length == 0 ? 0 : LinkedCabinetComposer.BoundsOf(artwork).Width;
        // Shared artwork gets 20 units each side. The result is not floored at the current width,
        // so a smaller roster can narrow the canvas.
        double canvasWidth = Math.Max(leftMargin + row + rightMargin,
            artwork.Length == 0 ? 0 : artworkWidth + 40);

        // How much each board moves along X, whether it is a station or
        // shared artwork folding in beside one.
        var shifts = new Dictionary<int, double>();
        // Example: canvas 1000 and row 940 give an origin of 30, so slots start at 30, 350 and
        // 670.
        double originX = (canvasWidth - row) / 2;
        for (int index = 0; index < players.Count; index++)
        {
            double targetX = originX + index * (firstBounds.Width + 20);
            // The shift is keyed by the board of the station's first placement and moves the
            // station's left edge onto its slot.
            shifts[players[index][0].Board] = targetX - LinkedCabinetComposer.BoundsOf(players[index]).X;
        }
        if (artwork.Length > 0)
        {
            var artworkBounds = LinkedCabinetComposer.BoundsOf(artwork);
            double artworkX = (canvasWidth - artworkWidth) / 2 - artworkBounds.X;
            // Every artwork board gets the same shift, so artwork on different boards keeps its
            // positions relative to the other artwork.
            foreach (int board in artwork.Select(element => element.Board).Distinct())
            {
                shifts[board] = artworkX;
            }
        }

        var elements = manifest.Elements.Select(element =>
        {
            if (element == panel)
            {
                return element with { X = 0, Width = canvasWidth };
            }
            // A zero shift returns the same instance instead of a copy.
            return shifts.TryGetValue(element.Board, out double shift) && shift != 0
                ? element with { X = element.X + shift } : element;
        }).ToList();

        // Roms, skins and RequiredFeatures pass through unchanged.
        return manifest with { Elements = elements, CanvasWidth = canvasWidth };
    }
}
