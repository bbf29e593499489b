using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Cabinet.Punters;
using Sellaren.Core.Boards;
using Sellaren.Core.Punters;
using Sellaren.Layout;
using Windows.Graphics;

namespace Sellaren.WinUI;

/// <summary>
/// The Punters floor: every bundle found in the layouts folder seated on a
/// machine of the same name, set playing by automatic punters. Each layout is
/// read and seated when the floor is built, so every row shows at once whether
/// its machine can be played and, if not, why.
/// </summary>
internal sealed partial class PuntersWindow : Window
{
    private readonly List<BundleInfo> _bundles;
    private readonly PuntersFloor _floor;
    private readonly Func<Handover, HandoverResult> _onPlayThis;
    private readonly ObservableCollection<FloorMachineRow> _rows = new();
    private readonly DispatcherTimer _refreshTimer;
    private bool _started;

    /// <summary>Each layout on the floor, with the BatteryPath it plays on (null when none is known).</summary>
    internal sealed record BundleInfo(string BundlePath, string? BatteryPath, FloorSeat Seat);

    /// <summary>
    /// What is handed to the window that picks up a machine: the layout to play, the battery it plays on,
    /// and - when the machine can be carried over live - the board this floor owns, so the window can run
    /// it rather than open a second copy of it.
    /// </summary>
    internal sealed record Handover(string BundlePath, string BatteryPath, IBoard? LiveBoard);

    /// <summary>What the device window did with a handed-over machine: whether it played it, and the battery it let go.</summary>
    internal sealed record HandoverResult(bool Swapped, string? ReleasedBatteryPath);

    /// <summary>
    /// The floor, without the window: every machine the layouts folder holds, matched to its battery, and
    /// the floor that plays them.
    /// </summary>
    internal static (List<BundleInfo> Bundles, PuntersFloor Floor) BuildFloor()
    {
        // This one config object goes to every seat and to the floor.
        PuntersConfig config = new()
        {
            // No punters and no speed yet; both are set when the floor is started.
            ActivePunters = 0,
            SpeedMultiplier = 0,
        };
        List<BundleInfo> bundles = DiscoverBundles(config);
        PuntersFloor floor = new(bundles.Select(b => b.Seat), config);
        return (bundles, floor);
    }

    /// <summary>The machines on the floor: every bundle in the layouts folder, seated on the game its battery names.</summary>
    private static List<BundleInfo> DiscoverBundles(PuntersConfig config)
    {
        List<BundleInfo> found = new();
        string? folder = LayoutsLocation.Resolve();
        if (folder == null || !Directory.Exists(folder))
        {
            return found;
        }

        // Bundles seat by name, so two in different folders with one name need a name that splits them.
        HashSet<string> seatNames = new(StringComparer.Ordinal);
        // Ordered ignoring case, so the same duplicate keeps the short name on every run, whatever
        // order the file system lists them in.
        foreach (string path in BundleExtensions.EnumerateBundleFiles(folder).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            string name = Path.GetFileNameWithoutExtension(path);
            // With two files both named Reels, the first in this order seats as "Reels" and the
            // second as its full file name, extension included.
            if (!seatNames.Add(name))
            {
                name = Path.GetFileName(path); // full file name, extension included
                seatNames.Add(name);
            }

            LayoutBundle bundle;
            try
            {
                bundle = LayoutBundleReader.ReadFile(path);
            }
            catch (Exception ex)
            {
                // An unreadable bundle still gets a row, with no battery, so it can show why it is
                // not seated; its name stays reserved.
                found.Add(new BundleInfo(path, null, FloorSeats.Unreadable(name, ex)));
                continue;
            }

            // The bundle decides which battery it plays.
            string? battery = VariantBattery.PathFor(bundle, path);
            found.Add(new BundleInfo(path, battery, FloorSeats.ForBundle(name, bundle, battery, config)));
        }
        return found;
    }

    internal PuntersWindow(List<BundleInfo> bundles, PuntersFloor floor, Func<Handover, HandoverResult> onPlayThis)
    {
        _bundles = bundles;
        _floor = floor;
        _onPlayThis = onPlayThis;

        InitializeComponent();

        SellarenWindowChrome.TryApplyMica(this);
        Title = "Punters";
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = 600;
            presenter.PreferredMinimumHeight = 420;
        }
        AppWindow.Resize(new SizeInt32(800, 600));
        WindowPlacement.TrackSize(this);
        WindowPlacement.CenterOnOwner(this, MainWindow.Instance);
        Closed += OnWindowClosed;

        // This raises SelectionChanged, which sets the floor's speed to the Arcade tag of 1 before
        // any start.
        SpeedBox.SelectedIndex = 0; // Arcade

