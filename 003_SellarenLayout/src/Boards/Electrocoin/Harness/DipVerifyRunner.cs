using System.Collections.Concurrent;
using Sellaren.Core.Money;

namespace Sellaren.Core.Boards.Electrocoin.Harness.Soak;

/// <summary>
/// Checks a ROM's DIP plan against the machine itself. Each cost setting (DIP 1 and 2) is given a
/// coin and the credit it buys is read back; each percentage setting (DIP 3 to 5) is soaked and
/// its return set against the claim; the wins the soaks saw are set against the prize ladder the
/// switches select. Written against the machine, so it sits in the Layout project under Core's
/// namespace.
/// </summary>
public static class DipVerifyRunner
{
    private const long SettleMs = 3_000;

    public static DipVerifyRomResult VerifyRom(byte[] rom, RomProfile profile, string sha, string romFile, DipVerifyConfig config,
        int threads, Action<DipVerifyProgress>? progress, CancellationToken ct, byte[]? pageB = null)
    {
        ArgumentNullException.ThrowIfNull(rom);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(config);
        var plan = profile.Dip;
        byte baseDip = config.OnlyDipByte ?? 0;
        Machine Build(byte dip) => new(rom, profile, dip, pageB, config.Soak.Seed is uint seed ? ElectrocoinBoardOptions.Seeded(seed) : null);

        var stakes = new List<DipVerifyStakeResult>();
        if (config.RunStakePhase)
        {
            var costs = config.OnlyDipByte is byte only ? [only & 0x03] : Enumerable.Range(0, Math.Min(4, plan.CostOptions.Count)).ToList();
            foreach (int cost in costs)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Invoke(new DipVerifyProgress("stake", stakes.Count, costs.Count, plan.CostOptions.ElementAtOrDefault(cost) ?? "?"));
                var dip = (byte)((baseDip & ~0x03) | cost);
                stakes.Add(Stake(Build(dip), cost, dip, plan.CostOptions.ElementAtOrDefault(cost) ?? string.Empty));
            }
        }

        var percents = new List<DipVerifyPercentResult>();
        var wins = new ConcurrentBag<long>();
        string? skip = null;
        if (config.RunPercentPhase)
        {
            if (config.OnlyDipByte is null && plan.PercentageIsFixed)
                skip = "the plan's percentage is fixed, so DIP 3 to 5 set nothing";
            else
            {
                var specs = (config.OnlyDipByte is byte only ? [(only >> 2) & 0x07] : Enumerable.Range(0, Math.Min(8, plan.Percentages.Count)))
                    .Where(i => i < plan.Percentages.Count)
                    .Select(i => new DipPercentSpec("DIP3/4/5", i, (byte)((baseDip & ~0x1C) | (i << 2)), plan.Percentages[i]))
                    .ToList();
                var soaks = new DipVerifyPercentResult[specs.Count];
                int done = 0;
                Parallel.For(0, specs.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads), CancellationToken = ct }, i =>
                {
                    var (soak, seen) = SoakRunner.RunWithWins(Build(specs[i].DipByte), sha, config.Soak, null, ct);
                    foreach (var win in seen) wins.Add(win);
                    soaks[i] = new DipVerifyPercentResult(new DipPercentSweep(specs[i], soak), config.Soak.RtpTolerancePercent);
                    progress?.Invoke(new DipVerifyProgress("percent", Interlocked.Increment(ref done), specs.Count, $"{specs[i].TargetPercent}%"));
                });
                percents.AddRange(soaks);
            }
        }

        // The soaks ran at the base byte's prize setting, so only that structure's ladder has wins to judge.
        int soakedPrize = (baseDip >> 5) & 0x03;
        var prizes = Enumerable.Range(0, Math.Min(4, plan.PrizeLadders.Count))
            .Select(i => DipVerifyPrizeResult.Judge(i, plan.PrizeLadders[i], i == soakedPrize ? [.. wins] : []))
            .ToList();

        return new DipVerifyRomResult
        {
            RomSha = sha,
            RomFile = romFile,
            Stakes = stakes,
            Percents = percents,
            Prizes = prizes,
            PayoutOffLabel = plan.PayoutOff,
            PayoutOnLabel = plan.PayoutOn,
            SkipReason = skip,
        };
    }

    /// <summary>A coin into the machine set to one cost, and the credits it bought; -1 where the credit never moved.</summary>
    private static DipVerifyStakeResult Stake(Machine machine, int cost, byte dip, string label)
    {
        var cells = machine.Profile.GeorgeCells;
        var coin = Enum.GetValues<CoinDenomination>().Distinct().Where(c => machine.Profile.Coins.For(c) is not null)
            .OrderByDescending(CoinDenominations.Pence).Select(c => (CoinDenomination?)c).FirstOrDefault();
        RunFor(machine, SettleMs);
        int? before = cells.Credit(machine);
        int inserted = coin is { } c && machine.InsertCoin(c) ? CoinDenominations.Pence(c) : 0;
        RunFor(machine, SettleMs);
        int? after = cells.Credit(machine);
        if (inserted == 0 || before is null || after is null || after == before)
            return new DipVerifyStakeResult(cost, dip, label, inserted, -1);
        int delta = after.Value - before.Value;
        int price = Math.Max(1, MachineConfig.ParsePence(label));
        int credits = cells.CreditUnitsPerPenny > 0 ? delta / cells.CreditUnitsPerPenny / price : delta;
        return new DipVerifyStakeResult(cost, dip, label, inserted, credits);
    }

    private static void RunFor(Machine machine, long ms) => machine.Run(machine.CpuClockHz * ms / 1000);
}
