using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using Sellaren.Core.Boards.Mach2000;
using Sellaren.Core.Buttons;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mach2000;

/// <summary>
/// Builds starter layouts for MACH2000A game sets: a <c>.gam</c> whose system is "MACH2000A",
/// or a bare program image. Where a <c>.gam</c> names its own .fml decoration and it is in the
/// set's folder, that decoration is imported, with the set's coins added to it.
/// </summary>
public sealed class Mach2000ProgramLayouts : IProgramLayouts
{
    /// <summary>
    /// The canvas size is used both for the manifest and to centre the reels.
    /// </summary>
    const double Width = 940, Height = 640;

    public string BoardKey => "mach2000";

    /// <summary>
    /// Only a .gam whose system reads MACH2000A is claimed; bare images are not claimed here.
    /// </summary>
    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
        && ClaimsGamSystem(GamFile.ReadSystem(path));
    /// <summary>
    /// The system is compared trimmed and case-insensitively, and null never matches.
    /// </summary>
    public bool ClaimsGamSystem(string? system) =>
        string.Equals(system?.Trim(), "MACH2000A", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a RAM map is known for the program with this digest.</summary>
    public bool KnowsProgram(string programSha1) => Mach2000KnownRamMaps.Find(programSha1) is not null;

    public bool BuildsStarters => true;
    public bool RebindsPrograms => false;

    /// <summary>
    /// A starter layout for the game set at <paramref name="programPath"/>, a .gam or a bare
    /// program image, and a note on how it was built. A .gam's own .fml decoration is imported
    /// where it can be; a bare image gets the plain layout.
    /// </summary>
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Anything that BareProgram does not recognise as a .gam is read as a bare program image.
        bool asBare = !Bundles.BareProgram.IsGam(programPath);
        GamFile gam;
        Mach2000BoardSet set;
        byte[] rom;
        string romName;
        try
        {
            gam = asBare
                ? Bundles.BareProgram.Synthesise("MACH2000A", Path.GetFileName(programPath))
                : GamFile.Load(programPath);
            set = asBare ? Mach2000BoardSet.FromImage(programPath) : Mach2000BoardSet.FromGam(programPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException
                                     or UnauthorizedAccessException or ArgumentException)
        {
            // These failures are rethrown as one ProgramLayoutException type, carrying the file
            // name and the cause.
            throw new ProgramLayoutException($"'{Path.GetFileName(programPath)}' could not be opened as a " +
                $"MACH2000A {(asBare ? "program image" : "game set")}: {ex.Message}", ex);
        }
        rom = set.ProgramRom;
        // The program is stored under the base name of the set's first ROM line, with ".bin"
        // appended.
        romName = Path.GetFileNameWithoutExtension(gam.Values("ROM")[0].Trim());

        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = BoardKey,
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = [new RomBinding(RomRole.Game, AssetHash.Sha256Hex(rom))],
            Elements = Elements(set),
        };

        // A set's own FML decoration, when it names one and it is in the set's folder. A set
        // that names no layout, or names one that cannot be used, keeps the plain layout above.
        FmlImport? import = null;
        string? note = null;
        // Only a .gam can name a decoration, so a bare image always keeps the plain layout.
        if (!asBare) (import, note) = ImportLayout(programPath, gam);

        var assets = import?.Assets;
        Mach2000Profile profile = set.Profile;
        var decoration = import is null ? null
            : import.ApplyTo(manifest, HiddenCoins(set, import.Elements, import.CanvasHeight));
        if (decoration is not null)
        {
            // Button roles take the start input when the profile sets one (0 or above), else
            // autoplay's start, together with autoplay's holds and collect.
            decoration = Sellaren.Layout.Import.FmlButtonRoles.Name(decoration, Sellaren.Layout.Import.FmlButtonRoles.Of(
                profile.StartInput >= 0 ? profile.StartInput : profile.Autoplay?.Start,
                profile.Autoplay?.Holds, profile.Autoplay?.Collect));
            assets = import!.Assets;
            // Reel steps and closed switches from the imported layout are folded into the profile
            // written below.
            profile = CompleteProfile(set.Profile, import);
        }
        var bundle = new LayoutBundle(decoration ?? manifest, assets,
                                      new Dictionary<string, byte[]> { [romName + ".bin"] = rom })
        { ProfileJson = Mach2000BoardSet.ProfileJson(profile, set.Name) };
        bundle = bundle.WithOtherEntries(set.FactoryEntries());
        string note2 = import is null
            ? (asBare
                ? "A plain starter layout was built for " + set.Name + " from its program image; DIPs are off and no " +
                  "battery RAM is fitted. Machine > Configuration sets them."
                : "A starter layout was built for " + set.Name + ", with a profile generated from its set.")
            : $"The layout {gam.Layout} was imported for {set.Name}, with a profile generated from its set.";
        if (import is not null)
        {
            // Fonts are gathered only for an imported decoration. They are looked up in the set's
            // folder and in the context's font files.
            var coinFonts = LayoutFontFiles.Collect(decoration!, Path.GetDirectoryName(Path.GetFullPath(programPath)), context.FontFiles);
            bundle = bundle.WithOtherEntries(coinFonts.Entries);
            // The note may be null here. The concatenation then starts with a space, which Trim
            // removes.
            if (coinFonts.Missing.Count > 0) note = (note + " It is lettered in " +
                string.Join(", ", coinFonts.Missing) + ", not found on this PC, so another typeface is drawn instead.").Trim();
        }
        return (bundle, note is null ? note2 : note2 + " " + note);
    }

