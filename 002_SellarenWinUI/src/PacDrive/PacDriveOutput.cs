/*
 * Maps the sixteen outputs of a PacDrive board to cabinet lamps. A lamp choice is resolved to a
 * LampAddress through the cabinet's LampMap, one slot at a time. ComputeMask then turns each
 * frame's lamp bytes and those resolved slots into a 16-bit output word. DisplayName and
 * SelectableLamps serve the picker, and DefaultSlots gives the starting assignment. NudgeNow and
 * CallAttendant have display names, but Resolve has no case for them, so like None they resolve to
 * null and drive nothing.
 */
using System;
using System.Collections.Generic;
using Sellaren.Core.Boards.Electrocoin;

namespace Sellaren.WinUI.PacDrive;

public static class PacDriveOutput
{
    /// <summary>
    /// This is the width of the ushort that ComputeMask returns, and it caps how many slots that
    /// method reads.
    /// </summary>
    public const int OutputCount = 16;

    /// <summary>
    /// This holds every enum value, None included, in the order Enum.GetValues returns them (sorted
    /// by underlying value).
    /// </summary>
    public static IReadOnlyList<PacDriveLampId> SelectableLamps { get; } =
        (PacDriveLampId[])Enum.GetValues(typeof(PacDriveLampId));

    /// <summary>
    /// Any enum value without a case here is shown by its identifier.
    /// </summary>
    public static string DisplayName(PacDriveLampId id) => id switch
    {
        PacDriveLampId.None => "(nothing)",
        PacDriveLampId.Start => "Start",
        PacDriveLampId.AutoStart => "Auto start",
        PacDriveLampId.Collect => "Collect",
        PacDriveLampId.Cancel => "Cancel",
        PacDriveLampId.BankCollect => "Bank collect",
        PacDriveLampId.Hold1 => "Hold 1",
        PacDriveLampId.Hold2 => "Hold 2",
        PacDriveLampId.Hold3 => "Hold 3",
        PacDriveLampId.NudgesRemaining1 => "Nudges remaining 1",
        PacDriveLampId.NudgesRemaining2 => "Nudges remaining 2",
        PacDriveLampId.NudgesRemaining3 => "Nudges remaining 3",
        PacDriveLampId.InsertCoin => "Insert coin",
        PacDriveLampId.NudgeNow => "Nudge now",
        PacDriveLampId.CallAttendant => "Call attendant",
        _ => id.ToString(),
    };

    /// <summary>The out-of-box assignment: panel order, with the last four outputs left None.</summary>
    public static PacDriveLampId[] DefaultSlots() =>
    [
        PacDriveLampId.Start,
        PacDriveLampId.Collect,
        PacDriveLampId.Hold1,
        PacDriveLampId.Hold2,
        PacDriveLampId.Hold3,
        PacDriveLampId.AutoStart,
        PacDriveLampId.Cancel,
        PacDriveLampId.BankCollect,
        PacDriveLampId.NudgesRemaining1,
        PacDriveLampId.NudgesRemaining2,
        PacDriveLampId.NudgesRemaining3,
        PacDriveLampId.InsertCoin,
        PacDriveLampId.None,
        PacDriveLampId.None,
        PacDriveLampId.None,
        PacDriveLampId.None,
    ];

    /// <summary>The lamp's address on this cabinet, or null where it's unmapped or None.</summary>
    public static LampAddress? Resolve(PacDriveLampId id, LampMap map) => id switch
    {
        PacDriveLampId.Start => map.Start,
        PacDriveLampId.AutoStart => map.Auto,
        PacDriveLampId.Collect => map.Collect,
        PacDriveLampId.Cancel => map.Cancel,
        PacDriveLampId.BankCollect => map.BankCollect,
        PacDriveLampId.Hold1 => map.Hold1,
        PacDriveLampId.Hold2 => map.Hold2,
        PacDriveLampId.Hold3 => map.Hold3,
        PacDriveLampId.NudgesRemaining1 => map.NudgesRemaining1,
        PacDriveLampId.NudgesRemaining2 => map.NudgesRemaining2,
        PacDriveLampId.NudgesRemaining3 => map.NudgesRemaining3,
        PacDriveLampId.InsertCoin => map.InsertCoin,
        _ => null,
    };

    /// <summary>The 16 output bits for a frame, from the lamp bytes behind each slot.</summary>
    public static ushort ComputeMask(ReadOnlySpan<byte> lamps, ReadOnlySpan<LampAddress?> slots)
    {
        // Bit i of the mask drives output i.
        ushort mask = 0;
        // Slots past the sixteenth are ignored, and a shorter span leaves the high bits clear.
        var n = Math.Min(slots.Length, OutputCount);
        for (var i = 0; i < n; i++)
        {
            // A null slot is either unmapped or None, so its output stays off.
            if (slots[i] is not { } lamp)
            {
                continue;
            }

            // The unsigned casts reject a negative port and a port past the end of the span in one
            // test, so a bad address reads as off instead of throwing. For example, slot 2 with
            // Port 3 and Mask 0x04, where lamps[3] is 0x05, sets bit 2 and yields 0x0004.
            if ((uint)lamp.Port < (uint)lamps.Length && (lamps[lamp.Port] & lamp.Mask) != 0)
            {
                // Since i is below 16, the shifted int always fits in the ushort.
                mask |= (ushort)(1 << i);
            }
        }

        return mask;
    }
}
