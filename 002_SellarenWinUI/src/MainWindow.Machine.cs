using Microsoft.UI.Xaml;
using Sellaren.Cabinet;

namespace Sellaren.WinUI;

/// <summary>
/// The window's side of running the machine: the board's own windows its menus open, the board
/// settings every host is handed, and what the board windows report back to the window.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>The shortest a click holds a cabinet button down: as long as the machine's session holds one.</summary>
    private const int MinPressHoldMs = CabinetSession.MinimumHoldMs;

    /// <summary>Trackball counts one tick of a held arrow key rolls; at 50 ticks a second, 200 counts a second.</summary>
    private const int TrackballKeyCountsPerTick = 4;

    private void OnMenuCabinetPlugsAndSwitches(object sender, RoutedEventArgs e) => ShowBoardWindow("plugs-and-switches");

    private void OnMenuCabinetReelAlignment(object sender, RoutedEventArgs e) => ShowBoardWindow("reel-alignment");

    private void OnMenuCabinetCircuitEditor(object sender, RoutedEventArgs e) => ShowBoardWindow("circuit-editor");

    private void OnMenuViewButtonMatrix(object sender, RoutedEventArgs e) => ShowBoardWindow("button-matrix");

    private void OnMenuViewSidePanel(object sender, RoutedEventArgs e) => ShowBoardWindow("side-panel");

    private void OnMenuMachineSaveSounds(object sender, RoutedEventArgs e) => ShowBoardWindow("save-sounds");

    /// <summary>Opens one of the running board's own windows.</summary>
    private void ShowBoardWindow(string viewId)
    {
        if (!_host.TryShowBoardWindow(viewId, this))
        {
            StatusText.Text = "The running machine has no such window.";
        }
    }

    /// <summary>Machine ▸ Top up hopper: starts the machine's own top-up, which the status line follows.</summary>
    private void OnMenuMachineTopUpHopper(object sender, RoutedEventArgs e)
    {
        if (!_host.StartTask("hopper-top-up"))
        {
            StatusText.Text = "The hopper is already being topped up, or this machine cannot top it up.";
        }
        FocusKeySink();
    }

    /// <summary>Hands every node's host the settings its board reads: the autoplay limits and the board's own.</summary>
    private void ApplyBoardSettings()
    {
        foreach (var host in AllNodeHosts())
        {
            host.ApplyBoardSettings(_settings);
        }
    }

    /// <summary>Brings the George toggles into line with the active machine after the autoplay settings changed.</summary>
    private void RefreshAutoplayStationChecks() => SyncGeorgeToggle();

    /// <summary>Tells the player a snapshot or save state was not restored.</summary>
    private Task ShowRestoreErrorAsync(string message) => ShowErrorDialogAsync("The machine was not restored", message);

    /// <summary>A board window's outcome, on the window's status line.</summary>
    internal void ShowStatusFromBoardWindow(string text) => DispatcherQueue.TryEnqueue(() => StatusText.Text = text);

    /// <summary>Restarts the machine for a board window whose change only lands after a reset.</summary>
    internal void ResetFromBoardWindow(string outcome)
    {
        DropTurbo();
        SetSimulateLowCash(false);
        _host.Reset();
        StatusText.Text = outcome;
    }

    /// <summary>Tells the window, on its own thread, when a node's autoplay stops itself on a limit, and
    /// puts a program or a section its board edited into the layout.</summary>
    private void AttachAutoplayStops(EmulatorHost host)
    {
        host.AutoplayStoppedOnGameLimit += () => OnGeorgeStoppedOnSpinLimit(host, "games");
        host.AutoplayStoppedOnDrift += () => OnGeorgeStoppedOnDrift(host);
        host.BoardProgramEdited += edit => DispatcherQueue.TryEnqueue(async () => await ApplyBoardProgramEditAsync(edit));
        host.BoardProfileEdited += edit => DispatcherQueue.TryEnqueue(() => ApplyBoardProfileEdit(edit));
        host.BoardSectionEdited += edit => DispatcherQueue.TryEnqueue(() => ApplyBoardSectionEdit(edit));
    }
}