    // ----- Profile: what the imported layout records of reels and switches

    public static Mach2000Profile CompleteProfile(Mach2000Profile profile, FmlImport import)
    {
        ArgumentNullException.ThrowIfNull(profile); ArgumentNullException.ThrowIfNull(import);
        var notes = new List<string>();
        // Here zero reels is allowed, and then no reel steps are taken from the layout.
        int reels = Math.Clamp(profile.Reels, 0, 4);
        // Steps per reel where the layout records any, 400 for a reel it leaves out.
        if (Enumerable.Range(0, reels).Any(import.ReelSteps.ContainsKey))
        {
            // A reel the layout records nothing for gets 400 steps: with 3 reels and only reel 1
            // recorded at 200, the steps are 400, 200, 400.
            var steps = Enumerable.Range(0, reels)
                .Select(r => import.ReelSteps.GetValueOrDefault(r, 400)).ToArray();
            profile = profile with { ReelSteps = steps };
            notes.Add("reel steps " + string.Join(", ", steps) + " from the layout's reel records ($05)");
        }
        // Only switches that InputSwitch maps to a source byte are kept; the rest are dropped
        // without a note.
        int[] closed = import.ClosedSwitches.Where(i => Mach2000Board.InputSwitch(i).Item1 >= 0).ToArray();
        if (closed.Length > 0)
        {
            var levels = profile.SwitchLevels();
            foreach (int i in closed)
            {
                var (source, bit) = Mach2000Board.InputSwitch(i);
                // The byte a switch rises on may already hold switches that are closed.
                levels[source] |= bit;
            }
            // Switch levels are stored as space-separated two-digit hex bytes.
            profile = profile with { Switches = string.Join(" ", levels.Select(b => b.ToString("X2", CultureInfo.InvariantCulture))) };
            notes.Add("switches " + string.Join(", ", closed) + " closed, as the layout saved them");
        }
        // Notes follow any existing provenance, joined with "; "; an empty provenance adds no
        // leading separator.
        return notes.Count == 0 ? profile
            : profile with { Provenance = string.Join("; ", new[] { profile.Provenance }.Concat(notes).Where(n => !string.IsNullOrEmpty(n))) };
    }

    // ----- Elements ------------------------------------------------------

    public static IReadOnlyList<LayoutElement> Elements(Mach2000BoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var elements = new List<LayoutElement>
        {
            new TextLabelElement { Id = "title", Name = "Title", Text = set.Name, FontSize = 26,
                Bold = true, Colour = "#FFFFD24A", Align = TextAlign.Center, X = 20, Y = 14, Width = 900, Height = 38 },
            new MoneyReadoutElement { Id = "credit", Name = "Credit", Source = MoneyReadoutSource.Credit,
                X = 330, Y = 400, Width = 280, Height = 40 },
        };

        // At least one reel is always drawn, even when the profile gives none, and never more than
        // four.
        int reels = Math.Clamp(set.Profile.Reels, 1, 4);
        const double top = 130, h = 240, gap = 12, w = 100;
        // Centres the row of reels on the canvas: with 3 reels, (940 - 300 - 24) / 2 = 308, so the
        // reels start at x = 308, 420 and 532.
        double left = (Width - reels * w - (reels - 1) * gap) / 2;
        for (int r = 0; r < reels; r++)
            elements.Add(new ReelElement { Id = $"reel{r}", Name = $"Reel {r + 1}", ReelIndex = r,
                SymbolsInView = 3, ShowPositionLabels = true, X = left + r * (w + gap), Y = top, Width = w, Height = h });

        // The panel: three holds, collect and start.
        var buttons = new (string, CabinetButton, int)[]
        {
            ("HOLD 1", CabinetButton.Hold1, 'Z'),
            ("HOLD 2", CabinetButton.Hold2, 'X'),
            ("HOLD 3", CabinetButton.Hold3, 'C'),
            ("COLLECT", CabinetButton.Collect, 'B'),
            ("START", CabinetButton.Start, ' '),
        };
        // Panel buttons sit 110 apart from x = 20: at 20, 130, 240, 350 and 460.
        for (int i = 0; i < buttons.Length; i++)
        {
            // A button the profile gives no input for is left with a null Input.
            int? input = Mach2000Panel.Input(buttons[i].Item2, set.Profile);
            elements.Add(new ButtonElement
            {
                Id = $"btn{i.ToString(CultureInfo.InvariantCulture)}", Name = buttons[i].Item1,
                Caption = buttons[i].Item1, Button = buttons[i].Item2,
                Input = input?.ToString(CultureInfo.InvariantCulture),
                Key = new KeyChord(buttons[i].Item3), LitColour = "#FFE04030",
                X = 20 + i * 110, Y = 470, Width = 100, Height = 60,
            });
        }

        // One button for each coin the set takes.
        double cx = 20;
        // Coin buttons run 66 apart from x = 20 along y = 550, in the order the profile lists
        // them.
        foreach (var (_, pence) in set.Profile.Coins())
        {
            elements.Add(CoinButton(pence, cx, 550, 56, 44, hidden: false));
            cx += 66;
        }
        return elements;
    }

