using Sellaren.Core.Boards.Pluto6;
using Sellaren.Layout.Boards.Pluto6.Format;

namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

/// <summary>
/// One board's plugs and DIL switches with the cabinet view's per-board override, and the image
/// digest the fitment was captured against.
/// </summary>
public sealed record CabinetBoardFitment(
    int Board,
    string ImageSha256,
    CabinetPlugs Plugs,
    CabinetDilSwitches Dils,
    PlugFitmentOverride Override);
