/*
 * Lamp identifiers numbered 1 through 14; None is 0, so a default-initialized value names no lamp.
 */
namespace Sellaren.WinUI.PacDrive;

public enum PacDriveLampId
{
    None = 0,
    Start = 1,
    AutoStart = 2,
    Collect = 3,
    Cancel = 4,
    BankCollect = 5,
    Hold1 = 6,
    Hold2 = 7,
    Hold3 = 8,
    NudgesRemaining1 = 9,
    NudgesRemaining2 = 10,
    NudgesRemaining3 = 11,
    InsertCoin = 12,
    NudgeNow = 13,
    CallAttendant = 14
}
