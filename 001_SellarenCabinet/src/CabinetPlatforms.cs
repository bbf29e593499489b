using System.Collections.Frozen;

using Sellaren.Cabinet.Boards.AceSys1;
using Sellaren.Cabinet.Boards.AceVideo;
using Sellaren.Cabinet.Boards.Ace100;
using Sellaren.Cabinet.Boards.Adder5;
using Sellaren.Cabinet.Boards.Astra;
using Sellaren.Cabinet.Boards.BlackBox;
using Sellaren.Cabinet.Boards.Electrocoin;
using Sellaren.Cabinet.Boards.Electromech;
using Sellaren.Cabinet.Boards.Epoch;
using Sellaren.Cabinet.Boards.Igts2000;
using Sellaren.Cabinet.Boards.Impact;
using Sellaren.Cabinet.Boards.M1Video;
using Sellaren.Cabinet.Boards.M1ab;
using Sellaren.Cabinet.Boards.Mach2000;
using Sellaren.Cabinet.Boards.Marian;
using Sellaren.Cabinet.Boards.Mmm;
using Sellaren.Cabinet.Boards.Mpu1;
using Sellaren.Cabinet.Boards.Mpu2;
using Sellaren.Cabinet.Boards.Mpu3;
using Sellaren.Cabinet.Boards.Mpu4;
using Sellaren.Cabinet.Boards.Mpu4Plasma;
using Sellaren.Cabinet.Boards.Mpu4Video;
using Sellaren.Cabinet.Boards.Mpu5;
using Sellaren.Cabinet.Boards.Mpu6;
using Sellaren.Cabinet.Boards.Mps2;
using Sellaren.Cabinet.Boards.Phoenix2;
using Sellaren.Cabinet.Boards.PclMaxi;
using Sellaren.Cabinet.Boards.Pluto5;
using Sellaren.Cabinet.Boards.Pluto6;
using Sellaren.Cabinet.Boards.Proconn;
using Sellaren.Cabinet.Boards.Pyramid;
using Sellaren.Cabinet.Boards.Scorpion1;
using Sellaren.Cabinet.Boards.Scorpion2;
using Sellaren.Cabinet.Boards.Scorpion4;
using Sellaren.Cabinet.Boards.Scorpion5;
using Sellaren.Cabinet.Boards.Space;
using Sellaren.Cabinet.Boards.Splus;
using Sellaren.Cabinet.Boards.Sru;
using Sellaren.Cabinet.Boards.Sys5;
using Sellaren.Cabinet.Boards.Sys80;
using Sellaren.Cabinet.Boards.Sys83;
using Sellaren.Cabinet.Boards.Sys85;
using Sellaren.Cabinet.Boards.SummitVideo;
using Sellaren.Layout.Bundles;

namespace Sellaren.Cabinet;

/// <summary>
/// The cabinet platform for a machine's <b>board</b> — the one registry behind
/// <c>UFM-FR-OWN-0161 — Resolve a bundled or supplied layout to its board and cabinet</c>.
/// </summary>
/// <remarks>
/// The cabinet is chosen by the layout's own <c>board</c> field rather than by the caller naming a display type.
/// <para>
/// Lookups match the board name exactly. An unknown board fails with <see cref="UnsupportedBoardException"/>. <br/>
/// <b>UFM-SA-OWN-0160</b> <br/>
/// <b>UFM-SA-OWN-0053</b>
/// </para>
/// </remarks>
public static class CabinetPlatforms
{
    /// <summary>Every board a cabinet platform exists for.</summary>
    public static IReadOnlyCollection<string> Boards => Platforms.Keys;

    /// <summary>The cabinet platform for <paramref name="board"/> — the board name a layout declares.</summary>
    /// <exception cref="UnsupportedBoardException"><paramref name="board"/> has no cabinet in this build.</exception>
    public static ICabinetPlatform For(string board)
    {
        // A null name throws ArgumentNullException, not UnsupportedBoardException. An empty or
        // unlisted name reaches the unsupported path below.
        ArgumentNullException.ThrowIfNull(board);

        // There is no default cabinet. Every name outside the table fails rather than falling back
        // to a similar board.
        if (!Platforms.TryGetValue(board, out ICabinetPlatform? platform))
        {
            // The message quotes the name exactly as the layout gave it, which shows any case or
            // spacing mismatch against the keys.
            throw new UnsupportedBoardException(
                $"The layout is for board '{board}', which this build has no cabinet for.");
        }

        return platform;
    }

