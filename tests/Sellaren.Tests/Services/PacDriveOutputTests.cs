/*
 * Checks how lamp bytes become a 16-bit output mask. Each output slot names a lamp id, Resolve
 * turns that id into a byte-and-bit address through a LampMap or into null, and ComputeMask sets a
 * slot's bit when the lamp bit at that address is on.
 */
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.WinUI.PacDrive;
using Xunit;

namespace Sellaren.Tests.Services;

public class PacDriveOutputTests
{
    [Fact]
    public void EachSlotLightsItsOutputFromTheLampItsIdNames()
    {
        var map = new LampMap
        {
            Start = new LampAddress(0, 0), Collect = new LampAddress(0, 3), Hold1 = new LampAddress(1, 1),
            Hold2 = new LampAddress(1, 2), Hold3 = new LampAddress(1, 4), Auto = new LampAddress(2, 7),
            NudgesRemaining1 = new LampAddress(2, 0), NudgesRemaining2 = new LampAddress(2, 1), NudgesRemaining3 = new LampAddress(2, 2),
            Cancel = null, BankCollect = new LampAddress(9, 0),
        };
        PacDriveLampId[] slots = PacDriveOutput.DefaultSlots();
        // Slot 15 is moved to Hold 3, so Hold 3 now drives bit 15 of the mask.
        slots[15] = PacDriveLampId.Hold3;
        // Start and Hold 1 lit; Collect and Hold 3 dark; the bank-collect lamp lies past the lamp bytes.
        byte[] lamps = [0b0000_0001, 0b0000_0010, 0b0000_0000];

        ushort mask = PacDriveOutput.ComputeMask(lamps, slots.Select(id => PacDriveOutput.Resolve(id, map)).ToArray());

        Assert.Equal(0b0000_0000_0000_0101, mask);
        // Lighting Hold 3 at byte 1, bit 4 raises bit 15 and also bit 4, so one of the default
        // slots names Hold 3 as well.
        lamps[1] |= 0b0001_0000;
        Assert.Equal(0b1000_0000_0001_0101, PacDriveOutput.ComputeMask(lamps, slots.Select(id => PacDriveOutput.Resolve(id, map)).ToArray()));
        // A lamp the map leaves null resolves to null, and so does NudgeNow with this map.
        Assert.Null(PacDriveOutput.Resolve(PacDriveLampId.Cancel, map));
        Assert.Null(PacDriveOutput.Resolve(PacDriveLampId.NudgeNow, map));
    }
}
