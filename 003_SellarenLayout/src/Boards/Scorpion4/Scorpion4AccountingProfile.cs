using System.Collections.Generic;
using System.Linq;
using Sellaren.Core.Boards.Scorpion4;

namespace Sellaren.Layout.Boards.Scorpion4;

/// <summary>
/// The four RAM cells the Scorpion 4 watches to make the credit counter, with the disc's own
/// accounting map for each round.
/// </summary>
public sealed record Scorpion4AccountingProfile
{
    /// <summary>
    /// The player's credit: <see cref="ScorpionSlotGames.CreditCells"/>. The GiU writes it in base 20, one
    /// banked unit per decade, the 1p bank at counts 0–19, the 20p bank at 20–39, 50p at 40–59, £1 and up
    /// ≥60.
    /// </summary>
    public IReadOnlyList<Scorpion4RamCellProfile> Credit { get; init; }

    /// <summary>
    /// Accumulated stake: <see cref="ScorpionSlotGames.WageredCells"/>. Written in 20-nibble banks, a decade in
    /// the low nibble and a round credit in the high one.
    /// </summary>
    public required IReadOnlyList<Scorpion4RamCellProfile> Wagered { get; init; }

    /// <summary>
    /// Total win: <see cref="ScorpionSlotGames.WonCells"/>. The GiU accumulates through the shared add routine
    /// at <c>0x0A7EB4</c>.
    /// </summary>
    public required IReadOnlyList<Scorpion4RamCellProfile> Won { get; init; }

    /// <summary>
    /// The "percent of won" value the GiU derives before every round and re-applies over every win: the 64-bit
    /// word at <c>0xFFC8F4</c>. Blank if this build writes elsewhere.
    /// </summary>
    public Scorpion4RamCellProfile? GamePercent { get; init; }

    /// <summary>The core accounting map.</summary>
    public Sellaren.Core.Boards.Scorpion4.Scorpion4AccountingMap ToMap() => new()
    {
        Credit = Credit?.Select(c => c.ToCell()).ToArray() ?? [],
        Wagered = Wagered.Select(c => c.ToCell()).ToArray(),
        Won = Won.Select(c => c.ToCell()).ToArray(),
        GamePercent = GamePercent?.ToCell(),
    };
}
