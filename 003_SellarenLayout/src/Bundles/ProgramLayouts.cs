using System.Collections.Frozen;
using Sellaren.Layout.Boards.Electrocoin;
using Sellaren.Layout.Boards.M1ab;
using Sellaren.Layout.Boards.M1Video;
using Sellaren.Layout.Boards.Marian;
using Sellaren.Layout.Boards.Mmm;
using Sellaren.Layout.Boards.Mpu1;
using Sellaren.Layout.Boards.Mpu2;
using Sellaren.Layout.Boards.Mpu3;
using Sellaren.Layout.Boards.Mpu4;
using Sellaren.Layout.Boards.Mpu4Plasma;
using Sellaren.Layout.Boards.Mpu4Video;
using Sellaren.Layout.Boards.Mpu5;
using Sellaren.Layout.Boards.Mpu6;
using Sellaren.Layout.Boards.Mps2;
using Sellaren.Layout.Boards.Pluto5;
using Sellaren.Layout.Boards.Pluto6;
using Sellaren.Layout.Boards.Scorpion1;
using Sellaren.Layout.Boards.Scorpion2;
using Sellaren.Layout.Boards.Scorpion4;
using Sellaren.Layout.Boards.Scorpion5;
using Sellaren.Layout.Boards.Adder5;
using Sellaren.Layout.Boards.AceSys1;
using Sellaren.Layout.Boards.AceVideo;
using Sellaren.Layout.Boards.Astra;
using Sellaren.Layout.Boards.Electromech;
using Sellaren.Layout.Boards.Ace100;
using Sellaren.Layout.Boards.Epoch;
using Sellaren.Layout.Boards.Igts2000;
using Sellaren.Layout.Boards.Mach2000;
using Sellaren.Layout.Boards.Phoenix2;
using Sellaren.Layout.Boards.Proconn;
using Sellaren.Layout.Boards.Sys5;
using Sellaren.Layout.Boards.Sys80;
using Sellaren.Layout.Boards.Sys83;
using Sellaren.Layout.Boards.Sys85;
using Sellaren.Layout.Boards.Impact;
using Sellaren.Layout.Boards.Sru;
using Sellaren.Layout.Boards.BlackBox;
using Sellaren.Layout.Boards.Pyramid;
using Sellaren.Layout.Boards.Space;
using Sellaren.Layout.Boards.Splus;
using Sellaren.Layout.Boards.PclMaxi;
using Sellaren.Layout.Boards.SummitVideo;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Bundles;

