/*
 * Maps the board name in a layout bundle's manifest to everything the layout code needs for that
 * board: a loader that builds its IBoardSet, a check that the bundle carries a runnable program,
 * reel symbol catalogues, implicit asset rules, profile corrections and two flag sets. Each table
 * is a frozen dictionary or set with ordinal keys, built once when the type initialises, so every
 * lookup is exact and case-sensitive. The public methods are thin lookups, and an absent board
 * gives false or null rather than an error, except in Load, which throws. Loaders decides which
 * boards are known. RunnableChecks holds the same board names, and MissingProgramText relies on
 * its membership to tell an unknown board from a known board whose program is missing.
 */
using System.Collections.Frozen;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Layout.Boards.Adder5;
using Sellaren.Layout.Boards.Marian;
using Sellaren.Layout.Boards.Mmm;
using Sellaren.Layout.Boards.Mps2;
using Sellaren.Layout.Boards.Mpu1;
using Sellaren.Layout.Boards.Mpu2;
using Sellaren.Layout.Boards.Mpu3;
using Sellaren.Layout.Boards.Electromech;
using Sellaren.Layout.Boards.Ace100;
using Sellaren.Layout.Boards.AceSys1;
using Sellaren.Layout.Boards.AceVideo;
using Sellaren.Layout.Boards.Astra;
using Sellaren.Layout.Boards.BlackBox;
using Sellaren.Layout.Boards.Electrocoin;
using Sellaren.Layout.Boards.Epoch;
using Sellaren.Layout.Boards.Igts2000;
using Sellaren.Layout.Boards.Impact;
using Sellaren.Layout.Boards.M1ab;
using Sellaren.Layout.Boards.M1Video;
using Sellaren.Layout.Boards.Mach2000;
using Sellaren.Layout.Boards.Mpu4;
using Sellaren.Layout.Boards.Mpu4Plasma;
using Sellaren.Layout.Boards.Mpu4Video;
using Sellaren.Layout.Boards.Mpu5;
using Sellaren.Layout.Boards.Phoenix2;
using Sellaren.Layout.Boards.Splus;
using Sellaren.Layout.Boards.PclMaxi;
using Sellaren.Layout.Boards.Mpu6;
using Sellaren.Layout.Boards.Pluto5;
using Sellaren.Layout.Boards.Pluto6;
using Sellaren.Layout.Boards.Pluto6.Format;
using Sellaren.Layout.Boards.Pyramid;
using Sellaren.Layout.Boards.Proconn;
using Sellaren.Layout.Boards.Scorpion1;
using Sellaren.Layout.Boards.Scorpion2;
using Sellaren.Layout.Boards.Scorpion4;
using Sellaren.Layout.Boards.Scorpion5;
using Sellaren.Layout.Boards.Sru;
using Sellaren.Layout.Boards.Sys5;
using Sellaren.Layout.Boards.Sys80;
using Sellaren.Layout.Boards.Sys83;
using Sellaren.Layout.Boards.Sys85;
using Sellaren.Layout.Boards.Space;
using Sellaren.Layout.Boards.SummitVideo;
using Sellaren.Layout.ReelSymbols;

namespace Sellaren.Layout.Bundles;

