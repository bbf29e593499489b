using System.Threading;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Harness.Soak;

namespace Sellaren.Cabinet.Boards.Electrocoin;

/// <summary>
/// The first mains-on commissioning. Some profiles need a cold power cycle before a brand-new EPROM
/// is in play; this models that cold pass, which an ordinary reset does not, wherever
/// <see cref="RomProfile.FirstColdBootCommissioningPowerCycleMs"/> is set.
/// </summary>
public static class ElectrocoinPowerOn
{
    /// <summary>Runs the first-power-on commissioning when the profile asks for it.</summary>
    public static bool Commission(Machine machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        RomProfile profile = machine.Profile;
        // All three conditions must hold, and a missing profile also skips the pass. The result
        // tells the caller whether the commissioning ran.
        if (profile is null || !profile.RequiresFirstColdBootCommissioning || profile.FirstColdBootCommissioningPowerCycleMs is null)
            return false;
        // CancellationToken.None means the commissioning cannot be cancelled from here.
        HarnessCommissioner.EnsureCommissioned(machine, CancellationToken.None);
        return true;
    }
}
