using System;
using System.Collections.Generic;
using Sellaren.Core.Boards.Pluto6;
using Sellaren.Cabinet.Boards.Pluto6.Engine;

namespace Sellaren.Cabinet.Boards.Pluto6;

/// <summary>
/// The engine host for a headless seat: the station seat it renders, the
/// queue of work handed to the stepper's thread, and the lock the stepper
/// holds across a slice.
/// </summary>
internal sealed class Pluto6HeadlessHost : IPluto6EngineHost
{
    /// <summary>A headless engine is never paused.</summary>
    public bool Paused => false;

    /// <summary>A headless engine always runs at its uncapped speed.</summary>
    public bool Fast => true;

    /// <summary>A headless engine keeps no resume payload.</summary>
    public bool KeepStateOnClose => false;

    /// <summary>A headless engine never persists its state itself.</summary>
    public bool SaveSuppressed => true;

    /// <summary>A headless stepper steps the engine on the board clock.</summary>
    public bool StepsOnBoardClock => true;

    /// <summary>
    /// The station position this seat's engine renders as; <c>null</c> for the
    /// engine's own first board.
    /// </summary>
    public int? Seat { get; set; }

    /// <summary>
    /// Locked on itself, not SyncRoot, so Enqueue never waits for a running slice.
    /// </summary>
    private readonly Queue<Action> _queue = new();
    public object SyncRoot { get; } = new();

    /// <summary>
    /// Queues work from another thread, to run on the stepper's own thread so
    /// the engine is only ever touched from one thread.
    /// </summary>
    public void Enqueue(Action apply)
    {
        ArgumentNullException.ThrowIfNull(apply);
        lock (_queue) _queue.Enqueue(apply);
    }

    /// <summary>Runs the queued work until the queue is empty.</summary>
    public void Drain()
    {
        // Work queued while draining, including by a running action, is run before Drain returns.
        while (true)
        {
            Action apply;
            lock (_queue)
            {
                if (!_queue.TryDequeue(out var next)) break;
                apply = next;
            }
            // Runs outside the queue lock, so an action may enqueue more work without deadlocking.
            // An exception escapes Drain and leaves the remaining actions queued.
            apply();
        }
    }
}

/// <summary>
/// The stepper a headless seat runs: each slice drains the queued work and
/// runs the slice under the host's lock.
/// </summary>
internal sealed class Pluto6HeadlessStepper(Pluto6CabinetEngine engine, Pluto6HeadlessHost host) : ICabinetStepper
{
    /// <summary>The engine the stepper drives.</summary>
    public Pluto6CabinetEngine Engine { get; } = engine;

    public void PrepareSlice() => engine.PrepareSlice();

    public void RunSlice()
    {
        // The drain and the slice share the lock, so anything else taking it
        // never sees a slice half-applied.
        lock (host.SyncRoot)
        {
            // Drained first so queued inputs take effect within this same slice.
            host.Drain();
            engine.RunSlice();
        }
    }
}