        int drivable = bundles.Count(b => b.Seat.Drivable);
        // The box's minimum is 1, so the maximum never drops below it. With 2 drivable machines
        // the box allows 2 and shows 2; with 10 it allows 10 and shows 4.
        int maxPunters = Math.Max(1, drivable);
        PuntersBox.Maximum = maxPunters;
        PuntersBox.Value = Math.Min(4, maxPunters);

        foreach (BundleInfo bundle in _bundles)
        {
            _rows.Add(new FloorMachineRow(
                bundle.Seat.Name,
                bundle.Seat.Drivable,
                bundle.Seat.BoardName,
                bundle.Seat.NotSeatedReason));
        }
        MachineList.ItemsSource = _rows;

        if (_bundles.Count == 0)
        {
            EmptyText.Visibility = Visibility.Visible;
            StartButton.IsEnabled = false;
            ListHeader.Visibility = Visibility.Collapsed;
        }
        else
        {
            // With 5 found and 3 drivable this reads "3 of 5 machines can be played..."; with 1 of
            // 1, "1 machine on the floor."
            StatusText.Text = SeatedSummary(_bundles.Count, drivable);
            StartButton.IsEnabled = drivable > 0;
        }

        // Watch the floor and refresh the rows, so a machine handed away shows it on its row.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _refreshTimer.Tick += OnRefreshTick;
        // DispatcherTimer ticks on the UI thread, so rows refresh while booting and while running
        // alike.
        _refreshTimer.Start();
    }

    /// <summary>Closing the floor stops its refresh and sends every punter home, off the UI thread.</summary>
    private void OnWindowClosed(object sender, WindowEventArgs args)
    {
        _refreshTimer.Stop();
        if (_started)
        {
            _started = false;
            _ = Task.Run(_floor.Stop);
        }
    }

    /// <summary>How many machines the folder holds, into something one glance can take in.</summary>
    private static string SeatedSummary(int found, int drivable) =>
        drivable != found
            ? $"{drivable} of {found} machines can be played by punters; the rest say why on their row."
            : $"{found} machine{(found == 1 ? "" : "s")} on the floor.";

    private void OnPuntersBoxValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // A cleared box reports NaN; the floor keeps its last count.
        if (double.IsNaN(args.NewValue))
        {
            return;
        }
        int value = Math.Max(1, (int)args.NewValue);
        // A change after Start takes effect at once; before then it is read from the box as the floor starts.
        if (_started)
        {
            _floor.ActivePunters = value;
        }
    }

    private void OnSpeedBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SpeedBox.SelectedItem is not ComboBoxItem item ||
            !double.TryParse(item.Tag?.ToString(), out double value))
        {
            return;
        }
        _floor.Speed = value;
    }

    private void OnStartClick(object sender, RoutedEventArgs e)
    {
        if (_started)
        {
            return;
        }

        // A cleared box falls back to 4, the same default the constructor shows.
        int requested = double.IsNaN(PuntersBox.Value) ? 4 : (int)PuntersBox.Value;
        _floor.ActivePunters = Math.Max(1, requested);
        if (SpeedBox.SelectedItem is ComboBoxItem item &&
            double.TryParse(item.Tag?.ToString(), out double speed))
        {
            _floor.Speed = speed;
        }

        // Starting warms up every machine, so it runs off the UI thread.
        _ = Task.Run(() =>
        {
            try
            {
                _floor.Start();
            }
            catch (Exception ex)
            {
                // The half-started floor is closed, so Start can be clicked again.
                _floor.Stop();
                DispatcherQueue.TryEnqueue(() =>
                {
                    StartButton.IsEnabled = true;
                    StatusText.Text = "Could not start the floor: " + ex.Message;
                });
                return;
            }
            // Controls are touched only on the UI thread, hence the enqueue.
            DispatcherQueue.TryEnqueue(() =>
            {
                _started = true;
                StartButton.IsEnabled = false;
                StopButton.IsEnabled = true;
                StatusText.Text = "Running.";
            });
        });

        StatusText.Text = "Booting floor (warming up machines)...";
        StartButton.IsEnabled = false;
    }

    private void OnStopClick(object sender, RoutedEventArgs e)
    {
        if (!_started)
        {
            return;
        }

        // Stopping waits for the machines' play loops, so it too runs off the UI thread.
        _ = Task.Run(() =>
        {
            _floor.Stop();
            DispatcherQueue.TryEnqueue(() =>
            {
                _started = false;
                StartButton.IsEnabled = _bundles.Count > 0;
                StopButton.IsEnabled = false;
                StatusText.Text = "Stopped.";
                RefreshRows(); // a machine handed away for play shows it on its row
            });
        });

        StatusText.Text = "Stopping...";
        StopButton.IsEnabled = false;
    }

    private void OnPlayThisClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string name })
        {
            return;
        }
        // Seat names are unique from discovery, so this finds the one clicked.
        BundleInfo? bundle = _bundles.FirstOrDefault(b => b.Seat.Name == name);
        // Unreadable bundles have no battery, so their button does nothing.
        if (bundle?.BatteryPath is not { } batteryPath)
        {
            return; // no battery is known for this bundle
        }

        // Shown at once, so the machine cannot be picked twice while the floor hands it away.
        FloorMachineRow? row = _rows.FirstOrDefault(r => r.Name == name);
        if (row != null)
        {
            row.CanPlay = false;
            row.PlayLabel = "Finishing off";
        }

        // Read on the UI thread now; the worker below cannot touch controls.
        bool stayOpen = KeepOpenCheck.IsChecked == true;
        StatusText.Text = "Taking over " + name + "...";
        _ = Task.Run(() =>
        {
            // The floor lets go of the machine here, off the UI thread.
            FloorSeat seat = _floor.TakeOver(name);
            // Saved before any branch below, since those that reopen the machine do so from its
            // battery.
            seat.SaveForHandover();
            IBoard? live = seat.LiveBoard; // the board itself, so the window can run it rather than open a second one

            DispatcherQueue.TryEnqueue(() =>
            {
                // This branch does not return; it falls through to the stop-and-close path below.
                if (stayOpen && live == null)
                {
                    // With no live board to carry over, the window plays the machine from its battery.
                    StatusText.Text = name + " cannot be handed over live; reopening it from its battery...";
                }
                else if (stayOpen)
                {
                    // The machine carries straight over to the window, which runs it from its current state.
                    HandoverResult result = _onPlayThis(new Handover(bundle!.BundlePath, batteryPath, live));
                    // A handover the window refused also falls through to stop and close.
                    if (result.Swapped)
                    {
                        if (row != null)
                        {
                            row.PlayLabel = "Play this";
                        }
                        StatusText.Text = "Now playing " + name + ".";

                        // The battery the window let go goes back on the floor when a layout here plays it.
                        ReturnToFloor(result.ReleasedBatteryPath, name);
                        return;
                    }
                }

                // Otherwise the floor stops and the machine is handed off from its battery, and this window closes.
                _floor.Stop();
                // Stopped so no refresh tick runs against the floor once this window is gone.
                _refreshTimer.Stop();
                // The live board is not offered: the console picks the machine up from its battery.
                _onPlayThis(new Handover(bundle!.BundlePath, batteryPath, null));
                Close();
            });
        });
    }

    /// <summary>
    /// Brings a machine back onto the floor once its battery has been released. A battery no seated
    /// layout plays has nothing for the floor to run.
    /// </summary>
    private void ReturnToFloor(string? releasedBatteryPath, string nowPlaying)
    {
        if (releasedBatteryPath == null)
        {
            return; // nothing had been released
        }

        // The window reports a battery, not a name, so the layout is found by the path it plays
        // on.
        BundleInfo? left = _bundles.FirstOrDefault(b =>
            b.BatteryPath is { } p && SamePath(p, releasedBatteryPath));
        if (left == null)
        {
            return;
        }
        string leftName = left.Seat.Name;

        StatusText.Text = $"Now playing {nowPlaying}. Putting {leftName} back on the floor...";
        _ = Task.Run(() =>
        {
            // False leaves the status naming only the machine now playing.
            bool handed = _floor.HandBack(leftName);
            DispatcherQueue.TryEnqueue(() =>
            {
                StatusText.Text = handed
                    ? $"Now playing {nowPlaying}. {leftName} is back on the floor."
                    : "Now playing " + nowPlaying + ".";
                RefreshRows();
            });
        });
    }

    /// <summary>Whether two paths name one file, however they are spelled.</summary>
    private static bool SamePath(string a, string b)
    {
        try
        {
            // Windows paths ignore case, and full paths settle relative and differently spelled
            // forms of one file.
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // GetFullPath throws on malformed paths; the raw strings are compared instead.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Keeps the rows in step with the floor.</summary>
    private void OnRefreshTick(object? sender, object e) => RefreshRows();

    private void RefreshRows()
    {
        // Let the floor settle which machines it still owns, then show each machine's state on its row.
        _floor.RefreshOwnership();
        foreach (MachineStatus status in _floor.Snapshot())
        {
            // A status with no matching row is skipped.
            FloorMachineRow? row = _rows.FirstOrDefault(r => r.Name == status.Name);
            row?.UpdateFrom(status);
        }
    }
}
