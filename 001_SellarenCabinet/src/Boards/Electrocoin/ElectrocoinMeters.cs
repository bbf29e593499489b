using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Layout.Bundles;

namespace Sellaren.Cabinet.Boards.Electrocoin;

/// <summary>
/// The board's meters. Where the machine has no credit cell of its own but the bundle's money profile
/// names one, the credit is read through that profile.
/// </summary>
public static class ElectrocoinMeters
{
    /// <summary>The board's meters, with the money read from the profile's cells where it has them.</summary>
    public static CabinetMeters Create(Machine machine, MoneyProfile? money)
    {
        ArgumentNullException.ThrowIfNull(machine);
        // The profile's cells are used only when it names a credit cell and the machine has none
        // of its own. Otherwise the machine's own meters stand unchanged.
        if (money is null || money.Credit.Count == 0 || machine.Profile.GeorgeCells.CreditLo != 0)
            return new CabinetMeters(machine);
        var reading = CabinetMoney.Prefer(money, machine, machine.WorkRamBase);
        // The reader is built once and called on every read, and only its credit half is passed
        // on.
        return new CabinetMeters(machine, () => reading().Item1);
    }
}
