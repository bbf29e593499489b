using System.Globalization;
using Sellaren.Core.Boards.Sys80;
using Sellaren.Core.Buttons;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Sys80;

/// <summary>
/// The System 80 branch of <see cref="IProgramLayouts"/>. It builds a starter layout
/// for a System 80 game set or program image: a title, a segment display, a credit
/// readout, the reels, the hold and start buttons and a coin button per line.
/// <para>
/// Where the set names a traced .fml layout, that layout is imported for its artwork,
/// and the coins it has no button for are added hidden.
/// </para>
/// </summary>
public sealed class Sys80ProgramLayouts : IProgramLayouts
{
    // The starter's canvas.
    private const double Width = 940, Height = 640;

    private const double HiddenCoinWidth = 40, HiddenCoinHeight = 20, HiddenCoinGap = 4;

    public string BoardKey => "sys80";

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
        [("System 80 game set (*.gam)", "*.gam")];

    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
        [("System 80 card image (*.bin)", "*.bin")];

    /// <summary>
    /// Both the .gam extension and a system entry starting with SYSTEM80 are required, and neither
    /// check is case-sensitive.
    /// </summary>
    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase) &&
        ClaimsGamSystem(GamFile.ReadSystem(path));

    public bool ClaimsGamSystem(string? system) =>
        system is not null && system.StartsWith("SYSTEM80", StringComparison.OrdinalIgnoreCase);

    public bool KnowsProgram(string programSha1) => Sys80KnownGames.Find(programSha1) is not null;

    public bool BuildsStarters => true;
    public bool RebindsPrograms => false;

    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath,
        ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Any file that is not a .gam is treated as a bare program image, and a set description is
        // synthesised for it.
        bool bare = !BareProgram.IsGam(programPath);

        GamFile gam;
        Sys80BoardSet set;
        try
        {
            gam = bare ? BareProgram.Synthesise("SYSTEM80", Path.GetFileName(programPath))
                       : GamFile.Load(programPath);
            set = bare ? Sys80BoardSet.FromImage(programPath) : Sys80BoardSet.FromGam(programPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException
                                     or UnauthorizedAccessException or ArgumentException)
        {
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as a System 80 " +
                $"{(bare ? "program image" : "game set")}: {ex.Message}", ex);
        }

        var rom = set.ProgramRom;
        // The stem comes from the first ROM entry, so "game.p1" becomes "game-card". The ROM is
        // then packed as "game-card.bin".
        string stem = Path.GetFileNameWithoutExtension(gam.Values("ROM")[0].Trim()) + "-card";

        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = "sys80",
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = [new RomBinding(RomRole.Game, AssetHash.Sha256Hex(rom))],
            Elements = Elements(set),
        };

        // A bare program image has no layout; a .gam may name one in its set's folder.
        (FmlImport? imported, string? notice) = bare
            ? (null, null)
            : ImportLayout(programPath, gam, set);
        if (imported is not null)
        {
            // The imported layout brings the artwork; the coins it has no button for
            // are added hidden, and its buttons are given the set's roles.
            manifest = imported.ApplyTo(manifest, HiddenCoins(set, imported.Elements, imported.CanvasHeight));
            manifest = FmlButtonRoles
                .Name(manifest, FmlButtonRoles.Of(set.Profile.StartInput >= 0 ? set.Profile.StartInput : set.Profile.Autoplay?.Start,
                                                  set.Profile.Autoplay?.Holds,
                                                  set.Profile.Autoplay?.Collect));
        }
        // Assets stay null when no layout was imported.
        var assets = imported?.Assets;

        var bundle = new LayoutBundle(manifest, assets,
            new Dictionary<string, byte[]> { [stem + ".bin"] = rom }) { ProfileJson = Sys80BoardSet.ProfileJson(set.Profile, set.Name) };

        var notices = new List<string>
        {
            imported is not null
                ? $"The layout {gam.Layout} was imported for {set.Name}, with a profile generated from its set."
                : bare
                    ? $"A plain starter layout was built for {set.Name} from its program image (the " +
                      "card's ROMs end to end); DIPs are off and three reels are fitted. " +
                      "Machine > Configuration sets them."
                    : $"A starter layout was built for {set.Name}, with a profile generated from its set."
        };

        // An imported layout carries the font files it is lettered in, where they are found.
        if (imported is not null)
        {
            var fonts = LayoutFontFiles.Collect(manifest, Path.GetDirectoryName(
                Path.GetFullPath(programPath)), context.FontFiles);
            bundle.WithOtherEntries(fonts.Entries);
            // When there was no earlier notice the message begins with a space, and Trim drops it.
            if (fonts.Missing.Count > 0)
                notice = ($"{notice} It is lettered in {string.Join(", ", fonts.Missing)}, " +
                          "not found on this PC, so another typeface is drawn instead.").Trim();
        }

        // A null notice is dropped, so the text never ends with a stray separator.
        return (bundle, string.Join(" ", notices.Append(notice).Where(s => s is not null)));
    }

    // A System 80 layout cannot yet be moved to another game set.
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath,
        string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException("System 80 layouts cannot be rebound to another game set yet.");

    /// <summary>
    /// A starter layout for this set: a title, a segment display for its digits, a credit
    /// readout, its reels (one to four), three hold buttons and start, and a coin button
    /// per line the set takes.
    /// </summary>
    public static IReadOnlyList<LayoutElement> Elements(Sys80BoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var elements = new List<LayoutElement>
        {
            new TextLabelElement { Id = "title", Name = "Title", Text = set.Name, FontSize = 26,
                Bold = true, Colour = "#FFFFD24A", Align = TextAlign.Center,
                X = 20, Y = 14, Width = 900, Height = 38 },
            new SegmentDisplayElement { Id = "leds", Name = "LED digits", Channel = 0, Digits = 16,
                X = 170, Y = 60, Width = 600, Height = 50 },
            new MoneyReadoutElement { Id = "credit", Name = "Credit",
                Source = MoneyReadoutSource.Credit, X = 330, Y = 400, Width = 280, Height = 40 },
        };

        // A reel count of zero or less still gives one reel, and anything above four gives four.
        int reels = Math.Clamp(set.Profile.Reels, 1, 4);
        const double reelWidth = 100, spacing = 12;
        // The reels are centred on the 940-wide canvas. For three reels the row is 3 × 100 + 2 ×
        // 12 = 324 wide, so the first reel starts at (940 − 324) / 2 = 308.
        double startX = (940 - (reels * reelWidth + (reels - 1) * spacing)) / 2;
        for (int i = 0; i < reels; i++)
            elements.Add(new ReelElement
            {
                Id = $"reel{i}", Name = $"Reel {i + 1}", ReelIndex = i, SymbolsInView = 3,
                ShowPositionLabels = true, X = startX + i * (reelWidth + spacing), Y = 130,
                Width = reelWidth, Height = 240,
            });

        var controls = new[]
        {
            ("HOLD 1", CabinetButton.Hold1, 90), ("HOLD 2", CabinetButton.Hold2, 88),
            ("HOLD 3", CabinetButton.Hold3, 67), ("START", CabinetButton.Start, 32),
        };
        for (int i = 0; i < controls.Length; i++)
        {
            var (name, button, key) = controls[i];
            // A button the panel has no input for gets a null Input.
            int? input = Sys80Panel.Input(button, set.Profile);
            elements.Add(new ButtonElement
            {
                Id = "btn" + i.ToString(CultureInfo.InvariantCulture), Name = name,
                Caption = name, Button = button,
                Input = input is { } n ? n.ToString(CultureInfo.InvariantCulture) : null,
                Key = new KeyChord(key), LitColour = "#FFE04030",
                X = 20 + i * 110, Y = 470, Width = 100, Height = 60,
            });
        }

        double x = 20;
        foreach (var (_, pence) in set.Profile.CoinList())
        {
            elements.Add(CoinButton(pence, x, 550, 56, 44));
            // Starter coin buttons are 56 wide with a gap of 10, so they sit at x = 20, 86, 152
            // and so on.
            x += 66;
        }

        return elements;
    }

    /// <summary>A coin button for a line worth <paramref name="pence"/>, keyed by its
    /// denomination where it has one.</summary>
    private static ButtonElement CoinButton(int pence, double x, double y, double width, double height,
        bool hidden = false) => new()
    {
        Id = "coin" + pence.ToString(CultureInfo.InvariantCulture),
        Name = "Coin " + Sys80Panel.CoinLabel(pence),
        Caption = Sys80Panel.CoinLabel(pence),
        Coin = Sys80Panel.Denomination(pence), CoinPence = Sys80Panel.Denomination(pence) is { } coin ? null : pence,
        Key = Sys80Panel.Denomination(pence) is { } denomination ? new KeyChord(StandardCoinKeys.For(denomination)) : null,
        HideInViewMode = hidden, X = x, Y = y, Width = width, Height = height,
    };

    /// <summary>The coins the imported layout has no button for, added hidden along the
    /// canvas's bottom edge and given keys the layout does not use yet.</summary>
    private static IEnumerable<LayoutElement> HiddenCoins(Sys80BoardSet set, IReadOnlyList<LayoutElement> imported, double canvasHeight)
    {
        var buttons = imported.OfType<ButtonElement>().ToArray();
        // Each button's coin is counted in pence, from its denomination or else its own pence.
        // Buttons with no coin give zero and are left out, so only real coin buttons stop a line
        // being added.
        var coins = new HashSet<int>(buttons.Select(b => b.Coin is { } coin ? Sys80Panel.Pence(coin) : b.CoinPence ?? 0).Where(p => p > 0));
        // Keys the imported buttons already hold are handed to the allocator, so a hidden coin
        // never takes a key the layout uses.
        var keyFor = StandardCoinKeys.Allocator(new HashSet<int>(buttons.Where(b => b.Key is not null).Select(b => b.Key!.Key)));
        double x = 4;
        foreach (var (_, pence) in set.Profile.CoinList().Where(c => !coins.Contains(c.Pence)))
        {
            // Hidden coins sit 24 above the bottom edge, at y = 616 on a 640-high canvas. The
            // result is clamped to zero, so a canvas under 24 high still keeps them on it.
            yield return CoinButton(pence, x, Math.Max(0, canvasHeight - HiddenCoinHeight - HiddenCoinGap),
                HiddenCoinWidth, HiddenCoinHeight, hidden: true) with
            {
                Key = keyFor(Sys80Panel.Denomination(pence))
            };
            // Each hidden coin is 40 wide with a gap of 4, so they fall at x = 4, 48, 92 and so
            // on.
            x += HiddenCoinWidth + HiddenCoinGap;
        }
    }

    private static (FmlImport? Import, string? Notice) ImportLayout(string gamPath, GamFile gam, Sys80BoardSet set)
    {
        var name = gam.Layout;
        // A null or empty layout name means there is nothing to import and no notice, so the plain
        // starter is kept silently.
        if (name is not { Length: > 0 })
            return (null, null);

        string? folder = Path.GetDirectoryName(Path.GetFullPath(gamPath));
        string? file = SetFolder.Find(gamPath, name);
        // A missing file and a file that is not a readable layout give the same notice.
        if (file is null || !FmlImporter.IsLayoutFile(file))
            return (null, $"Its layout {name} is not a readable .fml in the set's folder, " +
                          "so the plain glass is shown.");
        try
        {
            return (new FmlImporter().Import(file, new Sys80FmlBinding(set.Profile.CoinList())), null);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException
                                     or UnauthorizedAccessException or ArgumentException or FormatException
                                     or SixLabors.ImageSharp.ImageFormatException)
        {
            // Import failures of these kinds fall back to the plain glass with a notice. Other
            // exceptions still propagate.
            return (null, $"Its layout {name} could not be imported ({ex.Message}), so the " +
                          "plain glass is shown.");
        }
    }
}
