namespace Sellaren.Core.Boards.Electrocoin.Harness.Soak;

/// <summary>
/// The first mains-on of a brand-new EPROM: some games need a cold power cycle before they are in
/// play, which an ordinary reset does not give. A machine whose battery RAM is still blank is run
/// for the profile's commissioning time and then powered on again. Written against the machine, so
/// it sits in the Layout project under Core's namespace.
/// </summary>
public static class HarnessCommissioner
{
    /// <summary>The slice the commissioning run is cut into, so it can be cancelled between slices.</summary>
    private const long SliceMs = 50;

    /// <summary>Commissions the machine where its RAM is blank; false where it already was, or the profile asks for none.</summary>
    public static bool EnsureCommissioned(Machine machine, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(machine);
        if (machine.Profile.FirstColdBootCommissioningPowerCycleMs is not int ms || machine.Nvram.ContainsAnyExcept((byte)0))
            return false;
        long until = machine.ElapsedMs + ms;
        while (machine.ElapsedMs < until)
        {
            ct.ThrowIfCancellationRequested();
            machine.Run(machine.CpuClockHz * SliceMs / 1000);
        }
        machine.Reset();
        return true;
    }
}
