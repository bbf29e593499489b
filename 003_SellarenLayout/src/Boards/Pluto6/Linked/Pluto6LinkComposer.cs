using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sellaren.Layout.Boards.Pluto6.Format;
using Sellaren.Layout.Boards.Pluto6.Import;

namespace Sellaren.Layout.Boards.Pluto6.Linked;

using RomBinding = Sellaren.Layout.Boards.Pluto6.Format.RomBinding;

/// <summary>
/// Builds a linked-bank manifest out of a station layout and an optional master layout.  The
/// master's artwork sits in a top box across the full width.  The station's field is duplicated
/// once per seat beneath it.
/// </summary>
public static class Pluto6LinkComposer
{
    /// <summary>Px of air between adjacent stations, and between the top box and the stations.</summary>
    internal const double CabinetGutter = 20.0;

    /// <summary>The largest share of the station field's height the master's top-box artwork may take.</summary>
    internal const double ShareOfStationHeight = 0.6542056074766355;

    /// <summary>The top box's width-to-height ratio when there is no master artwork to size it.</summary>
    internal const double Aspect = 2.907142857142857;

    // The top box's panel colour.
    private static readonly string TopBoxPanelColour = PfmeColours.Brushes["CabinetSurfaceRaisedBrush"];

    /// <summary>
    /// Composes the linked manifest.
    ///
    /// <para>Every seat runs the station's ROM, so it is bound once per seat, and the master's ROM,
    /// when there is one, is bound as board 0.  The master's artwork is centred in a top box over the
    /// stations.  Without master artwork or a master ROM, a captioned placeholder panel is drawn
    /// instead.</para>
    /// </summary>
    /// <param name="station">The station layout every seat is drawn from.</param>
    /// <param name="master">The master layout whose artwork fills the top box, if any.</param>
    /// <param name="masterRom">The binding to the master's ROM, if any.</param>
    /// <param name="stationSha256">
    /// The SHA-256 of the station's ROM bytes.  It is used where the station's binding carries none.
    /// </param>
    /// <param name="stations">The number of stations to link side by side.</param>
    public static LayoutManifest Compose(
        LayoutManifest station,
        LayoutManifest master,
        RomBinding? masterRom,
        string? stationSha256,
        int stations)
    {
        ArgumentNullException.ThrowIfNull(station);
        ArgumentOutOfRangeException.ThrowIfLessThan(stations, 1);

        var bundle = Pluto6BundleSection.Read(station)
            ?? throw new InvalidDataException("The station layout is not a Pluto 6 layout.");
        // Every seat copies only this first ROM's path, SHA and CompactFlash path.
        var station0 = bundle.Roms.FirstOrDefault()
            ?? throw new InvalidDataException("The station layout declares no ROM to seat.");

        // Checked here because BoundsOf throws on an empty sequence.
        if (station.Elements.Count == 0)
        {
            throw new InvalidDataException("The station layout declares no elements to seat.");
        }

        var roms = new List<RomBinding>();
        // Board 0 is the master and seats are boards 1 to n. Element BoardIndex values below
        // follow the same numbering.
        if (masterRom is not null)
            roms.Add(masterRom with { Role = RomRole.Master, Board = 0 });
        for (var board = 1; board <= stations; board++)
            roms.Add(new RomBinding
            {
                Role = RomRole.Station,
                Path = station0.Path,
                // Same bytes, same SHA, same staged file - stations share one staged download.
                Sha256 = station0.Sha256 ?? stationSha256,
                Board = board,
                CompactFlashPath = station0.CompactFlashPath
            });

        var stationBounds = BoundsOf(station.Elements);

        // The master's buttons and payout chute are never carried.  Its reels and prize cards are
        // carried only when the station drives reels.
        var stationDrivesReels = station.Elements.OfType<ReelElement>().Any();
        LayoutElement[] all = master is null ? [] : master.Elements.Where(element => Includes(element, stationDrivesReels)).ToArray();
        (double MinX, double MinY, double MaxX, double MaxY, double Width, double Height)? masterBounds = all.Length == 0 ? null : BoundsOf(all);

        // The master's field is shrunk, never enlarged, to its share of the station's height.
        var topScale = masterBounds is { Item6: > 0 }
            ? Math.Min(1.0, stationBounds.Height * ShareOfStationHeight / masterBounds.Value.Height)
            : 1.0;

        // topScale comes from the station's height. For example, a 428 px station field allows 428
        // × ShareOfStationHeight = 280 px, so a 400 px master field scales by 0.7 and a 200 px one
        // stays at 1.0.
        var topBoxWidth = (masterBounds?.Width ?? 0) * topScale;
        // With no master artwork the null propagates through the multiply, so the height is 0.
        var topBoxHeight = masterBounds?.Height * topScale ?? 0;

        // This is the column pitch, not the gutter: one station width plus CabinetGutter. A 300 px
        // station gives 320 px between the left edges of adjacent seats.
        var gutter = stationBounds.Width + CabinetGutter;
        // Keeping the station's own left and right margins clamps negative positions to 0, so they
        // never shrink the bank.
        var hallLeft = Math.Max(0, stationBounds.MinX);
        var rightMargin = Math.Max(0, station.CanvasWidth - stationBounds.MaxX);
        // For example, three 300 px stations with two 20 px gutters make 940 px.
        var stationWidth = stationBounds.Width * stations + CabinetGutter * (stations - 1);
        var bankWidth = hallLeft + stationWidth + rightMargin;

        // The top box keeps 20 px of air on each side, so a 1000 px top box forces a 1040 px
        // canvas even when the bank is narrower.
        var canvasWidth = Math.Max(bankWidth, !masterBounds.HasValue ? 0 : topBoxWidth + 40);
        // When the top box widens the canvas, this centres the bank. A 980 px bank on a 1040 px
        // canvas shifts right by 30 px on top of the station's left margin.
        var bankLeft = hallLeft + (canvasWidth - bankWidth) / 2;

        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var elements = new List<LayoutElement>();

        if (masterBounds is not null)
        {
            var bounds = masterBounds.Value;
            var left = (canvasWidth - topBoxWidth) / 2;
            var top = Math.Max(0, bounds.MinY * topScale);
            // From here on, topBoxHeight includes the master's scaled top margin plus one gutter.
            // The station offset later adds a second gutter below this panel.
            topBoxHeight = top + topBoxHeight + CabinetGutter;

        elements.Add(new BackgroundElement
        {
            Id = UniqueElementId("linked:master:top-box", used),
            Name = "Top box",
            BoardIndex = 0,
            X = 0,
            Y = 0,
            Width = canvasWidth,
            Height = topBoxHeight,
            Colour = TopBoxPanelColour
        });

            // The index in the id is the position within the filtered master elements, not within
            // the master's own element list.
            for (var index = 0; index < all.Length; index++)
            {
            var original = all[index];
            var scaled = ScaleForTopBox(original, topScale);

            elements.Add(scaled with
            {
                Id = UniqueElementId($"linked:master:{index}:{original.Id}", used),
                BoardIndex = 0,
                X = left + (original.X - bounds.MinX) * topScale,
                Y = top + (original.Y - bounds.MinY) * topScale,

                // Artwork anchored to the master's own board would be clamped against a geometry
                // that no longer exists.
                PhotoAnchor = null
            });
            }
        }
        else if (masterRom is null)
        {
            // This branch runs only when there is no master artwork and no master ROM. With a
            // master ROM but no artwork, no top box is drawn, topBoxHeight stays 0, and the
            // stations keep their own top margin. For example, a 1040 px canvas gives a
            // placeholder about 357.7 px tall.
            var boxHeight = canvasWidth / Aspect;
            topBoxHeight = boxHeight + CabinetGutter;
            elements.Add(new BackgroundElement
            {
                Id = UniqueElementId("bank:top-box", used),
                Name = "Top box",
                BoardIndex = 0,
                X = 0,
                Y = 0,
                Width = canvasWidth,
                Height = topBoxHeight,
                Colour = TopBoxPanelColour
            });

            // No master artwork and no master ROM: a captioned panel stands in for the top box.
            elements.Add(new TextLabelElement
            {
                Id = UniqueElementId("bank:top-box:caption", used),
                Name = "Top box caption",
                BoardIndex = 0,
                Text = "SHARED TOP BOX",
                X = 0,
                Y = boxHeight * 0.34,
                Width = canvasWidth,
                FontSize = Math.Max(12, boxHeight * 0.13),
                Weight = "bold",
                Bold = true,
                Colour = PfmeColours.Brushes["FaceTitleBrush"],
                Align = TextAlign.Center
            });

            var notes = new[]
            {
                "This machine's master board has never been dumped.",
                "SELLAREN polls the bank, so the seats communicate. No glass is",
                "drawn here because none has been measured."
            };

            for (var index = 0; index < notes.Length; index++)
            {
                // The size is the same for every line. Lines are spaced 1.45 font sizes apart from
                // 52% of the box height.
                var fontSize = Math.Max(8, boxHeight * 0.055);

                elements.Add(new TextLabelElement
                {
                    Id = UniqueElementId($"bank:top-box:note:{index}", used),
                    Name = $"Top box note, line {index + 1}",
                    BoardIndex = 0,
                    Text = notes[index],
                    X = canvasWidth * 0.05,
                    Y = boxHeight * 0.52 + index * fontSize * 1.45,
                    Width = canvasWidth * 0.9,
                    FontSize = fontSize,
                    Colour = PfmeColours.Brushes["FaceTitleAccentBrush"],
                    Align = TextAlign.Center
                });
            }
        }

        // Vertical: the stations sit a gutter below the top box, or keep their own top margin when
        // there is no top box.
        var stationOffset = (topBoxHeight <= 0 ? Math.Max(0, stationBounds.MinY) : topBoxHeight + CabinetGutter) - stationBounds.MinY;

        // Stations: one copy per column, going left to right with the bay number carried along.
        for (var board = 1; board <= stations; board++)
        {
            for (var index = 0; index < station.Elements.Count; index++)
            {
                var original = station.Elements[index];
                elements.Add(original with
                {
                    Id = UniqueElementId($"linked:station:{board}:{index}:{original.Id}", used),
                    BoardIndex = board,
                    X = bankLeft + (original.X - stationBounds.MinX) + (board - 1) * gutter,
                    Y = original.Y + stationOffset
                });
            }
        }

        // The canvas keeps the station's bottom margin and is never shorter than the top box.
        var bottom = Math.Max(0, station.CanvasHeight - stationBounds.MaxY);
        // This keeps the station's bottom margin below the shifted field, but never goes shorter
        // than the top box.
        var canvasHeight = Math.Max(topBoxHeight, stationBounds.MaxY + stationOffset + bottom);

        var composite = station with
        {
            Id = station.Id + "-linked",
            Name = station.Name + " (linked)",

            CanvasWidth = canvasWidth,
            CanvasHeight = canvasHeight,
            Elements = elements,

            // The composite ships without skins or groups.
            Skins = [],
            DefaultSkinId = null,
            Groups = []
        };

        // Only the ROM list is replaced. The rest of the station's bundle section is written back
        // unchanged.
        composite = (bundle with { Roms = roms }).WriteTo(composite);

        // Re-derive what the merged manifest uses.
        return composite with { RequiredFeatures = LayoutFeatures.Required(composite) };
    }

