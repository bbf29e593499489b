using Sellaren.Core.Punters;

namespace Sellaren.Core.Boards.Electrocoin.Harness.Punters;

/// <summary>How an Electrocoin machine is built for a punters floor.</summary>
public static class ElectrocoinFloorSeats
{
    /// <summary>
    /// The options a floor seat's machine is built with: the nine-stitch default, seeded from the
    /// clock, so each seat deals its own games.
    /// </summary>
    public static ElectrocoinBoardOptions OptionsFor(PuntersConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        return ElectrocoinBoardOptions.Default;
    }
}
