using System.Text.Json;
using Sellaren.Cabinet.Boards.Pluto6.Engine;

namespace Sellaren.WinUI.PacDrive;

/// <summary>
/// A PluTo 6 machine's lamps for the PacDrive: each slot reads the named lamp its id spells as
/// settings.json does ("hold1", "nudgeNow"), directly or through the machine's lamp aliases.
/// </summary>
internal sealed class Pluto6PacDriveSource(Pluto6Cabinet cabinet) : IPacDriveLampSource
{
    /// <summary>A dimmed lamp counts as lit from half its brightness.</summary>
    private const double LitLevel = 0.5;

    public ushort? OutputMask(IReadOnlyList<PacDriveLampId> slots)
    {
        if (!cabinet.TryGetEngineSnapshot(out var snapshot)) return null;
        ushort mask = 0;
        for (int i = 0; i < Math.Min(slots.Count, PacDriveOutput.OutputCount); i++)
        {
            if (slots[i] != PacDriveLampId.None && Level(snapshot, JsonNamingPolicy.CamelCase.ConvertName(slots[i].ToString())) >= LitLevel)
                mask |= (ushort)(1 << i);
        }
        return mask;
    }

    private static double Level(Pluto6CabinetSnapshot snapshot, string name)
    {
        if (snapshot.NamedLamps.TryGetValue(name, out double level)) return level;
        return snapshot.LampAliases?.ByAlias.TryGetValue(name, out string? lamp) == true
            && snapshot.NamedLamps.TryGetValue(lamp, out level) ? level : 0;
    }
}