/// <summary>The layout that identifies and opens each supported board.</summary>
/// <remarks>
/// <para>
/// Every board is in one place, and <see cref="BoardForGamSystem(string)"/> is the way a board is
/// taken from a game file.
/// </para>
/// <para>
/// Keyed on the board key, case-sensitively.
/// </para>
/// </remarks>
public static class ProgramLayouts
{
    /// <summary>
    /// Keys are matched ordinally and case-sensitively, so "MPU4" finds nothing. Each layout is
    /// created once and shared by every lookup. A frozen dictionary does not keep the written
    /// order, so the listing methods below sort by key themselves.
    /// </summary>
    private static readonly FrozenDictionary<string, IProgramLayouts> Boards =
        new Dictionary<string, IProgramLayouts>(StringComparer.Ordinal)
        {
            ["electrocoin"] = new ElectrocoinProgramLayouts(),
            ["mpu4"] = new Mpu4ProgramLayouts(),
            ["mpu4video"] = new Mpu4VideoProgramLayouts(),
            ["mpu4plasma"] = new Mpu4PlasmaProgramLayouts(),
            ["mpu5"] = new Mpu5ProgramLayouts(),
            ["pluto5"] = new Pluto5ProgramLayouts(),
            ["mps2"] = new Mps2ProgramLayouts(),
            ["mpu2"] = new Mpu2ProgramLayouts(),
            ["mpu3"] = new Mpu3ProgramLayouts(),
            ["sru"] = new SruProgramLayouts(),
            ["sys80"] = new Sys80ProgramLayouts(),
            ["mpu6"] = new Mpu6ProgramLayouts(),
            ["pluto6"] = new Pluto6ProgramLayouts(),
            ["scorpion1"] = new Scorpion1ProgramLayouts(),
            ["scorpion2"] = new Scorpion2ProgramLayouts(),
            ["scorpion5"] = new Scorpion5ProgramLayouts(),
            ["adder5"] = new Adder5ProgramLayouts(),
            ["sys85"] = new Sys85ProgramLayouts(),
            ["impact"] = new ImpactProgramLayouts(),
            ["sys5"] = new Sys5ProgramLayouts(),
            ["space"] = new SpaceProgramLayouts(),
            ["acesys1"] = new AceSys1ProgramLayouts(),
            ["acevideo"] = new AceVideoProgramLayouts(),
            ["proconn"] = new ProconnProgramLayouts(),
            ["sys83"] = new Sys83ProgramLayouts(),
            ["m1ab"] = new M1abProgramLayouts(),
            ["scorpion4"] = new Scorpion4ProgramLayouts(),
            ["astra"] = new AstraProgramLayouts(),
            ["mach2000"] = new Mach2000ProgramLayouts(),
            ["mach2000e"] = new Mach2000RevolutionProgramLayouts(),
            ["pyramid"] = new PyramidProgramLayouts(),
            ["blackbox"] = new BlackBoxProgramLayouts(),
            ["mpu1"] = new Mpu1ProgramLayouts(),
            ["electromech"] = new ElectromechProgramLayouts(),
            ["phoenix2"] = new Phoenix2ProgramLayouts(),
            ["pclmaxi"] = new PclMaxiProgramLayouts(),
            ["igtsplus"] = new SplusProgramLayouts(),
            ["epoch"] = new EpochProgramLayouts(),
            ["igts2000"] = new Igts2000ProgramLayouts(),
            ["ace100"] = new Ace100ProgramLayouts(),
            ["summitvideo"] = new SummitVideoProgramLayouts(),
            ["m1video"] = new M1VideoProgramLayouts(),
            ["mmm"] = new MmmProgramLayouts(),
            ["marian"] = new MarianProgramLayouts(),
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>The board with this key, or null when SELLAREN does not support it.</summary>
    public static IProgramLayouts? For(string? board) =>
        board != null && Boards.TryGetValue(board, out var layouts) ? layouts : null;

    /// <summary>The first layout willing to start from this image folder, or null when none is.</summary>
    public static IProgramLayouts? ForStarter(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Values are enumerated unsorted, unlike the filter lists. The order written above is not
        // what decides which layout is asked first.
        return Boards.Values.FirstOrDefault(layouts => layouts.BuildsStarterFrom(path));
    }

    /// <summary>Every layout SELLAREN supports – one per board it can open.</summary>
    public static IEnumerable<IProgramLayouts> All => Boards.Values;

    /// <summary>The layout a set's own .gam file names, or null when that board is not one SELLAREN supports.</summary>
    /// <param name="system">The MAME driver the game file names, as <c>GamFile.ReadSystem</c> returns it.</param>
    public static IProgramLayouts? BoardForGamSystem(string? system) =>
        Boards.Values.FirstOrDefault(layouts => layouts.ClaimsGamSystem(system));

    /// <summary>Why a .gam file names a board SELLAREN does not have, when it does.</summary>
    /// <remarks>
    /// Only a game file is judged, and one that a layout builds a starter from is not. A game file
    /// that names no system gives <see langword="null"/>.
    /// </remarks>
    public static string? UnsupportedReason(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Only .gam files are judged. One that some layout builds a starter from is accepted, so
        // it gives null rather than a refusal.
        if (!string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
            || ForStarter(path) != null) return null;

        var system = GamFile.ReadSystem(path);
        // A game file naming no system gives null. Otherwise a reason always comes back, since
        // NotEmulatedReason falls back to a generic message.
        return system == null ? null : NotEmulatedReason(system);
    }

    /// <summary>The explanation for a board SELLAREN has no programme support for, by its MAME driver.</summary>
    /// <remarks>
    /// Surrounding space is trimmed before the lookup.
    /// </remarks>
    public static string NotEmulatedReason(string system)
    {
        ArgumentNullException.ThrowIfNull(system);
        // The trimmed name is used both for each board's lookup and in the fallback message, so "
        // sys99 " reads as "sys99".
        var trimmed = system.Trim();

        // The reason is the first non-null answer, in key order.
        return Boards.OrderBy(entry => entry.Key, StringComparer.Ordinal)
                   .Select(entry => entry.Value.NotEmulatedReason(trimmed))
                   .FirstOrDefault(reason => reason != null)
            ?? $"SELLAREN does not emulate the {trimmed} board yet, so this game set cannot be opened.";
    }

    /// <summary>The file-chooser filters for every board's programme images, in a stable order.</summary>
    public static IReadOnlyList<(string Name, string Pattern)> AllProgramFilters() =>
        Boards.OrderBy(entry => entry.Key, StringComparer.Ordinal)
              .SelectMany(entry => entry.Value.ProgramFilters)
              .ToList();

    /// <summary>Every board's image filters, in a stable order.</summary>
    public static IReadOnlyList<(string Name, string Pattern)> AllImageFilters() =>
        Boards.OrderBy(entry => entry.Key, StringComparer.Ordinal)
              .SelectMany(entry => entry.Value.ImageFilters)
              .ToList();

    /// <summary>Every board's starter filters, in a stable order.</summary>
    public static IReadOnlyList<(string Name, string Pattern)> StarterProgramFilters() =>
        Boards.OrderBy(entry => entry.Key, StringComparer.Ordinal)
              .SelectMany(entry => entry.Value.StarterFilters)
              .ToList();
}