    /// <summary>The cabinet platform a resolved layout set runs — its <see cref="IBoardSet.Board"/> looked up in the registry.</summary>
    /// <remarks>
    /// <b>UFM-SA-OWN-0053</b>
    /// </remarks>
    public static ICabinetPlatform For(IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);

        // A set whose Board is null fails here with ArgumentNullException from the string
        // overload.
        return For(set.Board);
    }

    /// <summary>
    /// Ordinal keys need an exact character match, so "MPU4" or "mpu4 " finds nothing. Link
    /// variants such as "mpu5-link" are separate entries, not prefixes of their base board. Each
    /// platform is built once at type initialization, and the same instance goes to every caller,
    /// so any state a platform keeps is shared by every machine on that board. The entries are
    /// indexer assignments, so a repeated key silently keeps the later platform instead of
    /// throwing. The frozen copy cannot change afterwards, and Boards promises no particular order.
    /// </summary>
    private static readonly FrozenDictionary<string, ICabinetPlatform> Platforms = new Dictionary<string, ICabinetPlatform>(StringComparer.Ordinal)
    {
        ["electrocoin"] = new ElectrocoinCabinetPlatform(),
        ["mpu4"] = new Mpu4CabinetPlatform(),
        ["mpu4video"] = new Mpu4VideoCabinetPlatform(),
        ["mpu4plasma"] = new Mpu4PlasmaCabinetPlatform(),
        ["mpu5"] = new Mpu5CabinetPlatform(),
        ["mpu5-link"] = new Mpu5LinkCabinetPlatform(),
        ["pluto5"] = new Pluto5CabinetPlatform(),
        ["mps2"] = new Mps2CabinetPlatform(),
        ["mpu2"] = new Mpu2CabinetPlatform(),
        ["mpu3"] = new Mpu3CabinetPlatform(),
        ["sru"] = new SruCabinetPlatform(),
        ["sys80"] = new Sys80CabinetPlatform(),
        ["mpu6"] = new Mpu6CabinetPlatform(),
        ["pluto6"] = new Pluto6CabinetPlatform(),
        ["scorpion1"] = new Scorpion1CabinetPlatform(),
        ["scorpion2"] = new Scorpion2CabinetPlatform(),
        ["scorpion5"] = new Scorpion5CabinetPlatform(),
        ["adder5"] = new Adder5CabinetPlatform(),
        ["sys85"] = new Sys85CabinetPlatform(),
        ["impact"] = new ImpactCabinetPlatform(),
        ["sys5"] = new Sys5CabinetPlatform(),
        ["space"] = new SpaceCabinetPlatform(),
        ["acesys1"] = new AceSys1CabinetPlatform(),
        ["acevideo"] = new AceVideoCabinetPlatform(),
        ["proconn"] = new ProconnCabinetPlatform(),
        ["sys83"] = new Sys83CabinetPlatform(),
        ["m1ab"] = new M1abCabinetPlatform(),
        ["scorpion4"] = new Scorpion4CabinetPlatform(),
        ["scorpion4-link"] = new Scorpion4LinkCabinetPlatform(),
        ["astra"] = new AstraCabinetPlatform(),
        ["astra-link"] = new AstraLinkCabinetPlatform(),
        ["mach2000"] = new Mach2000CabinetPlatform(),
        ["mach2000e"] = new Mach2000RevolutionCabinetPlatform(),
        ["pyramid"] = new PyramidCabinetPlatform(),
        ["blackbox"] = new BlackBoxCabinetPlatform(),
        ["mpu1"] = new Mpu1CabinetPlatform(),
        ["electromech"] = new ElectromechCabinetPlatform(),
        ["phoenix2"] = new Phoenix2CabinetPlatform(),
        ["pclmaxi"] = new PclMaxiCabinetPlatform(),
        ["igtsplus"] = new SplusCabinetPlatform(),
        ["epoch"] = new EpochCabinetPlatform(),
        ["igts2000"] = new Igts2000CabinetPlatform(),
        ["ace100"] = new Ace100CabinetPlatform(),
        ["summitvideo"] = new SummitVideoCabinetPlatform(),
        ["m1video"] = new M1VideoCabinetPlatform(),
        ["mmm"] = new MmmCabinetPlatform(),
        ["marian"] = new MarianCabinetPlatform(),
    }.ToFrozenDictionary(StringComparer.Ordinal);
}
