using Sellaren.Core.Boards.Electrocoin;

namespace Sellaren.WinUI.PacDrive;

/// <summary>
/// An Electrocoin machine's lamps for the PacDrive: each slot's lamp found in the machine's lamp
/// map and read from the lamp bytes of the last frame the machine showed.
/// </summary>
internal sealed class ElectrocoinPacDriveSource(ElectrocoinCabinet cabinet) : IPacDriveLampSource
{
    public ushort? OutputMask(IReadOnlyList<PacDriveLampId> slots)
    {
        if (!cabinet.Host.TryCaptureSnapshot(out var frame)) return null;
        LampMap map = cabinet.Lamps;
        LampAddress?[] addresses = slots.Select(id => PacDriveOutput.Resolve(id, map)).ToArray();
        return PacDriveOutput.ComputeMask(frame.Snapshot.Lamps, addresses);
    }
}
