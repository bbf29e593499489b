using Sellaren.Core.Punters;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;

namespace Sellaren.Cabinet.Punters;

/// <summary>
/// What <see cref="FloorSeats.ForBundle"/> needs to start one cabinet.
/// </summary>
public sealed record FloorSeatRequest
{
    /// <summary>The booking's name.</summary>
    public required string Name { get; init; }

    /// <summary>The cabinet being played.</summary>
    public required LayoutBundle Bundle { get; init; }

    /// <summary>Its program - which must be for one of the bundle's boards.</summary>
    public required IBoardSet Set { get; init; }

    /// <summary>Where to keep the board's battery-backed memory; null keeps it nowhere.</summary>
    public string? BatteryPath { get; init; }

    /// <summary>The punters' settings.</summary>
    public required PuntersConfig Config { get; init; }
}

/// <summary>
/// The boot path from a layout bundle into its platform's own cabinet, behind a floor's
/// <see cref="FloorSeat"/>.
/// </summary>
public static class FloorSeats
{
    /// <summary>
    /// The seat for a cabinet's <see cref="LayoutManifest.Board"/> - a seat that says why it
    /// could not be started, rather than one that throws.
    /// </summary>
    public static FloorSeat ForBundle(string name, LayoutBundle bundle, string? batteryPath, PuntersConfig config)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(config);

        // A blank board name falls back to "electrocoin". That name is carried by every refusal
        // below.
        var board = string.IsNullOrWhiteSpace(bundle.Manifest.Board) ? "electrocoin" : bundle.Manifest.Board;

        // Checks run from cheapest to costliest, and the first failure becomes the refusal given.
        if (bundle.IsMultiNode)
        {
            return new UnseatedFloorSeat(name, "a club room plays only as a whole, with its stations", board);
        }

        if (!BoardSets.IsKnown(board))
        {
            return new UnseatedFloorSeat(name, $"no board is registered for '{board}'", board);
        }

        if (!BoardSets.HasRunnableProgram(bundle))
        {
            return new UnseatedFloorSeat(name, "it carries no program the board can run", board);
        }

        IBoardSet set;
        ICabinetPlatform platform;

        // Load and platform lookup failures become a refusal instead of an exception.
        // OutOfMemoryException is still thrown.
        try
        {
            set = BoardSets.Load(bundle);

            platform = CabinetPlatforms.For(set);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return new UnseatedFloorSeat(name, $"its program could not be loaded: {Flat(ex)}", board);
        }

        var request = new FloorSeatRequest { Name = name, Bundle = bundle, Set = set, BatteryPath = batteryPath, Config = config };

        // Failures while starting the seat are reported the same way, with the same exception left
        // thrown.
        try
        {
            // The platform's own seat, and the session seat where it declines.
            var seat = platform.CreateFloorSeat(request) ?? SessionFloorSeat.Create(request, platform);

            // A seat whose platform named no board answers with the set's.
            seat.BoardName ??= set.Board;

            return seat;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return new UnseatedFloorSeat(name, $"it could not be started: {Flat(ex)}", board);
        }
    }

    /// <summary>
    /// The seat for a booking whose layout could not be read at all.
    /// </summary>
    public static FloorSeat Unreadable(string name, Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // This seat carries no board name, since none could be read.
        return new UnseatedFloorSeat(name, $"the layout could not be read: {Flat(error)}");
    }

    /// <summary>One line of an exception - the seat's words fit on a screen.</summary>
    private static string Flat(Exception ex) =>
        ex.Message.ReplaceLineEndings(" ").Trim();
}
