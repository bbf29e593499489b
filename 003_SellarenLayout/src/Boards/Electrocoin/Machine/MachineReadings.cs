namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>The profile's RAM maps read off a running machine.</summary>
public static class MachineReadings
{
    /// <summary>An audit meter's reading off <paramref name="machine"/>; null where the map has no such meter.</summary>
    public static long? Read(this AuditMeterMap map, Machine machine, int auditBase, int? index)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(machine);
        return AuditMeterMap.ReadCells(machine.ReadMemory, auditBase, index);
    }

    /// <summary>
    /// The credit the game holds, in its own units: one byte at the credit cell, or two where the
    /// profile names a high byte; null where the profile names no credit cell.
    /// </summary>
    public static int? Credit(this GeorgeRamMap cells, Machine machine)
    {
        ArgumentNullException.ThrowIfNull(cells);
        ArgumentNullException.ThrowIfNull(machine);
        if (cells.CreditLo == 0) return null;
        return machine.ReadMemory(cells.CreditLo) | (cells.CreditHi == 0 ? 0 : machine.ReadMemory(cells.CreditHi) << 8);
    }
}
