using Sellaren.Core.Boards.Electrocoin.Harness.Soak;

namespace Sellaren.WinUI;

/// <summary>
/// The DIP verification the developer menu runs on the open Electrocoin machine: separate
/// machines built from its ROM and profile, never the running one, with the report written to
/// the data folder.
/// </summary>
internal static class DipVerificationService
{
    /// <summary>What a run covers: the current settings only, every stake, every percentage, or both sweeps.</summary>
    internal sealed class DipVerifyOptions
    {
        public bool StakeSweep { get; init; }
        public bool PercentSweep { get; init; }
        public bool PercentCheck { get; init; }
        public int Spins { get; init; } = 10_000;
        public double ToleranceFraction { get; init; } = 0.02;
    }

    /// <summary>What the scope with this index, as the dialog lists them, will do.</summary>
    public static string DescribeScope(int scope) => scope switch
    {
        0 => "Checks the stake and percentage the DIP switches are set to now",
        1 => "Inserts a coin at every stake setting and reads back the credit it buys",
        2 => "Soaks every percentage setting and sets its return against the claim",
        _ => "Checks every stake setting, then soaks every percentage setting",
    };

    /// <summary>
    /// Verifies the host's machine: <paramref name="progress"/> hears each step (a negative
    /// percent where none can be given), <paramref name="finished"/> the report's path and its text.
    /// </summary>
    public static async Task RunAsync(EmulatorHost host, DipVerifyOptions options, Action<double, string> progress,
        Action<string, string> finished, CancellationToken ct)
    {
        if ((host as BoardHost)?.Extension is not ElectrocoinCabinet board)
            throw new InvalidOperationException("DIP verification runs on Electrocoin machines only.");
        var rom = host.RomImage.ToArray();
        var config = new DipVerifyConfig
        {
            Soak = new SoakConfig { TargetSpins = options.Spins, RtpTolerancePercent = options.ToleranceFraction * 100 },
            RunStakePhase = options.StakeSweep || options.PercentCheck,
            RunPercentPhase = options.PercentSweep || options.PercentCheck,
            OnlyDipByte = options.PercentCheck ? board.SnapshotDipSwitches().PackedValue : null,
        };
        int threads = Math.Max(1, Environment.ProcessorCount - 1);
        progress(-1, "Building the machines...");
        var result = await Task.Run(() => DipVerifyRunner.VerifyRom(rom, board.Profile, host.RomSha, host.RomName, config, threads,
            step => progress(step.Total > 0 ? 100.0 * step.Completed / step.Total : -1,
                $"{step.Phase}: {step.Detail} ({step.Completed} of {step.Total})"), ct), ct);
        var data = new DipVerifyReportData
        {
            Roms = [result],
            TargetSpins = options.Spins,
            RtpTolerancePercent = config.Soak.RtpTolerancePercent,
            Threads = threads,
        };
        var (report, _) = DipVerifyReport.Write(data, Path.Combine(SellarenStorage.DataDirectory, "dip-verify"),
            DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture));
        progress(100, "Done.");
        finished(report, DipVerifyReport.Text(data));
    }
}
