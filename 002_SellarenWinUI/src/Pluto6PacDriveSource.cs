using System.Text;
using Sellaren.WinUI.PacDrive;

namespace Sellaren.WinUI;

/// <summary>
/// A Pluto 6 machine's lamps for the PacDrive board: the board's named lamps, each slot lit by
/// the lamp named as the slot is, in the machine's own words ("hold-1", "bank-collect").
/// </summary>
internal sealed class Pluto6PacDriveSource(Pluto6Cabinet cabinet) : IPacDriveLampSource
{
    public ushort? OutputMask(IReadOnlyList<PacDriveLampId> slots)
    {
        var host = cabinet.Host;
        if (!host.TryCaptureSnapshot(out var frame)) return null;
        var lamps = host.Platform.NamedLampsFor(frame, cabinet.ActiveBoard);
        ushort mask = 0;
        for (var i = 0; i < slots.Count && i < PacDriveOutput.OutputCount; i++)
        {
            if (slots[i] != PacDriveLampId.None && lamps.TryGetValue(LampName(slots[i]), out var level) && level > 0)
            {
                mask |= (ushort)(1 << i);
            }
        }
        return mask;
    }

    /// <summary>The machine's name for a lamp: "NudgesRemaining1" is "nudges-remaining-1".</summary>
    private static string LampName(PacDriveLampId lamp)
    {
        var name = lamp.ToString();
        var text = new StringBuilder(name.Length + 4);
        for (var i = 0; i < name.Length; i++)
        {
            var starts = char.IsUpper(name[i]) || (char.IsDigit(name[i]) && !char.IsDigit(name[i - 1]));
            if (i > 0 && starts) text.Append('-');
            text.Append(char.ToLowerInvariant(name[i]));
        }
        return text.ToString();
    }
}