/// <summary>
/// The content registry. The whole registration is one dictionary per concern, frozen
/// once after static construction, so a new board is one entry in each initialiser.
/// </summary>
public static class BoardSets
{
    /// <summary>
    /// Each entry adapts a board's static Load to one (bundle, variant) signature. The three
    /// "-link" entries discard the variant because their Load takes only the bundle. The
    /// initialiser assigns through the indexer, so a repeated key would silently replace the
    /// earlier entry instead of throwing. The key set here is what Boards and IsKnown report. A new
    /// board needs a matching entry in RunnableChecks as well, or MissingProgramText will describe
    /// it as a board that is not run, even though Load accepts it.
    /// </summary>
    private static readonly FrozenDictionary<string, Func<LayoutBundle, string?, IBoardSet>> Loaders =
        new Dictionary<string, Func<LayoutBundle, string?, IBoardSet>>(StringComparer.Ordinal)
        {
            ["electrocoin"] = (bundle, variant) => ElectrocoinBoardSet.Load(bundle, variant),
            ["mpu4"] = (bundle, variant) => Mpu4BoardSet.Load(bundle, variant),
            ["mpu4video"] = (bundle, variant) => Mpu4VideoBoardSet.Load(bundle, variant),
            ["mpu4plasma"] = (bundle, variant) => Mpu4PlasmaBoardSet.Load(bundle, variant),
            ["mpu5"] = (bundle, variant) => Mpu5BoardSet.Load(bundle, variant),
            ["mpu5-link"] = (bundle, _) => Mpu5LinkBoardSet.Load(bundle),
            ["pluto5"] = (bundle, variant) => Pluto5BoardSet.Load(bundle, variant),
            ["mps2"] = (bundle, variant) => Mps2BoardSet.Load(bundle, variant),
            ["mpu2"] = (bundle, variant) => Mpu2BoardSet.Load(bundle, variant),
            ["mpu3"] = (bundle, variant) => Mpu3BoardSet.Load(bundle, variant),
            ["sru"] = (bundle, variant) => SruBoardSet.Load(bundle, variant),
            ["sys80"] = (bundle, variant) => Sys80BoardSet.Load(bundle, variant),
            ["mpu6"] = (bundle, variant) => Mpu6BoardSet.Load(bundle, variant),
            ["pluto6"] = (bundle, variant) => Pluto6BoardSet.Load(bundle, variant),
            ["scorpion1"] = (bundle, variant) => Scorpion1BoardSet.Load(bundle, variant),
            ["scorpion2"] = (bundle, variant) => Scorpion2BoardSet.Load(bundle, variant),
            ["scorpion5"] = (bundle, variant) => Scorpion5BoardSet.Load(bundle, variant),
            ["adder5"] = (bundle, variant) => Adder5BoardSet.Load(bundle, variant),
            ["sys85"] = (bundle, variant) => Sys85BoardSet.Load(bundle, variant),
            ["impact"] = (bundle, variant) => ImpactBoardSet.Load(bundle, variant),
            ["sys5"] = (bundle, variant) => Sys5BoardSet.Load(bundle, variant),
            ["space"] = (bundle, variant) => SpaceBoardSet.Load(bundle, variant),
            ["acesys1"] = (bundle, variant) => AceSys1BoardSet.Load(bundle, variant),
            ["acevideo"] = (bundle, variant) => AceVideoBoardSet.Load(bundle, variant),
            ["proconn"] = (bundle, variant) => ProconnBoardSet.Load(bundle, variant),
            ["sys83"] = (bundle, variant) => Sys83BoardSet.Load(bundle, variant),
            ["m1ab"] = (bundle, variant) => M1abBoardSet.Load(bundle, variant),
            ["scorpion4"] = (bundle, variant) => Scorpion4BoardSet.Load(bundle, variant),
            ["scorpion4-link"] = (bundle, _) => Scorpion4LinkBoardSet.Load(bundle),
            ["astra"] = (bundle, variant) => AstraBoardSet.Load(bundle, variant),
            ["astra-link"] = (bundle, _) => AstraLinkBoardSet.Load(bundle),
            ["mach2000"] = (bundle, variant) => Mach2000BoardSet.Load(bundle, variant),
            ["mach2000e"] = (bundle, variant) => Mach2000RevolutionBoardSet.Load(bundle, variant),
            ["pyramid"] = (bundle, variant) => PyramidBoardSet.Load(bundle, variant),
            ["blackbox"] = (bundle, variant) => BlackBoxBoardSet.Load(bundle, variant),
            ["mpu1"] = (bundle, variant) => Mpu1BoardSet.Load(bundle, variant),
            ["electromech"] = (bundle, variant) => ElectromechBoardSet.Load(bundle, variant),
            ["phoenix2"] = (bundle, variant) => Phoenix2BoardSet.Load(bundle, variant),
            ["pclmaxi"] = (bundle, variant) => PclMaxiBoardSet.Load(bundle, variant),
            ["igtsplus"] = (bundle, variant) => SplusBoardSet.Load(bundle, variant),
            ["epoch"] = (bundle, variant) => EpochBoardSet.Load(bundle, variant),
            ["igts2000"] = (bundle, variant) => Igts2000BoardSet.Load(bundle, variant),
            ["ace100"] = (bundle, variant) => Ace100BoardSet.Load(bundle, variant),
            ["summitvideo"] = (bundle, variant) => SummitVideoBoardSet.Load(bundle, variant),
            ["m1video"] = (bundle, variant) => M1VideoBoardSet.Load(bundle, variant),
            ["mmm"] = (bundle, variant) => MmmBoardSet.Load(bundle, variant),
            ["marian"] = (bundle, variant) => MarianBoardSet.Load(bundle, variant),
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// The boards that read the game ROM's profile.
    /// </summary>
    private static readonly FrozenSet<string> RomProfileBoards = new[]
        {
            "electrocoin",
        }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// The boards whose layout can carry its program, and the check that its program is there.
    /// </summary>
    private static readonly FrozenDictionary<string, Func<LayoutBundle, bool>> RunnableChecks =
        new Dictionary<string, Func<LayoutBundle, bool>>(StringComparer.Ordinal)
        {
            ["electrocoin"] = bundle => bundle.GameRom() is not null,
            ["mpu4"] = bundle => bundle.GameRom() is not null,
            ["mpu4video"] = bundle => bundle.GameRom() is not null,
            ["mpu4plasma"] = bundle => bundle.GameRom() is not null,
            ["mpu5"] = bundle => bundle.GameRom() is not null,
            ["mpu5-link"] = bundle => bundle.GameRom() is not null,
            ["pluto5"] = bundle => bundle.GameRom() is not null,
            ["mps2"] = bundle => bundle.GameRom() is not null,
            ["mpu2"] = bundle => bundle.GameRom() is not null,
            ["mpu3"] = bundle => bundle.GameRom() is not null,
            ["sru"] = bundle => bundle.GameRom() is not null,
            ["sys80"] = bundle => bundle.GameRom() is not null,
            ["mpu6"] = bundle => bundle.GameRom() is not null,
            ["pluto6"] = bundle => Pluto6BundleSection.Read(bundle.Manifest) is not null,
            ["scorpion1"] = bundle => bundle.GameRom() is not null,
            ["scorpion2"] = bundle => bundle.GameRom() is not null,
            ["scorpion5"] = bundle => bundle.GameRom() is not null,
            ["adder5"] = bundle => bundle.GameRom() is not null,
            ["sys85"] = bundle => bundle.GameRom() is not null,
            ["impact"] = bundle => bundle.GameRom() is not null,
            ["sys5"] = bundle => bundle.GameRom() is not null,
            ["space"] = bundle => bundle.GameRom() is not null,
            ["acesys1"] = bundle => bundle.GameRom() is not null,
            ["acevideo"] = bundle => bundle.GameRom() is not null,
            ["proconn"] = bundle => bundle.GameRom() is not null,
            ["sys83"] = bundle => bundle.GameRom() is not null,
            ["m1ab"] = bundle => bundle.GameRom() is not null,
            ["scorpion4"] = bundle => bundle.GameRom() is not null,
            ["scorpion4-link"] = bundle => bundle.GameRom() is not null,
            ["astra"] = bundle => bundle.GameRom() is not null,
            ["astra-link"] = bundle => bundle.GameRom() is not null,
            ["mach2000"] = bundle => bundle.GameRom() is not null,
            ["mach2000e"] = bundle => bundle.GameRom() is not null,
            ["blackbox"] = bundle => bundle.GameRom() is not null,
            ["pyramid"] = bundle => bundle.GameRom() is not null,
            ["mpu1"] = bundle => bundle.GameRom() is not null,
            ["electromech"] = bundle => bundle.GameRom() is not null,
            ["phoenix2"] = bundle => bundle.GameRom() is not null,
            ["pclmaxi"] = bundle => bundle.GameRom() is not null,
            ["igtsplus"] = bundle => bundle.GameRom() is not null,
            ["epoch"] = bundle => bundle.GameRom() is not null,
            ["igts2000"] = bundle => bundle.GameRom() is not null,
            ["ace100"] = bundle => bundle.GameRom() is not null,
            ["summitvideo"] = bundle => bundle.GameRom() is not null,
            ["m1video"] = bundle => bundle.GameRom() is not null,
            ["mmm"] = bundle => bundle.GameRom() is not null,
            ["marian"] = bundle => bundle.GameRom() is not null,
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// The boards <see cref="SeedsEmptyStart"/> answers <c>true</c> for.
    /// </summary>
    private static readonly FrozenSet<string> EmptyStartBoards = new[]
        {
            "electrocoin",
        }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// The implicit assets a board's writer may find in a bundle that does not list them.
    /// </summary>
    private static readonly FrozenDictionary<string, Func<string, bool>> ImplicitAssetRules =
        new Dictionary<string, Func<string, bool>>(StringComparer.Ordinal)
        {
            ["pluto6"] = Sellaren.Layout.Boards.Pluto6.Format.BundleEntries.IsSymbolArtworkName,
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Only electrocoin and pluto6 have catalogues. Each value is read once from the board set's
    /// static ReelSymbols member while this type initialises. Every later ReelSymbols(board) call
    /// therefore returns that same stored instance to all callers.
    /// </summary>
    private static readonly FrozenDictionary<string, IReelSymbolCatalogue> ReelSymbolCatalogues =
        new Dictionary<string, IReelSymbolCatalogue>(StringComparer.Ordinal)
        {
            ["electrocoin"] = ElectrocoinBoardSet.ReelSymbols,
            ["pluto6"] = Pluto6BoardSet.ReelSymbols,
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// One line per corrected catalogue.
    /// </summary>
    private static readonly FrozenDictionary<string, Action<BundleProfileHeals>> CorrectionHooks =
        new Dictionary<string, Action<BundleProfileHeals>>(StringComparer.Ordinal)
        {
            ["pluto6"] = Pluto6Corrections.Apply,
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// The boards this build knows.
    /// </summary>
    public static IReadOnlyCollection<string> Boards => Loaders.Keys;

    /// <summary>
    /// Whether <paramref name="board"/> reads the game ROM's profile.
    /// </summary>
    public static bool UsesRomProfile(string board) => RomProfileBoards.Contains(board);

    /// <summary>
    /// Whether a layout of <paramref name="bundle"/>'s board carries the program it runs.
    /// </summary>
    public static bool HasRunnableProgram(LayoutBundle bundle)
    {
        // Rejects null before the manifest is touched, so the caller sees ArgumentNullException
        // rather than a NullReferenceException.
        ArgumentNullException.ThrowIfNull(bundle);
        // An unknown board returns false without running any check, because && short-circuits.
        // Most checks test that GameRom() is not null, but pluto6 instead tests that its own
        // section can be read from the manifest.
        return RunnableChecks.TryGetValue(bundle.Manifest.Board, out var check) && check(bundle);
    }

    /// <summary>
    /// The text a refused <see cref="BoardSets.HasRunnableProgram"/> shows, said once so a host
    /// and a test name the same reason the same words.
    /// </summary>
    public static string MissingProgramText(LayoutBundle bundle)
    {
        // Same null guard as HasRunnableProgram, since the text is meant to be shown after that
        // method refuses the bundle.
        ArgumentNullException.ThrowIfNull(bundle);
        // The board name is read once and used both for the lookup and inside the message.
        var board = bundle.Manifest.Board;
        // Membership is tested in RunnableChecks, not Loaders. A board that has a loader but no
        // check would therefore get the "does not run" wording here.
        if (!RunnableChecks.ContainsKey(board))
        {
            // Quotes the manifest's board name exactly as written, so a misspelt or wrongly cased
            // name shows up in the message.
            return $"This layout is for a board this version of SELLAREN does not run ('{board}'), "
                 + "so there is nothing in it to start.";
        }

        // ProgramLayouts.For may return null. Both uses below go through ?., so a missing entry
        // only drops the format hint and picks the shorter advice.
        var name = ProgramLayouts.For(board);
        // The property pattern binds filters only when ImageFilters is non-null and has at least
        // one item. For example, two filters described "A" and "B" give " (A or B)". A null name,
        // null filters or an empty list all give an empty string, so no empty brackets appear.
        var formats = name?.ImageFilters is { Count: > 0 } filters
            ? $" ({string.Join(" or ", filters.Select(f => f.Description))})"
            : string.Empty;
        // Comparing with true treats a null name the same as false. Only boards that build
        // starters are told to open the program file itself.
        var offer = name?.BuildsStarters == true
            ? "Open the program itself with File > Open to build a layout from it, "
              + "or open a copy of this layout that carries it."
            : "Open a copy of this layout that carries its program.";
        // The format hint sits right after "runs" and keeps its leading space. With no hint, the
        // sentence reads naturally without it.
        return $"This layout does not carry the program its board runs{formats}, so it cannot start. "
             + offer;
    }

    /// <summary>
    /// Whether <paramref name="board"/> starts from an empty state.
    /// </summary>
    public static bool SeedsEmptyStart(string board) => EmptyStartBoards.Contains(board);

    /// <summary>
    /// Whether <paramref name="assetPath"/> is one of <paramref name="board"/>'s implicit assets —
    /// a file its writer or its program looks up although the manifest does not list it.
    /// </summary>
    public static bool IsImplicitAsset(string board, string assetPath) =>
        ImplicitAssetRules.TryGetValue(board, out var rule) && rule(assetPath);

    /// <summary>
    /// The board's catalogue of reel artwork identifiers.
    /// </summary>
    public static IReelSymbolCatalogue? ReelSymbols(string board) =>
        ReelSymbolCatalogues.TryGetValue(board, out var catalogue) ? catalogue : null;

    /// <summary>
    /// Applies every correction this build carries.
    /// </summary>
    public static void ApplyCorrections(BundleProfileHeals heals)
    {
        // Runs every hook whatever board the heals belong to, so each hook must decide for itself
        // whether it applies. A frozen dictionary does not promise to keep the initialiser's
        // order. With more than one hook, none should depend on running before another.
        foreach (var correction in CorrectionHooks.Values)
        {
            // Every hook receives the same heals object and returns nothing. Its changes are made
            // in place and are visible to the hooks that run after it.
            correction(heals);
        }
    }

    /// <summary>
    /// Whether this build has a loader for <paramref name="board"/>.
    /// </summary>
    public static bool IsKnown(string board) => Loaders.ContainsKey(board);

    /// <summary>
    /// Loads the board set for the bundle's board.
    /// </summary>
    public static IBoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        // Guards before the manifest is read, as the other bundle methods do.
        ArgumentNullException.ThrowIfNull(bundle);
        // Boards are matched by this exact string, so a name that differs only in case, such as
        // "MPU4", is not found.
        var board = bundle.Manifest.Board;
        // A single TryGetValue both tests the board and fetches its loader, so there is no
        // separate IsKnown step that could disagree with it.
        if (!Loaders.TryGetValue(board, out var load))
        {
            // An unknown board raises UnsupportedBoardException instead of returning null, unlike
            // ReelSymbols. Callers that want to avoid the exception can ask IsKnown first.
            throw new UnsupportedBoardException($"The layout is for board '{board}', which this build does not have.");
        }

        // The variant is passed on unchanged, including null when the caller omits it. The link
        // boards ignore it entirely.
        return load(bundle, variantId);
    }
}