    /// <summary>
    /// Copies the master's artwork assets that the linked manifest's top-box elements reference
    /// into the asset store and points those elements at the stored copies.  Paths the master does
    /// not supply are left as they are.
    /// </summary>
    public static LayoutManifest CarryMasterArtwork(
        LayoutManifest linked,
        IReadOnlyDictionary<string, byte[]> masterAssets,
        Dictionary<string, byte[]> assets)
    {
        ArgumentNullException.ThrowIfNull(linked);
        ArgumentNullException.ThrowIfNull(masterAssets);
        ArgumentNullException.ThrowIfNull(assets);

        // With nothing to carry, the manifest and the asset dictionary are left untouched.
        if (masterAssets.Count == 0)
            return linked;

        var store = new AssetStore(assets);
        var remapped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Only board-0 elements are rewritten: the top box, the master artwork and the
        // placeholder. Station elements keep their own paths.
        var elements = linked.Elements.Select(element =>
            element.BoardIndex is not 0 ? element : WithImportedArtwork(element, path =>
            {
                if (string.IsNullOrEmpty(path))
                    return path;

                // A path referenced by several elements, matched case-insensitively, is stored
                // once, and every reference gets the same stored path.
                if (remapped.TryGetValue(path, out var existing))
                    return existing;

                // Paths the master does not supply pass through unchanged and are not cached.
                if (!masterAssets.TryGetValue(path, out var bytes))
                    return path;

                var stored = store.Add(bytes, path);
                remapped[path] = stored;
                return stored;
            })).ToList();

        return linked with { Elements = elements };
    }

