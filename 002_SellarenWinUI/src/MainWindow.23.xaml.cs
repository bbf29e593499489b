using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Cabinet;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Harness.Soak;
using Sellaren.Core.Devices;
using Sellaren.Layout;
using Sellaren.WinUI.Rendering;
namespace Sellaren.WinUI;
public sealed partial class MainWindow
{
    /// <summary>
    /// Shows the survey report read-only in a monospaced box. The copy button puts the same
    /// formatted string on the clipboard, so what is copied always matches what is shown.
    /// </summary>
    private async Task ShowTouchSurveyReportAsync(VideoSurveyReport report)
    {
        string text = VideoSurvey.Format(report);
        // NoWrap lets long lines run past the edge so columns stay aligned; the scroller's
        // horizontal bar is what makes them reachable.
        var textbox = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = MonoFont,
            FontSize = ScaleFontSize(12),
            MinWidth = ScaleMetric(620),
            MinHeight = ScaleMetric(360),
            Text = text,
        };
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = textbox,
        };
        var copyButton = new Button { Content = "Copy all" };
        copyButton.Click += async (_, _) =>
        {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(text);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            // For 1200 ms the button reads "Copied" and is disabled, so repeated clicks cannot
            // stack extra delays; afterwards it returns to its normal state.
            copyButton.Content = "Copied";
            copyButton.IsEnabled = false;
            await Task.Delay(1200);
            copyButton.Content = "Copy all";
            copyButton.IsEnabled = true;
        };
        var dialog = new ContentDialog
        {
            XamlRoot = this.Content.XamlRoot,
            Title = F("touch_survey_result_title"),
            CloseButtonText = F("touch_survey_done"),
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    scroller,
                    copyButton,
                },
            },
            DefaultButton = ContentDialogButton.Close,
        };
        await dialog.ShowAsync();
    }
    /// <summary>
    /// Runs a DIP verification on a copy of the loaded ROM while the emulator is paused. The Run
    /// button becomes Cancel while a run is in progress.
    /// </summary>
    private async Task ShowDipVerifyDialogAsync()
    {
        var scopeCurrent = new RadioButton
        {
            Content = F("dipverify_scope_current"),
            GroupName = "DipVerifyScope",
            IsChecked = true,
        };
        var scopeStake = new RadioButton
        {
            Content = F("dipverify_scope_stake"),
            GroupName = "DipVerifyScope",
        };
        var scopePercent = new RadioButton
        {
            Content = F("dipverify_scope_percent"),
            GroupName = "DipVerifyScope",
        };
        var scopeEverything = new RadioButton
        {
            Content = F("dipverify_scope_everything"),
            GroupName = "DipVerifyScope",
        };
        var spinsBox = new NumberBox
        {
            Header = F("dipverify_target_spins"),
            Value = 5000,
            Minimum = 100,
            Maximum = 10000000,
            SmallChange = 1000,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        };
        var tolBox = new NumberBox
        {
            Header = F("dipverify_rtp_tolerance"),
            Value = 2.0,
            Minimum = 0.5,
            Maximum = 20,
            SmallChange = 0.5,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 180,
        };
        // The spin count is hidden only when the stake-only scope is chosen, because that scope
        // switches the percent phase off.
        void setSpinsVisibility()
        {
            var needsPhaseOne = scopeCurrent.IsChecked == true || scopePercent.IsChecked == true || scopeEverything.IsChecked == true;
            spinsBox.Visibility = needsPhaseOne ? Visibility.Visible : Visibility.Collapsed;
        }
        scopeCurrent.Checked += (_, _) => setSpinsVisibility();
        scopeStake.Checked += (_, _) => setSpinsVisibility();
        scopePercent.Checked += (_, _) => setSpinsVisibility();
        scopeEverything.Checked += (_, _) => setSpinsVisibility();

        // Inputs are locked during a run so the settings read at start keep matching what is
        // running.
        void SetScopeControlsEnabled(bool enabled)
        {
            scopeCurrent.IsEnabled = enabled;
            scopeStake.IsEnabled = enabled;
            scopePercent.IsEnabled = enabled;
            scopeEverything.IsEnabled = enabled;
            spinsBox.IsEnabled = enabled;
            tolBox.IsEnabled = enabled;
        }

        var runButton = new Button { Content = "Run", HorizontalAlignment = HorizontalAlignment.Right };
        var statusText = new TextBlock { Text = string.Empty, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        var openButton = new Button { Content = F("dipverify_open_report"), IsEnabled = false };
        var resultText = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var progress = new ProgressBar { IsIndeterminate = false, Visibility = Visibility.Visible };
        // The progress callback runs off the UI thread, so status text goes through this queue.
        var dq = DispatcherQueue;

        var dialog = new ContentDialog
        {
            XamlRoot = this.Content.XamlRoot,
            Title = F("dipverify_run"),
            CloseButtonText = F("touch_survey_done"),
            Content = new StackPanel
            {
                Width = ScaleMetric(440),
                Spacing = 10,
                Children =
                {
                    scopeCurrent,
                    scopeStake,
                    scopePercent,
                    scopeEverything,
                    spinsBox,
                    tolBox,
                },
            },
            DefaultButton = ContentDialogButton.Close,
            SecondaryButtonText = F("dipverify_cancel"),
        };

        var running = false;
        string? reportPath = null;

        runButton.Click += async (_, _) =>
        {
            // A second click while running only requests cancel. The button stays disabled until
            // the finally block re-enables it.
            if (running)
            {
                // Currently running -> this is a Cancel request.
                _dipVerifyCts?.Cancel();
                runButton.IsEnabled = false;
                statusText.Text = "Stopping...";
                return;
            }

            running = true;
            runButton.Content = "Cancel";
            openButton.IsEnabled = false;
            // Scope group is locked for the whole run.
            SetScopeControlsEnabled(false);
            resultText.Visibility = Visibility.Collapsed;
            progress.IsIndeterminate = true;

            // Both values are bounded here as well as in the boxes. A tolerance of 0.2 becomes
            // 0.5, and an emptied tolerance box (NaN) falls back to 2.0.
            int target = (int)Math.Clamp(spinsBox.Value, 100, 10_000_000);
            double rtpTolerance = double.IsNaN(tolBox.Value) ? 2.0 : Math.Max(0.5, tolBox.Value);

            SoakConfig soakConfig = new SoakConfig
            {
                TargetSpins = target,
                RtpTolerancePercent = rtpTolerance,
                Seed = null,
            };
            DipVerifyConfig config;
            // Current tests only the packed byte now on the switches. Stake turns the percent
            // phase off, Percent turns the stake phase off, and Everything keeps both phases.
            if (scopeCurrent.IsChecked == true)
            {
                var dips = Electrocoin.SnapshotDipSwitches();
                config = new DipVerifyConfig { Soak = soakConfig, OnlyDipByte = dips.PackedValue };
            }
            else if (scopeStake.IsChecked == true)
            {
                config = new DipVerifyConfig { Soak = soakConfig, RunPercentPhase = false };
            }
            else if (scopePercent.IsChecked == true)
            {
                config = new DipVerifyConfig { Soak = soakConfig, RunStakePhase = false };
            }
            else
            {
                config = new DipVerifyConfig { Soak = soakConfig };
            }

            // Snapshot everything we need before pausing the emulator.
            byte[] romSnapshot = _host.RomImage.ToArray();
            string sha = _host.RomSha;
            var profile = Electrocoin.Profile;
            string romFile = _host.RomName;
            // Leaves two cores free but always uses at least one thread: 8 cores give 6 threads,
            // and 2 cores give 1.
            int threads = Math.Max(1, Environment.ProcessorCount - 2);

            // Pause the emulator for the duration of the run.
            _host.Paused = true;

            // A cancelled token stays cancelled, so every run gets a new source and the old one is
            // disposed first.
            _dipVerifyCts?.Dispose();
            _dipVerifyCts = new CancellationTokenSource();
            var ct = _dipVerifyCts.Token;

            DipVerifyRomResult? result = null;
            try
            {
                // Task.Run gets CancellationToken.None, so cancellation reaches the runner only
                // through ct. It surfaces as the OperationCanceledException caught below.
                result = await Task.Run(() => DipVerifyRunner.VerifyRom(
                    romSnapshot,
                    profile,
                    sha,
                    romFile,
                    config,
                    threads,
                    p => dq.TryEnqueue(() =>
                    {
                        statusText.Text = $"{p.Phase} {p.Completed}/{p.Total}: {p.Detail}";
                    }),
                    ct,
                    _startupGamePageBRom),
                    System.Threading.CancellationToken.None);

                string reportDir = Path.Combine(SellarenStorage.DataDirectory, "dipverify-results");
                // Invariant culture keeps the file stamp in ASCII digits, whatever the UI culture
                // is.
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                try
                {
                    // Item1 of the returned pair is the report path used by the open button.
                    reportPath = DipVerifyReport.Write(new DipVerifyReportData
                    {
                        Roms = new[] { result },
                        TargetSpins = target,
                        RtpTolerancePercent = rtpTolerance,
                        Seed = null,
                        Threads = threads,
                        SkippedRoms = Array.Empty<string>(),
                    }, reportDir, stamp).Item1;
                }
                catch (IOException)
                {
                    // No report on disk; the summary is still shown.
                }
            }
            catch (OperationCanceledException)
            {
                // On cancel, result stays null, so no summary is shown and this status remains.
                statusText.Text = "Cancelled.";
            }
            finally
            {
                // Always resume, even if the run threw or was cancelled.
                _host.Paused = false;
                // running is cleared only here, so the button cannot switch back to Run before the
                // worker has returned.
                running = false;
                runButton.Content = "Run";
                runButton.IsEnabled = true;
                SetScopeControlsEnabled(true);
                progress.IsIndeterminate = false;
            }

            if (result is not null)
            {
                // Render in-dialog summary.
                resultText.Text = BuildDipVerifySummary(result, reportPath);
                resultText.Visibility = Visibility.Visible;
                // Open is enabled only when a report path is set.
                openButton.IsEnabled = !string.IsNullOrEmpty(reportPath);
            }
        };

        openButton.Click += (_, _) =>
        {
            if (!string.IsNullOrEmpty(reportPath))
            {
                RevealInExplorer(reportPath);
            }
        };

        // If a run is in flight when the user dismisses the dialog
        // (ESC, backdrop click, or the close button), cancel it.
        dialog.Closing += (_, args) =>
        {
            if (running)
            {
                // Closing is not held open; the click handler's finally block still resumes the
                // emulator after the dialog has gone.
                _dipVerifyCts?.Cancel();
            }
        };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 12,
        };
        buttonRow.Children.Add(runButton);
        buttonRow.Children.Add(openButton);
        buttonRow.Children.Add(statusText);

        // This cast relies on the Content built above being a StackPanel. These rows are appended
        // after the scope controls, so they sit below them.
        var stack = (StackPanel)dialog.Content;
        stack.Children.Add(progress);
        stack.Children.Add(buttonRow);
        stack.Children.Add(resultText);

        await dialog.ShowAsync();
    }
}
