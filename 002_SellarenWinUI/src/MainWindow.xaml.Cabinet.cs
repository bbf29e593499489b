/*
 * Asks the user to confirm wiping the selected machine's RAM and, only if they confirm, drops
 * turbo, turns off simulated low cash, clears and resets the active host, resets diagnostics
 * tracking and deletes the drift watermark stored under its battery path.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Sellaren.WinUI;

public sealed partial class MainWindow
{
    /// <summary>Confirms, then clears the selected machine's RAM (reloading the RAM its set
    /// came with when the settings ask for it) and restarts it. Returns true when the RAM
    /// was cleared.</summary>
    public async Task<bool> ConfirmAndClearRamAsync(bool returnFocusToSink = true, XamlRoot? xamlRoot = null)
    {
        // Whether the reloading wording is shown depends on both the setting and the host having
        // set RAM, but the clear call below is given the setting alone.
        bool replace = _settings.ReloadSetRamOnClear && ActiveHost.HasSetRam;
        var dialog = new ContentDialog
        {
            Title = "Clear RAM?",
            Content = replace
                ? "This wipes the selected machine and reloads the RAM its set came with. The credit, "
                + "the ROM audit meters and the cash position go back to what that RAM holds, the live "
                + "play statistics are reset to zero, and the machine restarts. This cannot be undone."
                : "This factory-wipes the selected machine. The credit, the ROM audit meters, the cash "
                + "position (hopper float and cashbox) and the live play statistics are all reset to "
                + "zero, and the ROM cold-boots. This cannot be undone.",
            PrimaryButtonText = "Clear RAM",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = xamlRoot ?? RootGrid.XamlRoot,
        };

        // Cancel is the default button, so Enter or any result other than Primary leaves
        // everything untouched.
        bool cleared = await dialog.ShowAsync() == ContentDialogResult.Primary;
        if (cleared)
        {
            DropTurbo();
            SetSimulateLowCash(false);
            ActiveHost.ClearRamAndReset(_settings.ReloadSetRamOnClear);
            _diagnosticsPanel?.ResetTracking();
            DriftWatermarkStore.Delete(ActiveHost.BatteryPath);
        }

        // Focus goes back to the key sink whether or not the RAM was cleared.
        if (returnFocusToSink)
        {
            FocusKeySink();
        }

        return cleared;
    }
}
