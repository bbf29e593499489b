/*
 * Forwards the cabinet's slice calls straight to the engine, PrepareSlice and then RunSlice, with
 * no locking or queued work of its own.
 */
using System;
using Sellaren.Cabinet.Boards.Pluto6.Engine;

namespace Sellaren.Cabinet.Boards.Pluto6;

public sealed class Pluto6EngineStepper : ICabinetStepper
{
    private readonly Pluto6CabinetEngine _engine;

    public Pluto6EngineStepper(Pluto6CabinetEngine engine)
    {
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
    }

    public void PrepareSlice() => _engine.PrepareSlice();

    public void RunSlice() => _engine.RunSlice();
}
