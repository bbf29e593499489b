// Stand-in: reading a game's win plan - its prize ladders and percentage table - straight out of
// the ROM's code is ROM analysis this project does not rebuild. This analyser reads nothing and
// says so; the cabinet then watches the game played instead (WinPlanGeorgeProbe).
using Sellaren.Core.WinPlan;

namespace Sellaren.Core.Boards.Electrocoin.Harness.WinPlan;

/// <summary>Reads a win plan out of a ROM.</summary>
public static class WinPlanAnalyzer
{
    public static WinPlanReport Analyze(byte[] rom, RomProfile profile)
    {
        ArgumentNullException.ThrowIfNull(rom);
        ArgumentNullException.ThrowIfNull(profile);
        return new WinPlanReport { Notes = "This build reads no win plan out of a ROM's code." };
    }

    /// <summary>The RAM cells in the DIP region the ROM's code reads; none are traced.</summary>
    public static IReadOnlyList<ushort> DipRegionCellsRead(byte[] rom)
    {
        ArgumentNullException.ThrowIfNull(rom);
        return [];
    }
}
