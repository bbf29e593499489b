/*
 * Turns an MFME tab number into the opto index window of a reel. The tab picks a fixed (Enter,
 * Leave) pair, and both ends then move forward by PhaseShift on a circle of Turn steps. Windows
 * builds one such window per reel from the records that FollowsTab accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sellaren.Core.Boards.Mpu4;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu4;

/// <summary>The MFME tab writer and the opto-alignment register occupy a three-step offset.</summary>
public static class Mpu4OptoTabs
{
    public const int PhaseShift = 3;
    public const int BoardTerm = 0x2;

    private static readonly (int Enter, int Leave)[] MfmeWindows =
    [
        (92, 4), (4, 12), (92, 3), (93, 2), (95, 1), (0, 5), (94, 2),
    ];

    private const int Turn = 96;

    /// <summary>
    /// The unsigned cast sends negative tabs, like tabs above 6, to entry 0.
    /// </summary>
    public static (int Enter, int Leave) MfmeWindow(int tab) =>
        MfmeWindows[(uint)tab < 7 ? tab : 0];

    public static (int Enter, int Leave) Window(int tab)
    {
        var (enter, leave) = MfmeWindow(tab);
        // Tab 1 gives (4, 12), then (7, 15); tab 4 gives (95, 1), then (2, 4), because 98 wraps to
        // 2.
        return ((enter + PhaseShift) % Turn, (leave + PhaseShift) % Turn);
    }

    public static bool FollowsTab(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return record.Type == 3 && record.Int(60, 0) == 0;
    }

    /// <param name="records">Every record of the archive; only those following a tab are read.</param>
    public static IReadOnlyList<Mpu4ReelIndexWindow> Windows(
        IEnumerable<FmlRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        List<Mpu4ReelIndexWindow> windows = [];
        foreach (var record in records.Where(FollowsTab))
        {
            var reel = (int)record.Int(5, 0);
            // Negative reels are skipped, and the first record for a reel wins over later
            // duplicates.
            if (reel < 0 || windows.Any(w => w.Reel == reel)) continue;
            var (enter, leave) = Window((int)record.SpecificInt(1, 0));
            windows.Add(new Mpu4ReelIndexWindow(reel, enter, leave));
        }
        return windows.OrderBy(w => w.Reel).ToList();
    }
}
