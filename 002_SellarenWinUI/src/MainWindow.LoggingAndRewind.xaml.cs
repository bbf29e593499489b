/*
 * Part of MainWindow that runs two modal dialogs: an editor for the logging settings and a picker
 * for rewinding played games. The logging dialog fills its controls from _settings.Logging and the
 * host's board channels, and writes changes back only when Save is pressed. It then saves the
 * settings, reinitialises LogManager and refreshes the menu indicator. The rewind dialog lists
 * _host.RewindFrames and passes the chosen step count to _host.RewindToGame, showing an error
 * dialog when a message comes back. Every dialog is attached to RootGrid.XamlRoot, so it needs the
 * window's content to be loaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Text;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.UI;
using Sellaren.Core.Diagnostics;
using Sellaren.Core.State;
using Sellaren.Cabinet;
using Sellaren.Layout;
using WinRT.Interop;

namespace Sellaren.WinUI;

public sealed partial class MainWindow
{
    private async Task EditLoggingAsync()
    {
        // The controls below read their starting state from log, and nothing is written back to it
        // unless the dialog ends with Save.
        LoggingSettings log = _settings.Logging;

        var info = new TextBlock
        {
            Text = "Choose which diagnostic logs the cabinet writes. Logs are dated and pruned after the retention " +
                   "window. Changes take effect the next time a machine is built (relaunch, or File > Open a layout).",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85,
        };

        var george = new CheckBox { Content = "George autoplay trace (george.log)", IsChecked = log.George };
        var play = new CheckBox { Content = "Play session: serial + lamp I/O (play_log_<ROM>.csv)", IsChecked = log.PlaySession };
        var sound = new CheckBox { Content = "Sound-board commands (sound_commands.csv)", IsChecked = log.SoundCommands };
        var ppAlarms = new CheckBox { Content = "\"PP\" alarm dumps (pp_alarms.jsonl)", IsChecked = log.PpAlarms };
        var pGlyph = new CheckBox { Content = "'P' glyph display-write tracer (pp_pwrite.jsonl)", IsChecked = log.PGlyph };
        var gameEnable = new CheckBox { Content = "issC287 game-enable tracer (game_enable.jsonl)", IsChecked = log.GameEnable };

        var channelsHeader = new TextBlock { Text = "Channels", FontWeight = FontWeights.SemiBold };
        var channels = new StackPanel { Spacing = 2 };
        channels.Children.Add(channelsHeader);
        channels.Children.Add(george);
        channels.Children.Add(play);
        channels.Children.Add(sound);
        channels.Children.Add(ppAlarms);
        channels.Children.Add(pGlyph);
        channels.Children.Add(gameEnable);

        // Per-board log channels contributed by the loaded project. They are dynamic channel
        // keys, persisted in the BoardChannels list.
        var boardChecks = new List<(BoardLogChannel Channel, CheckBox Box)>();
        // When there is no host the list is empty, so the dialog still opens and shows only the
        // fixed channels.
        foreach (BoardLogChannel bc in _host?.BoardLogChannels ?? Array.Empty<BoardLogChannel>())
        {
            // Each board channel starts checked if its key is already in the saved BoardChannels
            // list.
            var check = new CheckBox { Content = bc.Label, IsChecked = log.IsBoardChannelOn(bc.Key) };
            boardChecks.Add((bc, check));
            channels.Children.Add(check);
        }

        TextBox dirBox = new()
        {
            Text = log.Directory ?? string.Empty,
            PlaceholderText = LogManager.LogDirectory,
            Header = "Log folder (blank = default)",
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
        };

        var browseBtn = new Button { Content = "Browse..." };
        var openDirBtn = new Button { Content = "Open folder" };
        var dirButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        dirButtons.Children.Add(browseBtn);
        dirButtons.Children.Add(openDirBtn);

        browseBtn.Click += (_, _) =>
        {
            string? picked = PickFolder("Choose the log folder");
            if (picked is not null)
            {
                dirBox.Text = picked;
            }
        };
        openDirBtn.Click += (_, _) =>
        {
            // When LogManager has an override, the active folder is opened instead of whatever is
            // typed. A blank box falls back to the default folder.
            string dir = LogManager.HasOverride ? LogManager.LogDirectory : dirBox.Text.Trim();
            if (dir.Length == 0)
            {
                dir = LogManager.LogDirectory;
            }
            try
            {
                // The folder is created first so that Explorer has something to open. The quotes
                // keep paths with spaces together as one argument.
                Directory.CreateDirectory(dir);
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // The error dialog is started but not awaited, so the click handler returns at
                // once.
                _ = ShowMessageAsync("Could not open folder", ex.Message);
            }
        };

        // The range is limited to 0 through 3650 days, and 0 means logs are kept forever.
        var retention = new NumberBox
        {
            Header = "Keep logs for (days; 0 = forever)",
            Value = log.RetentionDays,
            Minimum = 0,
            Maximum = 3650,
            SmallChange = 1,
            LargeChange = 7,
            Width = 240,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
        };

        var note = new TextBlock
        {
            Text = "crash.log and the activity database are always kept and are not pruned here.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
            FontSize = 12,
        };

        var panel = new StackPanel { Spacing = 12, MinWidth = 520 };
        panel.Children.Add(info);
        panel.Children.Add(channels);
        panel.Children.Add(dirBox);
        panel.Children.Add(dirButtons);
        panel.Children.Add(retention);
        panel.Children.Add(note);

        var dialog = new ContentDialog
        {
            Title = "Logging",
            Content = new ScrollViewer { Content = panel, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        };

        // Cancel or dismissing the dialog leaves every setting as it was.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        log.George = george.IsChecked == true;
        log.PlaySession = play.IsChecked == true;
        log.SoundCommands = sound.IsChecked == true;
        log.PpAlarms = ppAlarms.IsChecked == true;
        log.PGlyph = pGlyph.IsChecked == true;
        log.GameEnable = gameEnable.IsChecked == true;
        // Settings loaded without a BoardChannels list get an empty one here, so the loop below
        // can add to it.
        log.BoardChannels ??= new List<string>();
        foreach ((BoardLogChannel channel, CheckBox box) in boardChecks)
        {
            // Every case-insensitive match is removed before the key is re-added, so duplicates
            // collapse to one entry. For example, ["A","a"] with "A" checked becomes ["A"]. Keys
            // for channels the current project does not offer are left untouched.
            _ = log.BoardChannels.RemoveAll(key => string.Equals(key, channel.Key, StringComparison.OrdinalIgnoreCase));
            if (box.IsChecked == true)
            {
                log.BoardChannels.Add(channel.Key);
            }
        }
        string chosenDir = dirBox.Text.Trim();
        // A blank box is stored as null, meaning the default folder.
        log.Directory = chosenDir.Length == 0 ? null : chosenDir;
        // NumberBox reports NaN when its text is cleared, and in that case the previous value is
        // kept. Otherwise the cast truncates, so 7.9 becomes 7.
        log.RetentionDays = double.IsNaN(retention.Value) ? log.RetentionDays : (int)retention.Value;
        log.UserConfigured = true;

        // The order matters: settings are saved first, and then LogManager is reinitialised from
        // the same updated object.
        SaveSettings();
        LogManager.Initialise(log);
        StatusText.Text = "Logging settings saved (applies on next machine build).";
        UpdateLoggingMenuIndicator();
    }

    /// <summary>
    /// Shows a simple dialog with an OK button and completes when the user closes it.
    /// </summary>
    private async Task ShowMessageAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = RootGrid.XamlRoot,
        };
        _ = await dialog.ShowAsync();
    }

    // ===== Rewind =========================================================

    /// <summary>Shows a list of played games (newest first) and re-plays the machine from
    /// the chosen point: nothing up to it is undone, everything after it is discarded.</summary>
    private async Task RewindAsync()
    {
        var list = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            MaxHeight = 360,
            MinWidth = 380,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
        };
        var header = new TextBlock { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        var panel = new StackPanel { Spacing = 12, MinWidth = 440 };
        panel.Children.Add(header);
        panel.Children.Add(list);

        var dialog = new ContentDialog
        {
            Title = "Rewind",
            Content = panel,
            PrimaryButtonText = "Rewind & re-play",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        };

        // Index 0 is the most recent game. A row's position i therefore also means "rewind i + 1
        // games".
        IReadOnlyList<GameRewindFrame> frames = _host.RewindFrames;
        for (int i = 0; i < frames.Count; i++)
        {
            GameRewindFrame f = frames[i];
            // The first row is labelled -1 and the next -2, showing how many games back each row
            // is.
            int back = -(i + 1);
            // The win is divided by ten and shown with two decimals; for example 25 becomes
            // "£2.50". Zero or less shows "no win".
            string win = f.WinTenP > 0 ? string.Format(CultureInfo.InvariantCulture, "£{0:0.00}", f.WinTenP / 10.0) : "no win";
            // A null or empty outcome is shown as "?".
            string outcome = string.IsNullOrEmpty(f.Outcome) ? "?" : f.Outcome!;
            list.Items.Add(new ListViewItem
            {
                Content = string.Format(CultureInfo.InvariantCulture, "{0,3}   {1,-14} {2}", back, outcome, win),
                Tag = i + 1,
            });
        }

        bool any = frames.Count > 0;
        header.Text = any
            ? "Pick a spin to re-play. The machine returns to exactly how it was at the start of that game " +
              "(reels, RNG, bank and cashbox), then plays on live. The spins after it are discarded. Life meters keep their running totals."
            : "No games have been played yet. Play a few spins, then rewind here.";
        // With no frames the primary button is disabled, so the dialog can only be cancelled.
        dialog.IsPrimaryButtonEnabled = any;
        if (any)
        {
            // The newest game is preselected, so pressing Enter rewinds one game.
            list.SelectedIndex = 0;
        }

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // If nothing is selected, or the tag is not an int, the method returns without rewinding.
        if (list.SelectedItem is not ListViewItem { Tag: int steps })
        {
            return;
        }

        // RewindToGame returns null on success, or a message describing why the state could not be
        // restored.
        string? error = _host.RewindToGame(steps);
        if (error is not null)
        {
            await ShowRewindErrorAsync(error);
            return;
        }

        // The text is singular only for one step; for example 1 gives "Rewound 1 game" and 3 gives
        // "Rewound 3 games".
        StatusText.Text = $"Rewound {steps} game{(steps == 1 ? "" : "s")}; play on.";
    }

    /// <summary>
    /// Reports a failed rewind with its message and completes when the user closes the dialog.
    /// </summary>
    private async Task ShowRewindErrorAsync(string message)
    {
        var dialog = new ContentDialog
        {
            Title = "Cannot restore save state",
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = RootGrid.XamlRoot,
        };
        _ = await dialog.ShowAsync();
    }
}