    private static LayoutElement WithImportedArtwork(LayoutElement element, Func<string?, string?> remap) => element switch
    {
        BackgroundElement b => b with { Image = remap(b.Image), LitImage = remap(b.LitImage) },
        StaticImageElement i => i with { Image = remap(i.Image) },
        GlassOverlayElement g => g with { Image = remap(g.Image) },
        LampElement l => l with { OffImage = remap(l.OffImage), OnImage = remap(l.OnImage), SecondOnImage = remap(l.SecondOnImage), Lines = l.RemapLinePictures(remap), Overlay = l.Overlay?.Remap(remap) },
        _ => element
    };

    private static LayoutElement ScaleForTopBox(LayoutElement element, double scale)
    {
        // Compose never passes a scale above 1, so an unscaled element comes back exactly as it
        // was.
        if (scale >= 1)
            return element;

        // Width and height scale for every element type. The switch then scales the type-specific
        // sizes that must shrink with it.
        var scaled = element with { Width = element.Width * scale, Height = element.Height * scale };

        return scaled switch
        {
            TextLabelElement t => t with { FontSize = t.FontSize * scale, BorderThickness = t.BorderThickness * scale, CornerRadius = t.CornerRadius * scale },
            LampElement l => l with { FontSize = l.FontSize * scale, BorderThickness = l.BorderThickness * scale, CornerRadius = l.CornerRadius * scale, BloomRadius = l.BloomRadius * scale },
            AlphaDisplayElement a => a with { FontSize = a.FontSize * scale, CornerRadius = a.CornerRadius * scale },
            SegmentDisplayElement s => s with { FontSize = s.FontSize * scale, CornerRadius = s.CornerRadius * scale },
            ReelElement r => r with { CornerRadius = r.CornerRadius * scale },
            PrizeCardElement p => p with { CornerRadius = p.CornerRadius * scale },
            _ => scaled
        };
    }

