using Sellaren.Core.Boards.Pluto6;
using Sellaren.Core.Boards.Pluto6.Devices;

namespace Sellaren.Layout.Boards.Pluto6;

/// <summary>
/// A cabinet that is ready to run, assembled out of the layout whose facts it came from.
/// </summary>
/// <param name="Cabinet">The linked cabinet the machines are wired into.</param>
/// <param name="Master">The machine that holds the cabinet's meters, timers and configuration.</param>
/// <param name="Stations">The player seats, nearest to farthest from the master.</param>
/// <param name="StandIn">A stand-in for a master that has no ROM to run. Null when the master is real.</param>
public sealed record Pluto6AssembledCabinet(
    LinkedCabinet Cabinet, Pluto6Machine Master,
    IReadOnlyList<Pluto6Machine> Stations, StandInMaster? StandIn);
