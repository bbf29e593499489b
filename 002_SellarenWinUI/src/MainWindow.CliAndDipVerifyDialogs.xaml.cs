/*
 * Builds two modal dialogs for the main window entirely in code. The first shows a block of
 * command text that can be selected and copied to the clipboard. The second lets the user pick a
 * verification scope, a spin count and a tolerance, then runs DipVerificationService.RunAsync
 * against _host and shows progress, a result summary and a button that opens the report file. Both
 * dialogs share the class field _dipVerifyCts: each run creates a new source, closing the dialog
 * mid-run cancels it, and dismissing the dialog disposes and clears it. _host.Paused is set true
 * when a run starts and is only reset to false once the dialog has closed.
 */
namespace Sellaren.WinUI
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using Sellaren.WinUI;
    using Microsoft.UI.Windowing;
    using WinRT.Interop;
    using Windows.Graphics;
    using Sellaren.Core;
    using Microsoft.UI.Xaml;
    using Microsoft.UI.Xaml.Media;
    using Microsoft.UI.Xaml.Controls;
    using Microsoft.UI.Dispatching;
    using Sellaren.Layout;

    public sealed partial class MainWindow : Window, ILayoutDesignerHost
    {
        /// <summary>
        /// Shows the command text in a scrollable monospace block and returns once the user presses
        /// Close.
        /// </summary>
        private async Task ShowCliCommandsAsync()
        {
            // Computed once so that the text shown and the text copied by the button are the same
            // string.
            var commands = BuildCliCommandsText();
            var body = new TextBlock
            {
                Text = "Run these in PowerShell from the SELLAREN checkout. "
                     + "The percentage sweep uses every CPU core and writes a "
                     + "coloured HTML matrix (plus JSON/CSV) to sweep-results\\. "
                     + "Use a spin count well above 5000 for a real percentage "
                     + "check (the RTP band only enforces past convergence).",
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.8,
            };
            var cmdBlock = new TextBlock
            {
                Text = commands,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            };
            // The fixed width matches the panel's MinWidth. Horizontal scrolling is disabled, so
            // long commands wrap inside cmdBlock instead of scrolling sideways.
            var scrollViewer = new ScrollViewer
            {
                Content = cmdBlock,
                Width = 660,
                Height = 340,
                Padding = new Microsoft.UI.Xaml.Thickness(10),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Microsoft.UI.Colors.Black) { Opacity = 0.25 },
                BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Microsoft.UI.Colors.Gray) { Opacity = 0.4 },
                BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(4),
            };
            var copyButton = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = "Copy all",
                MinWidth = 96,
            };
            var panel = new StackPanel
            {
                Spacing = 12,
                MinWidth = 660,
                Children = { body, scrollViewer, copyButton },
            };
            var dialog = new ContentDialog
            {
                Title = "Soak / Sweep CLI commands",
                Content = panel,
                CloseButtonText = "Close",
                XamlRoot = RootGrid.XamlRoot,
            };
            // Puts the full text on the clipboard, then shows "Copied" and disables the button for
            // 1200 ms, so it cannot be pressed again until the label is restored.
            copyButton.Click += async (_, _) =>
            {
                var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
                package.SetText(commands);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
                copyButton.Content = "Copied";
                copyButton.IsEnabled = false;
                await Task.Delay(1200);
                copyButton.Content = "Copy all";
                copyButton.IsEnabled = true;
            };
            await dialog.ShowAsync();
        }

        /// <summary>
        /// Without a host there is nothing to pause or verify, so no dialog is shown at all.
        /// </summary>
        private async Task ShowDipVerifyDialogAsync()
        {
            if (_host == null)
            {
                return;
            }

            // Scope of this run. Defaults to the currently selected DIP
            // settings; a wider scope must be picked explicitly, since
            // verifying everything takes a while.
            var heading = new TextBlock
            {
                Text = "Runs the verification on separate emulated machines. "
                     + "The running game, its credits, battery RAM and settings "
                     + "are NOT touched. The cabinet is paused while it runs. "
                     + "Results vary run to run (statistical).",
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.85,
            };

            // The four radio buttons share one group, so exactly one can be checked. ScopeIndex
            // turns the checked one into a number from 0 to 3.
            var scopeCurrent = new RadioButton
            {
                Content = "Current settings (stake + percentage as configured)",
                GroupName = "DipVerifyScope",
                IsChecked = true,
            };
            var scopeStake = new RadioButton
            {
                Content = "All stake settings (fast)",
                GroupName = "DipVerifyScope",
            };
            var scopePercent = new RadioButton
            {
                Content = "All percentage settings (long)",
                GroupName = "DipVerifyScope",
            };
            var scopeEverything = new RadioButton
            {
                Content = "Everything (longest)",
                GroupName = "DipVerifyScope",
            };
            var scopePanel = new StackPanel
            {
                Spacing = 4,
                Children = { scopeCurrent, scopeStake, scopePercent, scopeEverything },
            };

            // Allows 100 to 10,000,000 spins, with 10000 as the default. The spin buttons are
            // hidden, so values are typed in.
            var spinsBox = new NumberBox
            {
                Header = "Spins per percentage cell",
                Value = 10000,
                Minimum = 100,
                Maximum = 10000000,
                SmallChange = 1000,
                LargeChange = 5000,
                Width = 200,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden,
            };
            // The tolerance is entered in percent and divided by 100 when the options are built,
            // so 2.0 becomes 0.02.
            var tolBox = new NumberBox
            {
                Header = "RTP tolerance +/-%",
                Value = 2.0,
                Minimum = 0.5,
                Maximum = 100,
                SmallChange = 0.5,
                LargeChange = 1,
                Width = 160,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden,
            };
            var optionsRow = new StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 12,
                Children = { spinsBox, tolBox },
            };

            var runButton = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = "Run",
                MinWidth = 96,
            };
            // Stays disabled until the result callback supplies a report path.
            var openButton = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = "Open report",
                MinWidth = 96,
                IsEnabled = false,
            };
            var buttonRow = new StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 8,
                Children = { runButton, openButton },
            };

            var progressBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Value = 0,
            };
            var statusText = new TextBlock
            {
                Text = "Idle.",
                FontFamily = new FontFamily("Consolas"),
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            };
            // Stays collapsed until a summary arrives, and is hidden again at the start of each
            // run.
            var resultText = new TextBlock
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed,
                IsTextSelectionEnabled = true,
            };

            var scrollViewer = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Spacing = 8,
                    Children = { statusText, resultText },
                },
                MaxHeight = 320,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };

            var panel = new StackPanel
            {
                Spacing = 12,
                MinWidth = 560,
                Children = { heading, scopePanel, optionsRow, buttonRow, progressBar, scrollViewer },
            };

            var dialog = new ContentDialog
            {
                Title = "DIP Verification",
                Content = panel,
                CloseButtonText = "Close",
                XamlRoot = RootGrid.XamlRoot,
            };

            // These locals are captured by the handlers below. running decides whether Close
            // cancels a run and whether Describe enables Run, and reportPath is read by the Open
            // report handler.
            bool running = false;
            string reportPath = string.Empty;
            // Captured so the callbacks from RunAsync push every UI change through this window's
            // dispatcher queue rather than touching controls directly.
            var dq = this.DispatcherQueue;

            // Refreshed on each scope change so the user sees what the
            // selection will do before pressing Run.
            void Describe()
            {
                int i = ScopeIndex();
                runButton.IsEnabled = !running;
                statusText.Text = DipVerificationService.DescribeScope(i) + ".";
            }

            // Maps the checked button to 1 for stake, 2 for percentage, 3 for everything, and
            // otherwise 0 for current settings.
            int ScopeIndex()
            {
                if (scopeStake.IsChecked == true)
                {
                    return 1;
                }

                if (scopePercent.IsChecked == true)
                {
                    return 2;
                }

                if (scopeEverything.IsChecked == true)
                {
                    return 3;
                }

                return 0;
            }

            scopeCurrent.Checked += (_, _) => Describe();
            scopeStake.Checked += (_, _) => Describe();
            scopePercent.Checked += (_, _) => Describe();
            scopeEverything.Checked += (_, _) => Describe();
            // Called once up front so the status line describes the default scope before any
            // button is clicked.
            Describe();

            // Resets the UI, pauses the host, builds options from the current controls and awaits
            // the run. Run stays disabled until the finally block re-enables it.
            runButton.Click += async (_, _) =>
            {
                running = true;
                reportPath = string.Empty;
                runButton.IsEnabled = false;
                openButton.IsEnabled = false;
                resultText.Visibility = Visibility.Collapsed;
                resultText.Text = string.Empty;
                progressBar.IsIndeterminate = false;
                progressBar.Value = 0;

                // Disposes the previous run's source before replacing it, so each run gets a fresh
                // token that has not been cancelled.
                _dipVerifyCts?.Dispose();
                _dipVerifyCts = new CancellationTokenSource();
                _host.Paused = true;

                // Scope 3 sets both sweeps, and scope 0 sets only PercentCheck. For example, scope
                // 2 gives PercentSweep true and the other two false. A cleared NumberBox holds
                // NaN, and NaN > 0 is false, so the fallbacks of 10000 spins and 2.0% apply. The
                // cast truncates, so 12345.7 spins becomes 12345.
                var options = new DipVerificationService.DipVerifyOptions
                {
                    StakeSweep = (ScopeIndex() == 1) || (ScopeIndex() == 3),
                    PercentSweep = (ScopeIndex() == 2) || (ScopeIndex() == 3),
                    PercentCheck = ScopeIndex() == 0,
                    Spins = (int)(spinsBox.Value > 0 ? spinsBox.Value : 10000),
                    ToleranceFraction = (tolBox.Value > 0 ? tolBox.Value : 2.0) / 100.0,
                };

                try
                {
                    await DipVerificationService.RunAsync(
                        _host,
                        options,
                        (percent, message) =>
                        {
                            // A negative percent switches the bar to indeterminate and leaves its
                            // value unchanged. Otherwise the value is set directly in the 0 to 100
                            // range.
                            dq.TryEnqueue(() =>
                            {
                                progressBar.IsIndeterminate = percent < 0;
                                if (percent >= 0)
                                {
                                    progressBar.Value = percent;
                                }

                                statusText.Text = message;
                            });
                        },
                        (path, summary) =>
                        {
                            // Stores the report path, shows the summary and enables Open report.
                            // This is the only place that enables that button.
                            dq.TryEnqueue(() =>
                            {
                                reportPath = path;
                                resultText.Text = summary;
                                resultText.Visibility = Visibility.Visible;
                                openButton.IsEnabled = true;
                            });
                        },
                        _dipVerifyCts.Token);
                }
                catch (Exception ex)
                {
                    // Any exception from the run ends up here, and its message replaces the status
                    // text.
                    dq.TryEnqueue(() =>
                    {
                        statusText.Text = "Verification failed: " + ex.Message;
                    });
                }
                finally
                {
                    // Cleared whether the run succeeded or failed, so a later Close no longer
                    // requests cancellation.
                    running = false;
                    dq.TryEnqueue(() =>
                    {
                        runButton.IsEnabled = true;
                        progressBar.IsIndeterminate = false;
                    });
                }
            };

            openButton.Click += (_, _) =>
            {
                // Does nothing if no report was produced or the file has since been removed.
                if (string.IsNullOrWhiteSpace(reportPath) || !File.Exists(reportPath))
                {
                    return;
                }

                // Quotes the path so that spaces in it stay part of a single argument, and starts
                // explorer.exe directly rather than through the shell.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{reportPath}\"",
                    UseShellExecute = false,
                });
            };

            // Closing while a run is in progress requests cancellation.
            dialog.Closing += (_, closingArgs) =>
            {
                // Closing an idle dialog needs no cancellation.
                if (!running)
                {
                    return;
                }

                // Any exception from Cancel, such as ObjectDisposedException from a disposed
                // source, is swallowed so that closing always goes ahead.
                try
                {
                    _dipVerifyCts?.Cancel();
                }
                catch
                {
                }
            };
            // Once the dialog is dismissed, the token source is disposed and cleared, and the host
            // is unpaused.
            await dialog.ShowAsync();
            _dipVerifyCts?.Dispose();
            _dipVerifyCts = null;
            _host.Paused = false;
        }
    }
}
