namespace Sellaren.Layout.Boards.Pluto6.Editing;

using Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// Assembles one linked-cabinet design from a station layout, its top box master, and the
/// master's ROM. Every station element is cloned once per declared station, seat by seat,
/// below the master's top-box glass. Each seat gets its own station ROM binding, and the
/// master ROM, when there is one, is board 0.
/// </summary>
public static class LinkedCabinetComposer
{
    /// <summary>Pixel gutter between seat 0 and seat 1, and between seats thereafter.</summary>
    internal const double CabinetGutter = 20;

    /// <summary>
    /// The glass panel's surface brush (<see cref="BackgroundElement.Colour"/>). It is added
    /// before the top-box art and the seats, so both draw over it.
    /// </summary>
    private const string TopBoxPanelBrush = "CabinetSurfaceRaisedBrush";

    /// <summary>
    /// Composes the linked design. It is a pure function of its inputs, so a save that
    /// recomposes the same inputs reproduces the same design.
    /// </summary>
    /// <param name="station">A valid <see cref="LinkedCabinetTemplate"/> result.</param>
    /// <param name="master">
    /// The master's top box, or <see langword="null"/> when it has never been dumped. Then,
    /// if <paramref name="masterRom"/> is null too, a captioned blank top box is drawn.
    /// </param>
    /// <param name="masterRom">
    /// The ROM seated as <see cref="RomRole.Master"/> (board 0); it is copied with the role
    /// and board coerced.
    /// </param>
    /// <param name="stationSha256">
    /// The station ROM's content hash. Each seat's ROM binding uses it whenever the station
    /// declaration carries no hash of its own.
    /// </param>
    /// <param name="stations">The number of station seats; at least one.</param>
    public static LayoutManifest Compose(
        LayoutManifest station,
        LayoutManifest? master,
        RomBinding? masterRom,
        string stationSha256,
        int stations)
    {
        ArgumentNullException.ThrowIfNull(station);
        ArgumentException.ThrowIfNullOrWhiteSpace(stationSha256);
        ArgumentOutOfRangeException.ThrowIfLessThan(stations, 1);

        // Only the first station ROM is seated; its path, hash and CompactFlash path are repeated
        // on every seat, and any further station ROMs are dropped.
        RomBinding firstRom = station.Roms.FirstOrDefault()
            ?? throw new InvalidDataException("The station layout declares no ROM to seat.");
        if (station.Elements.Count == 0)
        {
            throw new InvalidDataException("The station layout declares no elements to seat.");
        }

        // The master claim flows from construction only: the station may declare a ROM of
        // Role == Master or Board == 0 and that is ignored, because seat 0 carries ALWAYS.
        List<RomBinding> roms = [];
        if (masterRom is not null)
        {
            // The master is forced to board 0 with the Master role, whatever the supplied binding
            // says.
            roms.Add(masterRom with { Role = RomRole.Master, Board = 0 });
        }

        // Seats are boards 1..stations. Board 0 stays reserved for the master even when there is
        // no master ROM.
        for (int seat = 1; seat <= stations; seat++)
        {
            roms.Add(new RomBinding
            {
                Role = RomRole.Station,
                Path = firstRom.Path,
                Sha256 = firstRom.Sha256 ?? stationSha256,
                Board = seat,
                CompactFlashPath = firstRom.CompactFlashPath,
            });
        }

        // This cannot throw: the station was checked above to have at least one element.
        var stationBounds = BoundsOf(station.Elements);

        // Only the master elements the top-box glass includes.
        LayoutElement[] masterElements = master is null ? [] : [.. master.Elements.Where(
            element => TopBoxGlass.Includes(
                element,
                stationDrivesReels: station.Elements.OfType<ReelWindowElement>().Any()))];
        (double X, double Y, double Right, double Bottom, double Width, double Height)? masterBounds =
            masterElements.Length == 0 ? null : BoundsOf(masterElements);
        // A top box with no height is not scaled.
        double artScale = masterBounds is not (_, _, _, _, _, > 0 and var boxHeight)
            ? 1
            : Math.Min(
                1,
                stationBounds.Height * 0.6542056074766355 / boxHeight);
        double scaledHeight = masterBounds is null ? 0 : masterBounds.Value.Height * artScale;
        double scaledWidth = masterBounds is null ? 0 : masterBounds.Value.Width * artScale;

        // The canvas spans the seat bank, or the scaled top box with a gutter on each side
        // when that is wider.
        double interval = stationBounds.Width + CabinetGutter;
        // The station's margins around its elements are kept at the bank's ends; elements at
        // negative X or past the canvas edge give no margin. For example, canvas 800 with elements
        // spanning 10..770 gives 10 and 30.
        double leftOvershoot = Math.Max(0, stationBounds.X);
        double rightOvershoot = Math.Max(0, station.CanvasWidth - stationBounds.Right);
        // For example, three seats of width 760 give 760 * 3 + 2 * 20 = 2320.
        double bankWidth = stationBounds.Width * stations
            + (CabinetGutter * (stations - 1));
        double unionWidth = leftOvershoot + bankWidth + rightOvershoot;
        double canvasWidth = Math.Max(unionWidth, masterBounds is null ? 0 : scaledWidth + (2 * CabinetGutter));
        // The seat bank is centred when the top box is wider. For example, with union 2360 and a
        // 2500 top box plus gutters, offsetX is leftOvershoot + 70.
        double offsetX = leftOvershoot + ((canvasWidth - unionWidth) / 2);

        // One case-insensitive set spans the top box and every seat, so no two composed ids clash.
        // Top-box ids are reserved first, so any suffixes fall on seat ids.
        var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var roster = new List<LayoutElement>();
        // A glassTop of 0 means no glass was drawn; the seat placement and the canvas height below
        // both test for it.
        double glassTop = 0;
        if (masterBounds is not null)
        {
            var (minX, minY, _, _, _, _) = masterBounds.Value;
            double leftWaste = (canvasWidth - scaledWidth) / 2;
            // The master art keeps its own scaled top margin, but art above the origin is pinned
            // to 0.
            double artTop = Math.Max(0, minY * artScale);
            // The glass reaches one gutter below the scaled art.
            glassTop = artTop + scaledHeight + CabinetGutter;
            // Behind everything the player sees: the art and the seats are added after it.
            roster.Add(new BackgroundElement
            {
                Id = UniqueElementId("linked:master:top-box", usedIds),
                Name = "Top box",
                Board = 0,
                X = 0,
                Y = 0,
                Width = canvasWidth,
                Height = glassTop,
                Colour = TopBoxPanelBrush,
            });
            // The index in the key keeps master elements that share an id apart.
            for (int index = 0; index < masterElements.Length; index++)
            {
                LayoutElement element = masterElements[index];
                // Scaling comes first so that the X/Y set here are not scaled again. The photo
                // anchor is cleared because the element is moved out of the master's frame.
                roster.Add(ScaleForTopBox(element, artScale) with
                {
                    Id = UniqueElementId($"linked:master:{index}:{element.Id}", usedIds),
                    Board = 0,
                    X = leftWaste + ((element.X - minX) * artScale),
                    Y = artTop + ((element.Y - minY) * artScale),
                    PhotoAnchor = null,
                });
            }
        }
        else if (masterRom is null)
        {
            // A master that was never dumped gets a blank top box: a panel across the whole
            // canvas with a caption and a short note explaining why it is empty.
            double height = canvasWidth / 2.907142857142857;
            glassTop = height + CabinetGutter;
            roster.Add(new BackgroundElement
            {
                Id = UniqueElementId("bank:top-box", usedIds),
                Name = "Top box",
                Board = 0,
                X = 0,
                Y = 0,
                Width = canvasWidth,
                Height = glassTop,
                Colour = TopBoxPanelBrush,
            });
            roster.Add(new TextLabelElement
            {
                Id = UniqueElementId("bank:top-box:caption", usedIds),
                Name = "Top box caption",
                Board = 0,
                Text = "SHARED TOP BOX",
                X = 0,
                Y = height * 0.34,
                Width = canvasWidth,
                FontSize = Math.Max(12.0, height * 0.13),
                Weight = "bold",
                Colour = "FaceTitleBrush",
                Align = TextAlign.Centre,
            });

            string[] noteLines =
            [
                "This machine's master board has never been dumped.",
                "PFME polls the bank, so the seats communicate. No glass is",
                "drawn here because none has been measured.",
            ];
            for (int line = 0; line < noteLines.Length; line++)
            {
                // The size is the same for every line; each line sits 1.45 sizes below the last.
                double noteSize = Math.Max(8.0, height * 0.055);
                roster.Add(new TextLabelElement
                {
                    Id = UniqueElementId($"bank:top-box:note:{line}", usedIds),
                    Name = $"Top box note, line {line + 1}",
                    Board = 0,
                    Text = noteLines[line],
                    X = canvasWidth * 0.05,
                    Y = (height * 0.52) + (line * noteSize * 1.45),
                    Width = canvasWidth * 0.9,
                    FontSize = noteSize,
                    Colour = "FaceTitleAccentBrush",
                    Align = TextAlign.Centre,
                });
            }
        }

        // The seats sit below the glass; with no glass we keep the historical arrangement and
        // float them over the parent art (only reachable with a resolved master ROM).
        double playerShift = (glassTop <= 0 ? Math.Max(0, stationBounds.Y) : glassTop + CabinetGutter) - stationBounds.Y;

        // Each seat keeps a map from the station's element ids to its own composed ids, so
        // the station's skin overrides can follow every seat.
        List<Dictionary<string, string>> seatIdMaps = [];
        for (int seat = 1; seat <= stations; seat++)
        {
            var seatIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < station.Elements.Count; index++)
            {
                LayoutElement source = station.Elements[index];
                // The station index in the key keeps ids distinct even when station elements share
                // an id.
                string elementId = UniqueElementId(
                    $"linked:station:{seat}:{index}:{source.Id}",
                    usedIds);
                // The seat's skin overrides resolve through this one: skins hold ids of
                // the STATION roster.
                seatIds.TryAdd(source.Id, elementId);
                // For example, with offsetX 10 and interval 780, seat 2's leftmost element lands
                // at X 790.
                roster.Add(source with
                {
                    Id = elementId,
                    Board = seat,
                    // Every seat is placed in the bank frame, one interval per seat.
                    X = offsetX + (source.X - stationBounds.X) + ((seat - 1) * interval),
                    Y = source.Y + playerShift,
                });
            }

            // The map order matches the seat order, so the skin overrides below come out seat by
            // seat.
            seatIdMaps.Add(seatIds);
        }

