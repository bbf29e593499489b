using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Sellaren.Core.Boards.Sru;
using Sellaren.Core.Boards.Splus;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Sru;

/// The SRU board's program layouts: starters built from a .gam game set or a bare program image,
/// with a coin control for every denomination the profile takes.
public sealed class SruProgramLayouts : IProgramLayouts
{
    /// The starter's canvas.
    private const double Width = 940, Height = 640;

    public string BoardKey => "sru";

    /// A .gam whose header names an SRU system.
    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase) &&
        ClaimsGamSystem(GamFile.ReadSystem(path));

    /// A system name that starts with "SRU".
    public bool ClaimsGamSystem(string? system) =>
        system != null && system.StartsWith("SRU", StringComparison.OrdinalIgnoreCase);

    public bool KnowsProgram(string programSha1) => SruKnownGames.Find(programSha1) != null;

    public bool BuildsStarters => true;

    public bool RebindsPrograms => false;

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
        [("SRU game set (*.gam)", "*.gam")];
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
        [("SRU card image (*.bin)", "*.bin")];

    /// A .gam builds its set's starter, with the layout the set names imported from its folder.
    /// A bare program image goes in too, as a plain starter.
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        // A null, empty or whitespace path is refused here, before any file is touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);

        // A file that is not a .gam is taken as a bare program image.
        var bare = !BareProgram.IsGam(programPath);

        // The set and the board are read in one guarded block, so a failure in either is reported
        // as one ProgramLayoutException naming the file; other exception types pass through
        // unchanged.
        GamFile gam;
        SruBoardSet board;
        try
        {
            gam = bare ? BareProgram.Synthesise("SRU", Path.GetFileName(programPath)) : GamFile.Load(programPath);
            board = bare ? SruBoardSet.FromImage(programPath) : SruBoardSet.FromGam(programPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException
            or UnauthorizedAccessException or ArgumentException)
        {
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as an SRU {(bare ? "program image" : "game set")}: {ex.Message}", ex);
        }

        var program = board.ProgramRom;
        var roms = gam.Values("ROM");
        // The ROM image is named after the set's first ROM entry, trimmed and without its
        // extension. For example, " game.p1" gives "game-card", stored as "game-card.bin".
        var name = Path.GetFileNameWithoutExtension(roms[0].Trim()) + "-card";

        // Every call gets a fresh 32-digit id, so two starters from the same set never share one.
        // The game ROM is bound by the SHA-256 of the program bytes.
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = board.Name,
            Board = "sru",
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = [new RomBinding(RomRole.Game, AssetHash.Sha256Hex(program))],
            Elements = Elements(board),
        };

        // A bare image has no layout to name, so only a .gam is imported.
        var import = bare ? (null, null) : ImportLayout(programPath, gam, board);
        var imported = import.Item1;
        var importNote = import.Item2;

        Dictionary<string, byte[]>? importedAssets = null;
        if (imported is not null)
        {
            // The imported layout replaces the starter's face. Hidden coins are added for any
            // denomination it has no control for.
            manifest = imported.ApplyTo(manifest, HiddenCoins(board, imported.Elements, imported.CanvasHeight));
            // The start input is the profile's StartInput when it is non-negative, and otherwise
            // the autoplay start.
            manifest = FmlButtonRoles.Name(manifest,
                FmlButtonRoles.Of(board.Profile.StartInput >= 0 ? board.Profile.StartInput : board.Profile.Autoplay?.Start,
                    board.Profile.Autoplay?.Holds, board.Profile.Autoplay?.Collect));
            importedAssets = imported.Assets;
        }

        // The bundle always carries the program bytes and a profile generated from the board,
        // whether or not a layout was imported.
        var bundle = new LayoutBundle(manifest, importedAssets, new Dictionary<string, byte[]>
        {
            [name + ".bin"] = program,
        }) { ProfileJson = SruBoardSet.ProfileJson(board.Profile, board.Name) };

        var note = imported is not null
            ? $"The layout {gam.Layout} was imported for {board.Name}, with a profile generated from its set."
            : (bare
                ? $"A plain starter layout was built for {board.Name} from its program image (the card's ROMs end to end); DIPs are off and the reels are the board's default. Machine > Configuration sets them."
                : $"A starter layout was built for {board.Name}, with a profile generated from its set.");

        if (imported is not null)
        {
            // Fonts are gathered only for an imported layout. They are looked up in the set's
            // folder and in the context's font files.
            var found = LayoutFontFiles.Collect(manifest, Path.GetDirectoryName(Path.GetFullPath(programPath)),
                context.FontFiles);
            bundle.WithOtherEntries(found.Entries);
            // When there was no earlier import note, the concatenation starts with a space, and
            // Trim drops it.
            if (found.Missing.Count > 0)
                importNote = (importNote + $" It is lettered in {string.Join(", ", found.Missing)}, not found on this PC, so another typeface is drawn instead.")
                    .Trim();
        }

        return (bundle, importNote is null ? note : note + " " + importNote);
    }

    /// There is no editable program field to rebind on an SRU layout yet, so this cannot be reached.
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath,
        string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException("SRU layouts cannot be rebound to another game set yet.");

    /// A card's face: the title, the LED digits, the credit, one reel per reel of the profile (up to
    /// four), the hold buttons and the start, over a strip with a coin control for each of the
    /// profile's coins.
    public static IReadOnlyList<LayoutElement> Elements(SruBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);

        var elements = new List<LayoutElement>
        {
            new TextLabelElement
            {
                Id = "title", Name = "Title", Text = set.Name, FontSize = 26, Bold = true,
                Colour = "#FFFFD24A", Align = TextAlign.Center, X = 20, Y = 14, Width = 900, Height = 38,
            },
            new SegmentDisplayElement
            {
                Id = "leds", Name = "LED digits", Channel = 0, Digits = 2,
                X = 170, Y = 60, Width = 600, Height = 50,
            },
            new MoneyReadoutElement { Id = "credit", Name = "Credit", Source = MoneyReadoutSource.Credit, X = 330, Y = 400, Width = 280, Height = 40 },
        };

        // Out-of-range reel counts are clamped: 0 becomes 1 and 6 becomes 4.
        var reels = Math.Clamp(set.Profile.Reels, 1, 4);
        // The reel row is centred. With 3 reels: 940 - 300 - 24 = 616, so left is 308, the reels
        // start at 308, 420 and 532, and 308 is left on the right.
        var span = 940d - reels * 100 - (reels - 1) * 12;   // the same gaps at any reel count
        var left = span / 2;
        for (var reel = 0; reel < reels; reel++)
            elements.Add(new ReelElement
            {
                Id = $"reel{reel}", Name = $"Reel {reel + 1}",
                ReelIndex = reel, SymbolsInView = 3, ShowPositionLabels = true,
                X = left + reel * 112, Y = 130, Width = 100, Height = 240,
            });

        // The holds and the start, each on the input the profile wires to its cabinet button.
        var holds = new (string Name, CabinetButton Button, int Key)[]
        {
            ("HOLD 1", CabinetButton.Hold1, 90),
            ("HOLD 2", CabinetButton.Hold2, 88),
            ("HOLD 3", CabinetButton.Hold3, 67),
            ("START", CabinetButton.Start, 32),
        };
        // The buttons are 100 wide and 110 apart, starting at x 20.
        var top = 470;
        for (var i = 0; i < holds.Length; i++)
        {
            // A button the profile does not wire gets no input.
            var port = SruPanel.Input(holds[i].Button, set.Profile);
            elements.Add(new ButtonElement
            {
                Id = "btn" + i.ToString(CultureInfo.InvariantCulture),
                Name = holds[i].Name,
                Caption = holds[i].Name,
                Button = holds[i].Button,
                Input = port?.ToString(CultureInfo.InvariantCulture),
                Key = new KeyChord(holds[i].Key),
                LitColour = "#FFE04030",
                X = 20 + i * 110, Y = top, Width = 100, Height = 60,
            });
        }
        // Coins run left to right along the strip, 56 wide and 66 apart, in the profile's order.
        var x = 20d;
        foreach (var (vid, pence) in set.Profile.Coins())
        {
            elements.Add(CoinButton(pence, x, 550, 56, 44));
            x += 66;
        }
        return elements;
    }

    /// A coin control named for its denomination, on the standard key for it.
    private static ButtonElement CoinButton(int pence, double x, double y, double width, double height, bool hidden = false) =>
        new()
        {
            Id = "coin" + pence.ToString(CultureInfo.InvariantCulture),
            Name = "Coin " + SruPanel.CoinLabel(pence),
            Caption = SruPanel.CoinLabel(pence),
            Coin = SruPanel.Denomination(pence),
            CoinPence = SruPanel.Denomination(pence) is null ? pence : null,
            Key = SruPanel.Denomination(pence) is { } d ? new KeyChord(StandardCoinKeys.For(d)) : null,
            HideInViewMode = hidden,
            X = x, Y = y, Width = width, Height = height,
        };

    /// A denomination the cabinet offers with no control in the imported layout gets one anyway,
    /// so a coin is reachable, shown or not.
    private static IEnumerable<LayoutElement> HiddenCoins(SruBoardSet set, IReadOnlyList<LayoutElement> imported,
        double canvasHeight)
    {
        // Denominations the imported layout already covers, whether through Coin or CoinPence.
        // Zero is dropped, so a button with neither value counts for none.
        var buttons = imported.OfType<ButtonElement>().ToArray();
        var coins = new HashSet<int>(buttons.Select(b => b.Coin is { } c ? SruPanel.Pence(c) : b.CoinPence ?? 0)
            .Where(p => p > 0));

        // A shared key does not reach twice, so a hidden coin gets one nothing else carries.
        var keyFor = StandardCoinKeys.Allocator(new HashSet<int>(buttons.Where(b => b.Key is not null).Select(b => b.Key!.Key)));

        // Hidden coins sit along the bottom edge from x 4, 44 apart. A canvas shorter than 24 puts
        // them at 0.
        var x = 4d;
        foreach (var (vid, pence) in set.Profile.Coins())
        {
            if (coins.Contains(pence))
                continue;
            // The allocator's key replaces the standard key, so none collides with one the import
            // uses.
            yield return CoinButton(pence, x, Math.Max(0, canvasHeight - 24), 40, 20, hidden: true) with
            {
                Key = keyFor(SruPanel.Denomination(pence)),
            };
            x += 44;
        }
    }

    /// The layout the set names, imported from the set's folder; when it cannot be, a note says why.
    private static (FmlImport? Import, string? Note) ImportLayout(string gamPath, GamFile gam, SruBoardSet set)
    {
        var layout = gam.Layout;
        // When no layout is named, there is no import and no note.
        if (string.IsNullOrEmpty(layout))
            return (null, null);

        var directory = Path.GetDirectoryName(Path.GetFullPath(gamPath))!;
        var file = SetFolder.Find(gamPath, layout);
        if (file is null || !FmlImporter.IsLayoutFile(file))
            return (null, $"Its layout {layout} is not a readable .fml in the set's folder, so the plain glass is shown.");

        try
        {
            // The binding gets the profile's coins, so coin controls in the file map to this
            // board's denominations.
            return (new FmlImporter().Import(file, new SruFmlBinding(set.Profile.Coins())), null);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException
            or IOException or UnauthorizedAccessException or ArgumentException or FormatException
            or ImageFormatException)
        {
            return (null, $"Its layout {layout} could not be imported ({ex.Message}), so the plain glass is shown.");
        }
    }
}
