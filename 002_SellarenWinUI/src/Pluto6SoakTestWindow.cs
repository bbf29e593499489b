/*
 * Runs a soak test on a second machine booted from the host's ROM file and compact flash root,
 * then shows the resulting report. RunAsync reads the game count and builds the machine and a
 * SoakRunner on a thread-pool task. It then formats the runner's result as text. The worker posts
 * progress back through the window's dispatcher queue and polls a cancellation token, which the
 * Stop button and closing the window both cancel. A non-null cancellation source marks a run in
 * progress; the finally block disposes and clears it and re-enables Run.
 */
namespace Sellaren.WinUI;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Core.Boards.Pluto6;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Memory;
using Sellaren.Core.Boards.Pluto6.Reels;
using Sellaren.Core.Boards.Pluto6.Soak;
using Sellaren.Core.Boards.Pluto6.Storage;

/// <summary>Boots a fresh machine, plays it through, and judges the play. It
/// never touches the cabinet the player is watching.</summary>
internal sealed class Pluto6SoakTestWindow : Window
{
    /// <summary>
    /// Used as the box's starting value, and also when the box is empty as a run starts.
    /// </summary>
    private const int DefaultGames = 60;

    private readonly Pluto6Cabinet _host;
    /// <summary>
    /// Limits a run to between 1 and 100,000 games.
    /// </summary>
    private readonly NumberBox _games = new()
    {
        Value = DefaultGames,
        Minimum = 1,
        Maximum = 100000,
        SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        Width = 160,
    };

    private readonly Button _run = new() { Content = "Run soak" };
    private readonly Button _stop = new() { Content = "Stop", IsEnabled = false };
    private readonly ProgressBar _progress = new() { Minimum = 0, Maximum = 1, Value = 0 };
    private readonly TextBlock _state = Pluto6WindowLayout.Caption("Idle.");
    private readonly TextBox _report = new()
    {
        IsReadOnly = true,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.NoWrap,
        FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
        FontSize = 12,
        MinHeight = 300,
        Text = "No run yet.",
    };

    /// <summary>
    /// Non-null only while a run is in progress. RunAsync uses it to refuse a second run at the
    /// same time.
    /// </summary>
    private CancellationTokenSource _cancellation;

    public Pluto6SoakTestWindow(Pluto6Cabinet host)
    {
        _host = host;
        Title = "Soak test";

        ScrollViewer.SetHorizontalScrollBarVisibility(_report, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(_report, ScrollBarVisibility.Auto);
        // Both buttons are wired here in code. Stop only signals the token, and the run ends when
        // the runner next checks it.
        _run.Click += async (_, _) => await RunAsync();
        _stop.Click += (_, _) => _cancellation?.Cancel();

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = "Games",
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (Microsoft.UI.Xaml.Media.SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["TextPrimaryBrush"],
                },
                _games,
                _run,
                _stop,
            },
        };

        Content = Pluto6WindowLayout.Root(Pluto6WindowLayout.Stack(10,
            Pluto6WindowLayout.Title("Soak test"),
            Pluto6WindowLayout.Caption(
                "Boots a separate machine from the same ROM and plays it, trapping the ways it can go wrong. The cabinet you are playing is untouched. A run of 60 games takes a minute or so of real time."),
            actions,
            Pluto6WindowLayout.Stack(6, _progress, _state),
            _report));

        Pluto6WindowLayout.Prepare(this, 820, 700);
        // Closing the window asks a run in progress to stop, through the same token as the Stop
        // button.
        Closed += (_, _) => _cancellation?.Cancel();
    }

    private async Task RunAsync()
    {
        // A second click while a run is active is ignored.
        if (_cancellation is not null)
        {
            return;
        }

        // Without a ROM identity from the host there is nothing to boot, so the method returns
        // before any run state is set.
        if (_host.RomIdentity is not { } identity)
        {
            _state.Text = "There is no machine open to soak.";
            return;
        }

        // Item2 and Item4 of the host's identity supply the ROM file path and the compact flash
        // root for the new machine.
        string romPath = identity.Item2;
        string compactFlashRoot = identity.Item4;
        // An empty NumberBox reports NaN, so the default of 60 is used. Other values are rounded
        // to even at a midpoint, for example 12.5 becomes 12.
        var games = (int)Math.Round(double.IsNaN(_games.Value) ? DefaultGames : _games.Value);
        _cancellation = new CancellationTokenSource();
        _run.IsEnabled = false;
        _stop.IsEnabled = true;
        _progress.Maximum = games;
        _progress.Value = 0;
        _state.Text = "Booting the machine...";
        _report.Text = "Running.";
        CancellationToken token = _cancellation.Token;
        // Captured here on the UI thread so the worker can post progress updates back to it.
        DispatcherQueue queue = DispatcherQueue;
        try
        {
            // The machine is built and played on the thread pool so the window stays responsive.
            // Task.Run also skips the work if the token is already cancelled.
            var report = await Task.Run(() =>
            {
                var machine = new Pluto6Machine(
                    S19Image.Load(romPath),
                    compactFlashRoot,
                    FatFileSystemType.Fat16,
                    true,
                    true,
                    (int?)null,
                    (CabinetPlugs)null,
                    UartAttachment.None,
                    (CabinetDilSwitches)null,
                    UartAttachment.None,
                    (UncataloguedInputLevel?)null,
                    CabinetStrapOverride.None,
                    (int?)null,
                    (CabinetCoinAcceptorIdentity?)null,
                    (CabinetNoteAcceptorIdentity?)null,
                    (bool?)null,
                    (IReadOnlyList<string>)null,
                    (IReadOnlyList<string>)null);
                // Progress is called on the worker thread, so each update is queued to the UI
                // thread instead of touching controls directly.
                var runner = new SoakRunner(machine, (byte?)null, (ReelStripCatalog)null)
                {
                    Progress = (played, requested) => queue.TryEnqueue(() =>
                    {
                        _progress.Value = played;
                        _state.Text = $"Played {played:N0} of {requested:N0} games.";
                    }),
                    CancellationRequested = () => token.IsCancellationRequested,
                };
                return Pluto6SoakReport.Format(runner.Run(games));
            }, token);

            _report.Text = report;
            // The verdict comes from the formatted text: a run counts as passing only if the
            // report contains this exact PASS line.
            _state.Text = report.Contains("RESULT           PASS", StringComparison.Ordinal)
                ? "Finished: every invariant held."
                : "Finished: see the findings below.";
        }
        catch (Exception exception)
        {
            // Any exception lands here, whether from loading the ROM, building or playing the
            // machine, or a cancelled Task.Run. The report then shows the full exception text.
            _report.Text = exception.ToString();
            _state.Text = "The run stopped: " + exception.Message;
        }
        finally
        {
            // Runs on every path, so the source is disposed and cleared and the buttons return to
            // idle even after a failure.
            _cancellation.Dispose();
            _cancellation = null;
            _run.IsEnabled = true;
            _stop.IsEnabled = false;
        }
    }

    private async void OnRun(object sender, RoutedEventArgs e) => await this.RunAsync();

    private void OnStop(object sender, RoutedEventArgs e) => _cancellation?.Cancel();

    private void OnClosed(object sender, WindowEventArgs e) => _cancellation?.Cancel();
}
