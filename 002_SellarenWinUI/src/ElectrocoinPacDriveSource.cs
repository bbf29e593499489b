using Sellaren.Core.Boards.Electrocoin;
using Sellaren.WinUI.PacDrive;

namespace Sellaren.WinUI;

/// <summary>An Electrocoin machine's lamps for the PacDrive board, found through the profile's lamp map.</summary>
internal sealed class ElectrocoinPacDriveSource(ElectrocoinCabinet cabinet) : IPacDriveLampSource
{
    public ushort? OutputMask(IReadOnlyList<PacDriveLampId> slots)
    {
        if (!cabinet.Host.TryCaptureSnapshot(out var frame)) return null;
        LampMap map = cabinet.Lamps;
        LampAddress?[] addresses = [.. slots.Select(slot => PacDriveOutput.Resolve(slot, map))];
        return PacDriveOutput.ComputeMask(frame.Lamps, addresses);
    }
}
