using System.Globalization;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.AceVideo;

/// <summary>
/// Claims an ACE Video game set and builds a starter layout for it.
///
/// A set arrives either as a <c>.gam</c>, whose folder may hold the cabinet layout it names, or
/// as the joined program-and-graphics image. For a <c>.gam</c> the named layout is imported where
/// it is found; otherwise a plain glass layout is built. Either way the set's program ROM and a
/// profile generated from the set travel with the layout.
/// </summary>
public sealed class AceVideoProgramLayouts : IProgramLayouts
{
    /// <summary>
    /// The starter canvas size. Every starter element fits inside it: the last panel column ends at
    /// 20 + 4 × 114 + 104 = 580, and the coin row ends at 780 + 44 = 824.
    /// </summary>
    private const double Width = 600, Height = 900;

    /// <summary>
    /// This is the same key that StarterFor writes into the manifest's Board.
    /// </summary>
    public string BoardKey => "acevideo";

    /// <summary>True for an ACE Video <c>.gam</c> set and false for anything else.</summary>
    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
        && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>True for the ACE Video cabinet system name, and only that.</summary>
    public bool ClaimsGamSystem(string? system) =>
        string.Equals(system?.Trim(), "ACEVIDEO", StringComparison.OrdinalIgnoreCase);

    /// <summary>True for one of the sets' boot sequences; <see cref="AceVideoKnownRamMaps"/>
    /// states why only these.</summary>
    public bool KnowsProgram(string programSha1) =>
        AceVideoKnownRamMaps.Find(programSha1) is not null;

/// <summary>Starter layouts are built for ACE Video sets.</summary>
public bool BuildsStarters => true;

/// <summary>ACE Video layouts are not rebound to another program.</summary>
public bool RebindsPrograms => false;

    /// <summary>
    /// Builds a starter layout from a <c>.gam</c> set or from the joined program-and-graphics
    /// image. A <c>.gam</c>'s own layout is imported where its folder still holds it.
    /// </summary>
    /// <exception cref="ProgramLayoutException">
    /// The file could not be opened as an ACE Video game set or program image.
    /// </exception>
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        // Rejects a null, empty or blank path before any file is touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Anything that is not a .gam is read as the joined program-and-graphics image.
        bool bare = !BareProgram.IsGam(programPath);

        GamFile? gam;
        AceVideoBoardSet set;
        try
        {
            gam = bare ? BareProgram.Synthesise("ACEVIDEO", Path.GetFileName(programPath)) : GamFile.Load(programPath);
            set = bare ? AceVideoBoardSet.FromImage(programPath) : AceVideoBoardSet.FromGam(programPath);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or FormatException
            or UnauthorizedAccessException or ArgumentException)
        {
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as an ACE Video {(bare ? "program image" : "game set")}: {e.Message}", e);
        }

        // The whole program is its ROM, as on every board, so the checksum a layout names is the
        // file's own rather than one recorded here.
        byte[] program = set.ProgramRom;
        // The ROM entry's name without its extension names the program in the bundle. For example,
        // "game.p1" becomes "game", which is stored as "game.bin".
        string rom = Path.GetFileNameWithoutExtension(gam!.Values("ROM")[0].Trim());

