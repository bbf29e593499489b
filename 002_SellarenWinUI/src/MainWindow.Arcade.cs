using System.ComponentModel;
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Layout.Arcade;
using Sellaren.Layout.Library;

namespace Sellaren.WinUI;

/// <summary>
/// The arcade: a grid of machines, each in its own borderless process and cell. This window opens
/// the arcade dialog, launches the grid, and can close or launch it again; a machine's own window
/// runs chromeless, its menu and toolbar a key away.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>Past this many machines the arcade dialog warns that the PC may not keep up.</summary>
    private const int ArcadeWarnMachineCount = 12;

    /// <summary>The name the arcade dialog's shelf box suggests.</summary>
    private const string ArcadeLibraryNameExample = "Friday night";

    /// <summary>The machines this window launched and has not closed yet.</summary>
    private readonly List<Process> _arcadeProcesses = new();

    private void OnMenuViewArcade(object sender, RoutedEventArgs e) => OpenArcadeMenu();

    private void OnWelcomeArcadeClick(object sender, RoutedEventArgs e) => OpenArcadeMenu();

    /// <summary>Launches the grid the arcade dialog saved last, as it was.</summary>
    private void OnWelcomeRelaunchArcadeClick(object sender, RoutedEventArgs e)
    {
        var candidates = LoadArcadeCandidates();
        var saved = _settings.ArcadeMachines
            .Select(path => candidates.Find(c => string.Equals(c.BundlePath, path, StringComparison.OrdinalIgnoreCase)))
            .OfType<ArcadeCandidate>()
            .ToList();
        if (saved.Count == 0)
        {
            StatusText.Text = "The last arcade's machines are no longer in the Layouts folder.";
            return;
        }
        var options = new ArcadeLaunchOptions(_settings.ArcadeStartGeorge, _settings.ArcadeSound,
            _settings.ArcadeIncludeStats, _settings.ArcadeTransparent, _settings.ArcadeDxOnly);
        LaunchArcade(saved, Math.Max(1, _settings.ArcadeColumns), Math.Max(1, _settings.ArcadeRows),
            ParseArcadeAnchor(_settings.ArcadeAnchor), options);
    }

    private void OnWelcomeCloseArcadeClick(object sender, RoutedEventArgs e) => CloseArcade();

    /// <summary>A machine's own close button: only that machine closes.</summary>
    private void OnArcadeCloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>Opens the arcade dialog, with <paramref name="shelfId"/>'s saved grid picked when one is named.</summary>
    private async void OpenArcadeMenu(long? shelfId = null)
    {
        // A machine of the grid launches no grid of its own.
        if (_arcadeChild || _kioskMode) return;
        await RunArcadeBody(shelfId);
    }

    /// <summary>
    /// Starts one process for each picked machine, each in its cell of a
    /// <paramref name="columns"/> by <paramref name="rows"/> grid over this monitor's work area.
    /// </summary>
    private void LaunchArcade(IReadOnlyList<ArcadeCandidate> picked, int columns, int rows, ArcadeAnchor anchor, ArcadeLaunchOptions options)
    {
        if (Environment.ProcessPath is not { } exe || picked.Count == 0) return;
        var area = ArcadeWorkArea();
        var scale = ArcadeDisplayScale();
        var cells = ArcadeGrid.PlanCells(area.X, area.Y, area.Width, area.Height, columns, rows, anchor, scale);
        var windows = ArcadeGrid.FitUniformWindows(cells, picked.Select(m => m.CanvasAspect).ToList(), scale);
        _arcadeProcesses.RemoveAll(p => p.HasExited);
        int launched = 0;
        for (int i = 0; i < windows.Count; i++)
        {
            var start = new ProcessStartInfo { FileName = exe, UseShellExecute = false };
            foreach (string argument in ArcadeChildArguments.For(picked[i], windows[i], options))
                start.ArgumentList.Add(argument);
            try
            {
                if (Process.Start(start) is { } child)
                {
                    _arcadeProcesses.Add(child);
                    launched++;
                }
            }
            catch (Exception ex) when (ex is Win32Exception or IOException)
            {
                OpenLog.Write($"arcade: \"{picked[i].BundlePath}\" did not start: {ex.Message}");
            }
        }
        SetStatus($"Arcade: launched {launched} of {windows.Count} machine{(windows.Count == 1 ? "" : "s")}.");
        WelcomeArcadeRow.Visibility = Visibility.Visible;
    }

    /// <summary>Asks every machine this window launched to close, so each saves its battery as it goes.</summary>
    private void CloseArcade()
    {
        int closed = 0;
        foreach (var child in _arcadeProcesses)
        {
            try
            {
                if (!child.HasExited && child.CloseMainWindow()) closed++;
            }
            catch (InvalidOperationException)
            {
                // The process ended between the check and the request.
            }
            child.Dispose();
        }
        _arcadeProcesses.Clear();
        SetStatus(closed == 0 ? "No arcade machines were running." : $"Closed {closed} arcade machine{(closed == 1 ? "" : "s")}.");
    }

    /// <summary>The anchor a saved word names: "left" or "right" in any case, else the centre.</summary>
    private static ArcadeAnchor ParseArcadeAnchor(string? anchor) =>
        Enum.TryParse(anchor?.Trim(), ignoreCase: true, out ArcadeAnchor parsed) && Enum.IsDefined(parsed) ? parsed : ArcadeAnchor.Centre;

    /// <summary>The id the arcade dialog is asked to open a shelf by.</summary>
    private static long ArcadeUserId(LibraryUserShelf shelf) => shelf.Id;

    private void SetStatus(string message) => StatusText.Text = message;

    /// <summary>A machine of the grid: no title bar, menu, toolbar or status line, and its own close button.</summary>
    private void EnterArcadeChrome()
    {
        _arcadeChromeless = true;
        RootGrid.RowDefinitions[0].Height = new GridLength(0);
        ApplyToolbarVisibility();
        ApplyStatusBarVisibility();
        ArcadeCloseButton.Visibility = Visibility.Visible;
    }

    /// <summary>Ctrl+T on a machine of the grid: its toolbar comes and goes.</summary>
    private void ToggleArcadeToolbar()
    {
        _arcadeToolbarShown = !_arcadeToolbarShown;
        ApplyToolbarVisibility();
    }

    /// <summary>Whether a machine of the grid shows its menu bar; Ctrl+M flips it.</summary>
    private bool _arcadeMenuShown;

    /// <summary>Ctrl+M on a machine of the grid: its menu bar comes and goes.</summary>
    private void ToggleArcadeMenu()
    {
        _arcadeMenuShown = !_arcadeMenuShown;
        ApplyMenuBarVisibility();
    }

    /// <summary>The menu row of a machine of the grid, as Ctrl+M last left it.</summary>
    private void ApplyMenuBarVisibility() =>
        RootGrid.RowDefinitions[0].Height = _arcadeMenuShown ? GridLength.Auto : new GridLength(0);

    /// <summary>The sound a machine of the grid was launched with, when the launch named one.</summary>
    private static bool TryGetArcadeSoundOverride(out bool sound)
    {
        sound = LaunchArguments.Current.Sound.GetValueOrDefault();
        return LaunchArguments.Current.Sound.HasValue;
    }

    /// <summary>Whether a machine of the grid shows its stats panel, when the launch said.</summary>
    private static bool TryGetArcadeStatsOverride(out bool stats)
    {
        stats = LaunchArguments.Current.Stats.GetValueOrDefault();
        return LaunchArguments.Current.Stats.HasValue;
    }
}
