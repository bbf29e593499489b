using Sellaren.Core.Boards.Electrocoin.Autoplay;
using Sellaren.Core.WinPlan;

namespace Sellaren.Core.Boards.Electrocoin.Harness.WinPlan
{
    /// <summary>
    /// Reads a game's win plan by watching it played: George plays the machine for a while and the
    /// wins the bank takes are its prizes. Written against the machine, so it sits in the Layout
    /// project under Core's namespace.
    /// </summary>
    public static class WinPlanGeorgeProbe
    {
        public static WinPlanReport Observe(byte[] rom, RomProfile profile, long settleMs, long playMs, byte[]? pageB)
        {
            ArgumentNullException.ThrowIfNull(rom);
            ArgumentNullException.ThrowIfNull(profile);
            var machine = new Machine(rom, profile, null, pageB, null);
            var meters = new CabinetMeters(machine);
            machine.Run(machine.CpuClockHz * settleMs / 1000);
            var george = new George(machine);
            george.Engage();
            var seen = new SortedSet<int>();
            long until = machine.ElapsedMs + playMs;
            while (machine.ElapsedMs < until && george.IsEngaged)
            {
                long before = meters.WinningsTenP;
                machine.Run(machine.CpuClockHz / 50);
                george.Tick();
                if (meters.Tick(machine.ElapsedMs) && meters.WinningsTenP > before && (meters.WinningsTenP - before) % 10 == 0)
                    seen.Add((int)((meters.WinningsTenP - before) / 10));
            }
            george.Disengage();
            return seen.Count == 0
                ? new WinPlanReport { Notes = $"No win was seen in {playMs / 1000} s of play, so the plan could not be read from it." }
                : new WinPlanReport
                {
                    Decoded = true,
                    Format = "observed in play",
                    WinSymbolCount = seen.Count,
                    Ladders = [[.. seen.Reverse()]],
                    Notes = $"{seen.Count} prize(s) were seen in {playMs / 1000} s of play; a prize not won in that time is missing.",
                };
        }
    }
}

namespace Sellaren.Core.Boards.Electrocoin
{
    /// <summary>
    /// Measures the price of play each cost setting (DIP 1 and 2) charges, from the price cell the
    /// profile names, after the machine has settled at that setting. Written against the machine,
    /// so it sits in the Layout project under Core's namespace.
    /// </summary>
    public static class PriceOfPlayProbe
    {
        /// <summary>The price, in pence, of each of the four cost settings; null where it could not be read.</summary>
        public static IReadOnlyList<int?> Measure(byte[] rom, RomProfile profile, long settleMs, byte[]? pageB)
        {
            ArgumentNullException.ThrowIfNull(rom);
            ArgumentNullException.ThrowIfNull(profile);
            var prices = new int?[4];
            if (profile.PriceCreditCell is not int cell) return prices;
            for (int cost = 0; cost < 4; cost++)
            {
                var machine = new Machine(rom, profile, (byte)cost, pageB, null);
                machine.Run(machine.CpuClockHz * settleMs / 1000);
                byte price = machine.ReadMemory((ushort)cell);
                prices[cost] = price > 0 ? price : null;
            }
            return prices;
        }
    }
}