    // Buttons and payout chutes are never taken from the master; reels and prize cards only when
    // the station drives reels.
    internal static bool Includes(LayoutElement element, bool stationDrivesReels) =>
        element is not (ButtonElement or PayoutChuteElement) && (element is not (ReelElement or PrizeCardElement) || stationDrivesReels);

    /// <summary>
    /// For example, elements at (10,5) sized 100×50 and at (200,40) sized 80×30 give min (10,5),
    /// max (280,70), width 270 and height 65.
    /// </summary>
    internal static (double MinX, double MinY, double MaxX, double MaxY, double Width, double Height) BoundsOf(IEnumerable<LayoutElement> elements)
    {
        var array = elements.ToArray();

        if (array.Length == 0)
            throw new ArgumentException("At least one element is required.", nameof(elements));

        var minX = array.Min(element => element.X);
        var minY = array.Min(element => element.Y);
        var maxX = array.Max(element => element.X + element.Width);
        var maxY = array.Max(element => element.Y + element.Height);

        return (minX, minY, maxX, maxY, maxX - minX, maxY - minY);
    }

    internal static string UniqueElementId(string key, HashSet<string> used)
    {
        for (var index = 0; ; index++)
        {
            // The bare key is tried first, then key:1, key:2 and so on. Uniqueness is tested on
            // the derived id, using the caller's comparer.
            var id = ElementId.FromKey(index is 0 ? key : $"{key}:{index}");

            if (used.Add(id))
                return id;
        }
    }
}
