using Sellaren.Core.Boards.Electrocoin.Autoplay;
using Sellaren.Core.Soak;

namespace Sellaren.Core.Boards.Electrocoin.Harness.Soak;

/// <summary>
/// Soaks a machine: George plays it in his soak style for the target number of games while the
/// cabinet's meters count what was wagered and won, and the return is judged against the
/// percentage the DIP switches set. A machine that starts no game for <see cref="StallMs"/> of play
/// fails. Written against the machine, so it sits in the Layout project under Core's namespace.
/// </summary>
public static class SoakRunner
{
    /// <summary>Play with no game started after which the soak fails.</summary>
    public const long StallMs = 120_000;

    private const long SliceMs = 20;

    public static SoakResult Run(Machine machine, string romSha, SoakConfig config, Action<SoakProgress>? progress, CancellationToken ct)
        => RunWithWins(machine, romSha, config, progress, ct).Result;

    /// <summary>The soak and the win of each game that won, in pence.</summary>
    internal static (SoakResult Result, IReadOnlyList<long> WinsPence) RunWithWins(
        Machine machine, string romSha, SoakConfig config, Action<SoakProgress>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(config);
        var meters = new CabinetMeters(machine);
        var george = new George(machine, config.Seed) { PlayStyle = GeorgePlayStyle.Soak };
        var wins = new List<long>();
        var failures = new List<string>();
        long driftMin = 0, driftMax = 0;
        long lastGameMs = machine.ElapsedMs;
        long sliceCycles = machine.CpuClockHz * SliceMs / 1000;
        var started = DateTime.UtcNow;
        george.Engage();

        while (meters.GamesPlayed < config.TargetSpins && !ct.IsCancellationRequested)
        {
            long winningsBefore = meters.WinningsTenP;
            machine.Run(sliceCycles);
            george.Tick();
            if (meters.Tick(machine.ElapsedMs))
            {
                lastGameMs = machine.ElapsedMs;
                long won = meters.WinningsTenP - winningsBefore;
                if (won > 0) wins.Add(won * 10);
                long drift = Drift(meters);
                driftMin = Math.Min(driftMin, drift);
                driftMax = Math.Max(driftMax, drift);
                if (progress is not null && meters.GamesPlayed % 200 == 0)
                    progress(Progress(machine, meters, config, driftMin, driftMax, started));
            }
            if (!george.IsEngaged || machine.ElapsedMs - lastGameMs > StallMs)
            {
                failures.Add(meters.GamesPlayed == 0
                    ? $"the machine started no game in {StallMs / 1000} s of play"
                    : $"the machine stopped playing after {meters.GamesPlayed} games");
                break;
            }
        }
        george.Disengage();
        progress?.Invoke(Progress(machine, meters, config, driftMin, driftMax, started));

        double rtp = Rtp(meters);
        bool stuck = meters.GamesPlayed > 0 && meters.WinningsTenP == 0;
        var warnings = new List<string>();
        if (stuck) warnings.Add("the winnings meter never moved");
        if (failures.Count == 0 && Math.Abs(rtp - meters.TargetPercent) > config.RtpTolerancePercent)
            warnings.Add($"the return {rtp:0.00}% is more than {config.RtpTolerancePercent}% from the target {meters.TargetPercent}%");
        var result = new SoakResult
        {
            RomSha = romSha,
            Seed = config.Seed ?? 0,
            Spins = meters.GamesPlayed,
            TargetSpins = config.TargetSpins,
            PriceLabel = machine.ResolveDipSettings().StakeLabel,
            StakePence = meters.StakePence,
            WageredTenP = meters.WageredTenP,
            WinningsTenP = meters.WinningsTenP,
            RtpPercent = rtp,
            TargetPercent = meters.TargetPercent,
            DriftTenP = Drift(meters),
            DriftMinTenP = driftMin,
            DriftMaxTenP = driftMax,
            WinningsStuck = stuck,
            Outcome = failures.Count > 0 ? SoakOutcome.Fail : warnings.Count > 0 ? SoakOutcome.Advisory : SoakOutcome.Pass,
            Failures = failures,
            Warnings = warnings,
        };
        return (result, wins);
    }

    private static double Rtp(CabinetMeters meters) => meters.WageredTenP > 0 ? meters.WinningsTenP * 100.0 / meters.WageredTenP : 0;

    /// <summary>What the target percentage should have paid less what was won, in tens of pence.</summary>
    private static long Drift(CabinetMeters meters) => meters.WageredTenP * meters.TargetPercent / 100 - meters.WinningsTenP;

    private static SoakProgress Progress(Machine machine, CabinetMeters meters, SoakConfig config, long driftMin, long driftMax, DateTime started)
    {
        double elapsed = (DateTime.UtcNow - started).TotalSeconds;
        return new SoakProgress
        {
            Spins = meters.GamesPlayed,
            TargetSpins = config.TargetSpins,
            PriceLabel = machine.ResolveDipSettings().StakeLabel,
            StakePence = meters.StakePence,
            WageredTenP = meters.WageredTenP,
            WinningsTenP = meters.WinningsTenP,
            RtpPercent = Rtp(meters),
            TargetPercent = meters.TargetPercent,
            EtaSeconds = meters.GamesPlayed > 0 ? elapsed / meters.GamesPlayed * (config.TargetSpins - meters.GamesPlayed) : 0,
            DriftTenP = Drift(meters),
            DriftMinTenP = driftMin,
            DriftMaxTenP = driftMax,
        };
    }
}
