using Sellaren.Core.Boards.Electrocoin.Scheduling;

namespace Sellaren.Cabinet.Boards.Electrocoin;

/// <summary>
/// The Electrocoin family's cpu-speed seam. Drives a <see cref="MachineScheduler"/> so the host's
/// advance loop can run the family's machines without reaching into scheduler internals.
/// </summary>
public sealed class ElectrocoinStepper : ICabinetStepper
{
    private readonly MachineScheduler _scheduler;

    /// <summary>The instructions each machine runs per slice.</summary>
    public const int BatchInstructions = 5_000;

    /// <summary>Wraps the built scheduler the host advances.</summary>
    public ElectrocoinStepper(MachineScheduler scheduler)
    {
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
    }

    /// <summary>A club group to drive instead of the scheduler, when one is set.</summary>
    public ClubGroup? Club { get; set; }

    /// <summary>Runs one slice, as many instructions as the built machine count allows.</summary>
    public void RunSlice()
    {
        // The product is taken as a long to avoid overflow: 3 machines give 15,000 instructions
        // per slice.
        long unit = (long)BatchInstructions * _scheduler.MachineCount;
        // Club is read once, so the check and the run see the same group. A set club replaces the
        // scheduler for the slice but keeps the scheduler's machine count.
        var club = Club;
        if (club is not null)
            club.Run(unit);
        else
            _scheduler.Run(unit);
    }
}
