using Sellaren.Core.Boards.Electrocoin;

namespace Sellaren.Cabinet.Boards.Electrocoin;

/// <summary>
/// The player's credit and the accrued bank, each read from this game's own cells and turned into
/// pence. A machine that has none of those cells reports nothing rather than a guess.
/// </summary>
public static class ElectrocoinMoney
{
    /// <summary>The cell's value and the account totals, each in pence, or none where the board has none.</summary>
    public static (int? Credit, int? Bank) Read(Machine machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        return (Credit(machine), Bank(machine));
    }

    // The machine's own held credit where it has one, else the profile's credit cell in its own unit.
    private static int? Credit(Machine machine)
    {
        // A credit the machine holds itself takes precedence over any cell.
        if (machine.OxoCredit is { } held)
            return held;
        var cells = machine.Profile.GeorgeCells;
        // An address of 0 means the profile has no credit cell.
        if (cells.CreditLo == 0)
            return null;
        // A CreditHi of 0 means the credit is one byte. Otherwise the low cell is 0x34 and the
        // high is 0x12, giving 0x1234 = 4660.
        int credit = machine.ReadMemory(cells.CreditLo)
                   | (cells.CreditHi == 0 ? 0 : machine.ReadMemory(cells.CreditHi) << 8);
        if (cells.CreditUnitsPerPenny > 0)
            return credit / cells.CreditUnitsPerPenny;
        // A denominated key: the stake the operator set is what a penny is, and 0 means the board
        // has not worked the stake out yet — read nothing rather than punch every value up.
        int stake = MachineConfig.ParsePence(machine.ResolveDipSettings().StakeLabel);
        return stake > 0 ? credit * stake : null;
    }

    // The accrued balance, in its own unit at the board's cell.
    private static int? Bank(Machine machine)
    {
        var cells = machine.Profile.GeorgeCells;
        if (cells.Bank == 0 || machine.Profile.BankUnitTenP <= 0)
            return null;
        int units = machine.ReadMemory(cells.Bank)
                  | (cells.BankIs16Bit ? machine.ReadMemory((ushort)(cells.Bank + 1)) << 8 : 0);
        // The 16-bit bank is little-endian, with the low byte at Bank. For example, 12 units at a
        // BankUnitTenP of 5 give 12 * 5 * 10 = 600p.
        return units * machine.Profile.BankUnitTenP * 10;
    }
}
