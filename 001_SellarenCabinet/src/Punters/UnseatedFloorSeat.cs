using Sellaren.Core.Punters;

namespace Sellaren.Cabinet.Punters;

/// <summary>
/// A punter on the floor who plays nowhere - a seat for which no board could be built.
/// </summary>
public sealed class UnseatedFloorSeat : FloorSeat
{
    private readonly string _reason;

    /// <param name="name">Shown on the host and saved into logs.</param>
    /// <param name="reason">Shown while the punter waits.</param>
    /// <param name="boardName">The punter's game, or whatever is known of it.</param>
    public UnseatedFloorSeat(string name, string reason, string? boardName = null) : base(name)
    {
        // The reason is required because it is all this seat ever shows.
        ArgumentNullException.ThrowIfNull(reason);
        _reason = reason;
        // May stay null when nothing is known of the game.
        BoardName = boardName;
    }

    /// <inheritdoc />
    public override bool Drivable => false;

    /// <inheritdoc />
    public override string NotSeatedReason => _reason;

    /// <inheritdoc />
    public override void Boot(PuntersConfig cfg, CancellationToken ct) { }

    /// <inheritdoc />
    public override void PlaySession(PuntersConfig cfg, Func<double> speed, Random rng, CancellationToken ct) { }

    /// <inheritdoc />
    public override void CleanOutForHandover(PuntersConfig cfg, CancellationToken ct) { }

    /// <inheritdoc />
    public override void SaveForHandover() { }

    /// <inheritdoc />
    protected override void RebuildBoard() { }

    /// <inheritdoc />
    protected override bool OwnedByCabinet() => false;
}