        // Every skin override is repeated once per seat, renamed to that seat's element id.
        CabinetSkin[] skins = [.. station.Skins.Select(
                skin => skin with
                {
                    Overrides = [.. seatIdMaps.SelectMany(idMap => skin.Overrides
                            .Where(item => idMap.ContainsKey(item.ElementId))
                            .Select(item => item with { ElementId = idMap[item.ElementId] }))],
                })];

        // The canvas height is the shifted seat bottom plus the station's own margin below its
        // lowest element, but never less than the glass, so an empty-seat margin survives the
        // shift.
        double bottom = stationBounds.Bottom + playerShift;
        double panelOvershoot = Math.Max(0, station.CanvasHeight - stationBounds.Bottom);
        double linkedHeight = Math.Max(glassTop, bottom + panelOvershoot);

        LayoutManifest composed = station with
        {
            Id = station.Id + "-linked",
            Name = station.Name + " (linked)",
            CanvasWidth = canvasWidth,
            CanvasHeight = linkedHeight,
            Roms = roms,
            Elements = roster,
            Skins = skins,
        };

        // This is computed from the composed manifest, so the required features reflect the top
        // box and seat elements rather than the station's own.
        return composed with { RequiredFeatures = LayoutFeatures.Required(composed) };
    }

    /// <summary>
    /// Copies the master's artwork bytes into <paramref name="linked"/>'s asset store and
    /// repoints its top-box elements at the copies. With no master assets at all the design
    /// is returned unchanged; a path the master's store lacks is kept as it is.
    /// </summary>
    /// <param name="linked">The composed linked design.</param>
    /// <param name="masterAssets">The master parent's store files, by path.</param>
    /// <param name="assets">The linked save's store (mutated).</param>
    public static LayoutManifest CarryMasterArtwork(
        LayoutManifest linked,
        IReadOnlyDictionary<string, byte[]> masterAssets,
        Dictionary<string, byte[]> assets)
    {
        ArgumentNullException.ThrowIfNull(linked);
        ArgumentNullException.ThrowIfNull(masterAssets);
        ArgumentNullException.ThrowIfNull(assets);
        // Returning early leaves the asset store untouched.
        if (masterAssets.Count == 0)
        {
            return linked;
        }

        var store = new AssetStore(assets);
        // This is case-insensitive, so paths differing only in case share a single copy.
        var remapped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Only the master's (board 0) elements take artwork from the parent's store; each
        // path is copied once and reused.
        List<LayoutElement> elements = [.. linked.Elements.Select(element => element.Board == 0
            ? WithImportedArtwork(element, path =>
                string.IsNullOrEmpty(path)
                    ? path
                    : remapped.TryGetValue(path, out string? target)
                        ? target
                        : !masterAssets.TryGetValue(path, out byte[]? bytes)
                            ? path
                            : remapped[path] = store.Add(bytes, path))
            : element)];
        return linked with
        {
            Elements = elements,
        };
    }

    /// <summary>
    /// Only these three element kinds carry an image path; all others pass through unchanged.
    /// </summary>
    private static LayoutElement WithImportedArtwork(LayoutElement element, Func<string?, string?> remap) =>
        element switch
        {
            BackgroundElement background => background with { Image = remap(background.Image) },
            StaticImageElement stamp => stamp with { Image = remap(stamp.Image) },
            LampElement lamp => lamp with { Image = remap(lamp.Image) },
            _ => element,
        };

    /// <summary>
    /// Shrinks an element, with its type, stroke, corner and bloom sizes, by the top box's
    /// art scale. At full scale the element is returned unchanged.
    /// </summary>
    private static LayoutElement ScaleForTopBox(LayoutElement element, double scale) =>
        scale >= 1
            ? element
            : (
                element with
                {
                    Width = element.Width * scale,
                    Height = element.Height * scale,
                }) switch
            {
                TextLabelElement text => text with
                {
                    FontSize = text.FontSize * scale,
                    BorderThickness = text.BorderThickness * scale,
                    CornerRadius = text.CornerRadius * scale,
                },
                LampElement lamp => lamp with
                {
                    FontSize = lamp.FontSize * scale,
                    BorderThickness = lamp.BorderThickness * scale,
                    CornerRadius = lamp.CornerRadius * scale,
                    BloomRadius = lamp.BloomRadius * scale,
                },
                VfdDisplayElement display => display with
                {
                    FontSize = display.FontSize * scale,
                    CornerRadius = display.CornerRadius * scale,
                },
                LedDisplayElement display => display with
                {
                    FontSize = display.FontSize * scale,
                    CornerRadius = display.CornerRadius * scale,
                },
                ReelWindowElement window => window with { CornerRadius = window.CornerRadius * scale },
                WinPlanElement window => window with { CornerRadius = window.CornerRadius * scale },
                var scaled => scaled,
            };

    /// <summary>The design's bounding box across every element's layout rectangle.</summary>
    internal static (double X, double Y, double Right, double Bottom, double Width, double Height) BoundsOf(
        IEnumerable<LayoutElement> elements)
    {
        // The elements are materialised once, so the input is enumerated a single time across the
        // four passes.
        LayoutElement[] list = [.. elements];
        if (list.Length == 0)
        {
            throw new ArgumentException("At least one element is required.", nameof(elements));
        }

        double x = list.Min(element => element.X);
        double y = list.Min(element => element.Y);
        double right = list.Max(element => element.X + element.Width);
        double bottom = list.Max(element => element.Y + element.Height);
        return (x, y, right, bottom, right - x, bottom - y);
    }

    /// <summary>
    /// The first free id derived from <paramref name="key"/> through
    /// <see cref="ElementId.FromKey"/>, suffixed numerically on collision.
    /// </summary>
    internal static string UniqueElementId(string key, HashSet<string> used)
    {
        // The candidates tried are key, then key:1, key:2, and so on, until the set accepts one;
        // the accepted id is also recorded as used.
        for (int suffix = 0; ; suffix++)
        {
            string candidate = ElementId.FromKey(suffix == 0 ? key : $"{key}:{suffix}");
            if (used.Add(candidate))
            {
                return candidate;
            }
        }
    }
}