    /// <summary>
    /// A standard denomination sets Coin and a standard coin key. Any other amount is carried in
    /// CoinPence and gets no key.
    /// </summary>
    private static ButtonElement CoinButton(int pence, double x, double y, double width, double height, bool hidden)
    {
        var denomination = Mach2000Panel.Denomination(pence);
        return new ButtonElement
        {
            Id = "coin" + pence.ToString(CultureInfo.InvariantCulture), Name = "Coin " + Mach2000Panel.CoinLabel(pence),
            Caption = Mach2000Panel.CoinLabel(pence),
            Coin = denomination, CoinPence = denomination is null ? pence : null,
            Key = denomination is { } d ? new KeyChord(StandardCoinKeys.For(d)) : null,
            HideInViewMode = hidden, X = x, Y = y, Width = width, Height = height,
        };
    }

    /// <summary>
    /// The set's coins that no imported button already carries, added as hidden buttons along
    /// the foot of the canvas, each with a standard coin key that no imported button holds.
    /// </summary>
    private static IEnumerable<LayoutElement> HiddenCoins(Mach2000BoardSet set,
        IReadOnlyList<LayoutElement> imported, double canvasHeight)
    {
        var buttons = imported.OfType<ButtonElement>().ToArray();
        // These are the pence values the imported buttons already carry, by denomination or by
        // CoinPence; buttons with neither give 0 and are left out.
        var coins = new System.Collections.Generic.HashSet<int>(buttons.Select(b => b.Coin is { } d ? Mach2000Panel.Pence(d) : b.CoinPence ?? 0).Where(p => p > 0));
        // The allocator is told which keys the imported buttons hold, so a hidden coin never takes
        // one of them.
        var keyFor = StandardCoinKeys.Allocator(new HashSet<int>(buttons.Where(b => b.Key is not null).Select(b => b.Key!.Key)));
        double x = 4;
        foreach (var (_, pence) in set.Profile.Coins().Where(c => !coins.Contains(c.Item2)))
        {
            // Hidden coins are 40 by 20, spaced 44 apart from x = 4, and sit at y = 0 when the
            // canvas is under 24 high. The key CoinButton chose is replaced by one from the
            // allocator.
            yield return CoinButton(pence, x, Math.Max(0, canvasHeight - 24), 40, 20, hidden: true) with { Key = keyFor(Mach2000Panel.Denomination(pence)) };
            x += 44;
        }
    }

    /// <summary>
    /// The set's own screen layout, read for <paramref name="gam"/> when it names one and the
    /// file is in the set's folder.
    ///
    /// <c>null</c> with a note when the layout is named but missing or cannot be imported;
    /// no note when the set names no layout at all.
    /// </summary>
    private static (FmlImport? Import, string? Note) ImportLayout(string gamPath, GamFile gam)
    {
        string? layout = gam.Layout;
        // A null or empty layout name gives no note.
        if (layout is not { Length: > 0 })
            return (null, null);

        string? file = SetFolder.Find(gamPath, layout);
        // A file that is found but is not recognised as a layout gets the same note as one not
        // found.
        if (file is null || !FmlImporter.IsLayoutFile(file))
            return (null, $"Its layout {layout} is not a readable .fml in the set's folder, so the plain glass is shown.");
        try
        {
            // Only the exception types listed below fall back to the plain glass; any other
            // failure reaches the caller.
            return (new FmlImporter().Import(file, new Mach2000FmlBinding()), null);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException
                                     or UnauthorizedAccessException or ArgumentException or FormatException
                                     or ImageFormatException)
        {
            // The set itself is usable, so only the decoration falls back to the plain glass.
            return (null, $"Its layout {layout} could not be imported ({ex.Message}), so the plain glass is shown.");
        }
    }

    /// <summary>
    /// This always throws; RebindsPrograms reports false to match.
    /// </summary>
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath,
        string programPath, string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException("MACH2000A layouts cannot be rebound to another game set yet.");

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
    [
        ("MACH2000A game set (*.gam)", "*.gam"),
    ];

    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
    [
        ("MACH2000A program image (*.bin)", "*.bin"),
    ];
}
