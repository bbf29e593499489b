using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Harness.Soak;
using Sellaren.Core.Soak;

namespace Sellaren.WinUI;

/// <summary>
/// The soak test dialog's running side: a Sniff run plays one machine for the spins asked; an
/// Accurate run plays five seeds and judges their mean RTP. Both run on a copy of the program
/// off the window's thread, with the running machine paused until the dialog closes.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>The seeds an Accurate run averages.</summary>
    private const int AccurateSoakSeeds = 5;

    /// <summary>The seed a reproducible Sniff run plays.</summary>
    private const uint FixedSoakSeed = 1;

    private sealed partial class SoakRunScope
    {
        /// <summary>What the run was started on.</summary>
        internal SoakRunInputs ciy = null!;

        /// <summary>The spins, tolerance and seed the run plays.</summary>
        internal SoakConfig config = null!;
    }

    /// <summary>What a soak run was started on, taken on the window's thread as Run was clicked.</summary>
    private sealed class SoakRunInputs
    {
        internal byte[] rom = null!;
        internal RomProfile profile = null!;
        internal string sha = null!;
        internal byte dipByte;
        internal CancellationToken ct;
        internal SoakTestDialogState cit = null!;
    }

    /// <summary>The soak test dialog's controls and handlers.</summary>
    private sealed class SoakTestDialogState
    {
        public MainWindow owner = null!;
        public RadioButtons modeChoice = null!;
        public NumberBox spinsBox = null!;
        public NumberBox tolBox = null!;
        public CheckBox seedCheck = null!;
        public Button runButton = null!;
        public Button copyButton = null!;
        public ProgressBar progress = null!;
        public TextBlock statusText = null!;
        public TextBlock resultText = null!;
        public bool running;
        public DispatcherQueue dq = null!;
        private CancellationTokenSource? _cts;

        private bool Accurate => modeChoice.SelectedIndex == 1;

        internal void OnModeSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateForMode();

        /// <summary>Accurate plays its seeds at 50,000 spins each and seeds them itself.</summary>
        internal void UpdateForMode()
        {
            spinsBox.Value = Accurate ? 50_000 : 10_000;
            seedCheck.IsEnabled = !Accurate;
        }

        internal void OnLearnMoreClick(object sender, RoutedEventArgs e) => owner.OpenHelp("soak-test");

        internal void OnCopyClick(object sender, RoutedEventArgs e)
        {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(statusText.Text + Environment.NewLine + resultText.Text);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        }

        /// <summary>Closing the dialog stops a run under way.</summary>
        internal void OnDialogClosing(ContentDialog sender, ContentDialogClosingEventArgs args) => _cts?.Cancel();

        /// <summary>Runs, or, while a run is under way, asks it to stop.</summary>
        internal async void OnRunClick(object sender, RoutedEventArgs e)
        {
            if (running)
            {
                _cts?.Cancel();
                runButton.IsEnabled = false;
                statusText.Text = "Stopping...";
                return;
            }

            running = true;
            runButton.Content = "Stop";
            resultText.Visibility = Visibility.Collapsed;
            progress.Value = 0;
            // An emptied box falls back to its starting value.
            int target = double.IsNaN(spinsBox.Value) ? 10_000 : (int)Math.Clamp(spinsBox.Value, 1, 10_000_000);
            double tolerance = double.IsNaN(tolBox.Value) ? 2.0 : tolBox.Value;
            _cts = new CancellationTokenSource();
            var inputs = new SoakRunInputs
            {
                rom = owner._host.RomImage.ToArray(),
                profile = owner.Electrocoin.Profile,
                sha = owner._host.RomSha,
                dipByte = owner.Electrocoin.SnapshotDipSwitches().PackedValue,
                ct = _cts.Token,
                cit = this,
            };
            owner._host.Paused = true;
            try
            {
                if (Accurate)
                {
                    var (result, report) = await Task.Run(() => RunAccurate(inputs, target, tolerance));
                    ShowAccurateRtpResult(statusText, resultText, result, report, inputs.ct.IsCancellationRequested);
                }
                else
                {
                    var scope = new SoakRunScope
                    {
                        ciy = inputs,
                        config = new SoakConfig
                        {
                            TargetSpins = target,
                            RtpTolerancePercent = tolerance,
                            Seed = seedCheck.IsChecked == true ? FixedSoakSeed : null,
                        },
                    };
                    var (result, report) = await Task.Run(scope.Run);
                    ShowSoakResult(statusText, resultText, result, report, inputs.ct.IsCancellationRequested);
                }
            }
            finally
            {
                running = false;
                runButton.Content = "Run";
                runButton.IsEnabled = true;
                _cts.Dispose();
                _cts = null;
            }
        }

        /// <summary>Plays the seeds one after another, and writes them to one report pair.</summary>
        private (AccurateRtpResult Result, string ReportFile) RunAccurate(SoakRunInputs inputs, int target, double tolerance)
        {
            var seeds = new List<SoakResult>();
            for (uint seed = 1; seed <= AccurateSoakSeeds && !inputs.ct.IsCancellationRequested; seed++)
            {
                var config = new SoakConfig { TargetSpins = target, RtpTolerancePercent = tolerance, Seed = seed };
                var machine = BuildSoakMachine(inputs.rom, owner._startupGamePageBRom, inputs.profile, seed, inputs.dipByte);
                long before = seeds.Count * (long)target;
                var label = $"seed {seed} of {AccurateSoakSeeds}";
                var run = SoakRunner.Run(machine, inputs.sha, config, p => dq.TryEnqueue(() =>
                    UpdateAccurateRtpProgress(progress, statusText, new AccurateRtpProgress(
                        before + p.Spins, AccurateSoakSeeds * (long)target, $"{label}, {p.Spins:N0} spins, RTP {p.RtpPercent:0.0}%"))),
                    inputs.ct);
                // A seed Stop cut short is left out: it neither counts nor reads as stalled.
                if (run.Spins == target || !inputs.ct.IsCancellationRequested) seeds.Add(run);
            }
            var result = new AccurateRtpResult
            {
                Seeds = seeds,
                TargetSpins = target,
                TargetPercent = seeds.Count > 0 ? seeds[0].TargetPercent : 0,
                RtpTolerancePercent = tolerance,
            };
            string report = string.Empty;
            try
            {
                var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                report = SoakReport.Write(seeds, Path.Combine(SellarenStorage.DataDirectory, "soak-results"), stamp).Item1;
            }
            catch (IOException)
            {
            }
            return (result, report);
        }
    }
}