        // A fresh id on every call, so two starters from the same set never share one. The "N"
        // format gives 32 hex digits with no hyphens.
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = "acevideo",
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = [new RomBinding(RomRole.Game, AssetHash.Sha256Hex(program))],
            Elements = Elements(set),
        };

        FmlImport? imported;
        string? warning;
        // A joined image has no folder layout to import, so it carries no warning either.
        if (bare)
            (imported, warning) = (null, null);
        else
            (imported, warning) = ImportLayout(programPath, gam);

        Dictionary<string, byte[]>? assets = null;
        if (imported is not null)
        {
            // Coin buttons are worked out against the imported elements and canvas before the
            // import replaces the plain glass.
            manifest = imported.ApplyTo(manifest, HiddenCoins(set, imported.Elements, imported.CanvasHeight));
            // Only now, once every button the layout provides already carries its role: the
            // import names what it placed, and this names what its profile adds to it.
            manifest = FmlButtonRoles.Name(manifest,
                FmlButtonRoles.Of(set.Profile.StartInput >= 0 ? set.Profile.StartInput : set.Profile.Autoplay?.Start,
                    set.Profile.Autoplay?.Holds, set.Profile.Autoplay?.Collect));
            assets = imported.Assets;
        }

        // The program is the only ROM entry, stored under the name taken from the set's ROM line.
        var bundle = new LayoutBundle(manifest, assets, new Dictionary<string, byte[]> { [rom + ".bin"] = program })
        {
            ProfileJson = AceVideoBoardSet.ProfileJson(set.Profile, set.Name),
        }.WithOtherEntries(set.FactoryEntries());
        // The note depends on whether a layout was imported, whether the set was a joined image,
        // or neither.
        string note = imported is not null
            ? $"The layout {gam!.Layout} was imported for {set.Name}, with a profile generated from its set."
            : bare
                ? $"A plain starter layout was built for {set.Name} from its joined program and graphics image; DIPs are off and no battery RAM is fitted. Machine > Configuration sets them."
                : $"A starter layout was built for {set.Name}, with a profile generated from its set.";
        // A layout drawn from a machine's own typefaces is otherwise unreadable on a PC without
        // them. Those found here are taken along; those that are not are named in the warning.
        if (imported is not null)
        {
            // Fonts are looked for beside the set, using the full path so that a bare file name
            // still has a folder, as well as among the context's font files.
            var fonts = LayoutFontFiles.Collect(manifest, Path.GetDirectoryName(Path.GetFullPath(programPath))!, context.FontFiles);
            bundle.WithOtherEntries(fonts.Entries);
            if (fonts.Missing.Count > 0)
                warning = (warning + $" It is lettered in {string.Join(", ", fonts.Missing)}, not found on this PC, so another typeface is drawn instead.").Trim();
        }
        // The note always comes first, and any warning follows it.
        return (bundle, warning is null ? note : $"{note} {warning}");
    }

    /// <summary>Rebinding is not supported for ACE Video layouts; this always throws.</summary>
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string? sourcePath, string programPath, string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException("ACE Video layouts cannot be rebound to another game set yet.");

    /// <summary>
    /// Panel, PanelButton and PanelKey are read at the same index, so all three must keep the same
    /// length and order. Ten entries make two rows of five.
    /// </summary>
    private static readonly string[] Panel = ["NUDGE", "SIDEWIND", "CANCEL", "GAMBLE", "COLLECT", "HOLD 1", "HOLD 2", "HOLD 3", "HOLD 4", "START"];
    private static readonly CabinetButton[] PanelButton =
    [
        CabinetButton.Nudge, CabinetButton.ShowPanelSidewind, CabinetButton.Cancel,
        CabinetButton.Gamble, CabinetButton.Collect, CabinetButton.Hold1,
        CabinetButton.Hold2, CabinetButton.Hold3, CabinetButton.Hold4,
        CabinetButton.Start,
    ];
    /// <summary>The operating panel's keys, in order: NUDGE<c>Q</c>, SIDEWIND<c>W</c>, CANCEL<c>E</c>,
    /// GAMBLE<c>R</c>, COLLECT<c>B</c>, HOLD 1<c>Z</c>, HOLD 2<c>X</c>, HOLD 3<c>C</c>, HOLD 4<c>V</c>,
    /// START<c>SPACE</c>.</summary>
    private static readonly int[] PanelKey =
    [
        'Q', 'W', 'E',
        'R', 'B', 'Z', 'X',
        'C', 'V', ' ',
    ];

    /// <summary>The starter glass layout: title, monitor, credits, the panel and the coiners.</summary>
    public static IReadOnlyList<LayoutElement> Elements(AceVideoBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var elements = new List<LayoutElement>
        {
            new TextLabelElement { Id = "title", Name = "Title", Text = set.Name, FontSize = 26, Bold = true,
                Colour = "#FFFFD24A", Align = TextAlign.Center, X = 20, Y = 10, Width = 560, Height = 38 },
            new VideoScreenElement { Id = "monitor", Name = "Monitor", Source = 0, Fit = ImageFit.Uniform,
                X = 172, Y = 52, Width = 256, Height = 512 },
            new MoneyReadoutElement { Id = "credit", Name = "Credit", Source = MoneyReadoutSource.Credit,
                X = 160, Y = 574, Width = 280, Height = 40 },
        };

        // The operating panel, two rows of five. Each button is bound to the input the set's
        // profile names for it, where it names one.
        for (int i = 0; i < Panel.Length; i++) {
            CabinetButton button = PanelButton[i];
            // Null where the profile names no input for this button. The button then still has its
            // key but no input.
            int? input = AceVideoPanel.Input(button, set.Profile);
            // Ids run btn0 to btn9. The position follows from i: for example, i = 7 gives X = 20 +
            // 2 × 114 = 248 and Y = 630 + 70 = 700.
            elements.Add(new ButtonElement { Id = $"btn{i.ToString(CultureInfo.InvariantCulture)}",
                Name = Panel[i], Caption = Panel[i], Button = button,
                // Bound by input number, like the others, so it still works if the profile found
                // the switches elsewhere.
                Input = input is { } n ? n.ToString(CultureInfo.InvariantCulture) : null,
                Key = new KeyChord(PanelKey[i], 0), LitColour = "#FFE04030",
                X = 20 + (i % 5) * 114, Y = 630 + (i / 5) * 70, Width = 104, Height = 60 });
        }

        // One button per distinct coin value the profile names, in a row beneath the panel.
        double x = 20;
        // DistinctBy keeps the first coin for each value, so two inputs worth the same pence share
        // one button. This also keeps the "coin" + pence ids unique.
        foreach ((_, int pence) in set.Profile.Coins().DistinctBy(c => c.Pence)) {
            elements.Add(CoinButton(pence, x, 780, 56, 44, hidden: false));
            // The 66 step is the 56 width plus a 10 gap.
            x += 66;
        }
        return elements;
    }

    /// <summary>
    /// A value with a standard denomination gets that coin and its standard key. Any other value
    /// keeps its raw pence in CoinPence and gets no key. For example, 20 pence gives the id
    /// "coin20".
    /// </summary>
    private static ButtonElement CoinButton(int pence, double x, double y, double width, double height, bool hidden) =>
        new()
        {
            Id = "coin" + pence.ToString(CultureInfo.InvariantCulture),
            Name = "Coin " + AceVideoPanel.CoinLabel(pence), Caption = AceVideoPanel.CoinLabel(pence),
            Coin = AceVideoPanel.Denomination(pence), CoinPence = AceVideoPanel.Denomination(pence) is null ? pence : null,
            Key = AceVideoPanel.Denomination(pence) is { } coin ? new KeyChord(StandardCoinKeys.For(coin)) : null,
            HideInViewMode = hidden, X = x, Y = y, Width = width, Height = height,
        };

    /// <summary>
    /// Any coin value the profile names that the imported layout left no button for, drawn at the
    /// foot of the canvas and hidden at view scale. Each is given a key not already used by the
    /// imported buttons, where one is free.
    /// </summary>
    private static IEnumerable<LayoutElement> HiddenCoins(AceVideoBoardSet set, IReadOnlyList<LayoutElement> imported, double canvasHeight)
    {
        var buttons = imported.OfType<ButtonElement>().ToArray();
        // These are the pence values the imported buttons already insert. Buttons with no coin map
        // to 0, which the filter drops.
        var coins = new HashSet<int>(buttons.Select(b => b.Coin is { } clamp ? AceVideoPanel.Pence(clamp) : b.CoinPence ?? 0).Where(p => p > 0));
        // Keys the imported buttons already use are not handed out again.
        Func<CoinDenomination?, KeyChord?> keyFor = StandardCoinKeys.Allocator(
            new HashSet<int>(buttons.Where(b => b.Key is not null).Select(b => b.Key!.Key)));
        // These buttons sit from x = 4 onwards, each 40 wide with a 4 gap.
        double x = 4;
        // Only values that no imported button inserts get a hidden button here.
        foreach ((_, int pence) in set.Profile.Coins().DistinctBy(c => c.Pence).Where(c => !coins.Contains(c.Pence)))
        {
            // Placed 24 above the foot and never above the canvas top. The allocator's key
            // replaces the standard one and may be null where no key is free.
            yield return CoinButton(pence, x, Math.Max(0, canvasHeight - 24), 40, 20, hidden: true) with
            { Key = keyFor(AceVideoPanel.Denomination(pence)) };
            x += 44;
        }
    }

    /// <summary>
    /// Imports the layout the <c>.gam</c> names from the set's folder. Where it is missing or
    /// cannot be read, the plain glass is kept and the warning says why.
    /// </summary>
    private static (FmlImport? Imported, string? Warning) ImportLayout(string gamPath, GamFile gam)
    {
        // A set that names no layout keeps the plain glass without comment.
        if (gam.Layout is not { Length: > 0 })
            return (null, null);
        string? layoutPath = SetFolder.Find(gamPath, gam.Layout);
        // A missing file and one that is not a layout both lead to the same warning and the plain
        // glass.
        if (layoutPath is null || !FmlImporter.IsLayoutFile(layoutPath))
            return (null, $"Its layout {gam.Layout} is not a readable .fml in the set's folder, so the plain glass is shown.");
        try
        {
            return (new FmlImporter().Import(layoutPath, new AceVideoFmlBinding()), null);
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException
            or IOException or UnauthorizedAccessException or ArgumentException or FormatException
            or SixLabors.ImageSharp.ImageFormatException)
        {
            return (null, $"Its layout {gam.Layout} could not be imported ({e.Message}), so the plain glass is shown.");
        }
    }

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } = [("ACE Video game set (*.gam)", "*.gam")];
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } = [("ACE Video joined program and graphics image (*.bin)", "*.bin")];
}
