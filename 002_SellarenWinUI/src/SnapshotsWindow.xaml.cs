/*
 * Shows a machine's battery snapshots and full-machine save states as two lists in one window.
 * Each list is run by its own RollbackListController, which gets that list's controls, the store
 * calls for listing, renaming and deleting, and the host's save and restore callbacks. Both
 * controllers write to the same StatusLine. The constructor fills both lists straight away. After
 * that, every XAML event handler passes the event on to the controller for its list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;

namespace Sellaren.WinUI
{
    public sealed partial class SnapshotsWindow : Window
    {
        /// <summary>
        /// Kept so that the listing lambdas read _host.BatteryPath each time a list refreshes, not
        /// once at construction.
        /// </summary>
        readonly EmulatorHost _host;
        readonly RollbackListController<BatterySnapshot, SnapshotRow> _snapshots;
        readonly RollbackListController<SaveState, SaveStateRow> _saveStates;

        /// <summary>
        /// <paramref name="onSave"/> / <paramref name="onRestore"/> allow the host to
        /// capture and restore a machine battery snapshot - both complete the
        /// round trip, resolving with a user-facing error if anything fails.
        /// </summary>
        internal SnapshotsWindow(
            EmulatorHost host,
            string machineName,
            Func<string, BatterySnapshot> onSave,
            Func<BatterySnapshot, Task<string>> onRestore,
            Func<string, SaveState> onSaveState,
            Func<SaveState, Task<string>> onRestoreState)
        {
            _host = host;
            // Must run before any named XAML element (HeaderText, SnapshotList, RootGrid and so
            // on) is touched, since those fields are assigned here.
            InitializeComponent();
            SellarenWindowChrome.TryApplyMica(this);
            Title = "Snapshots";
            // A null, empty or whitespace-only name gives the bare header. Otherwise the name is
            // upper-cased, so "my machine" becomes "SNAPSHOTS - MY MACHINE".
            HeaderText.Text = string.IsNullOrWhiteSpace(machineName)
                ? "SNAPSHOTS"
                : $"SNAPSHOTS - {machineName.ToUpperInvariant()}";
            // The minimum sizes are only set when the window uses an OverlappedPresenter; with any
            // other presenter this block is skipped.
            if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
            {
                presenter.PreferredMinimumWidth = 520;
                presenter.PreferredMinimumHeight = 440;
            }
            // The starting size of 620 by 620 is above both minimums of 520 by 440.
            AppWindow.Resize(new SizeInt32(620, 620));
            WindowPlacement.TrackSize(this);
            WindowPlacement.CenterOnOwner(this, MainWindow.Instance);

            // RootGrid.XamlRoot is passed as a lambda, so it is read at call time rather than
            // captured while the window is still being built. The restore confirmation is built
            // from the selected row's name and capture time, while the delete text is fixed.
            _snapshots = new RollbackListController<BatterySnapshot, SnapshotRow>(
                SnapshotList,
                EmptyText,
                RestoreButton,
                RenameButton,
                DeleteButton,
                StatusLine,
                () => RootGrid.XamlRoot,
                () => BatterySnapshotStore.List(_host.BatteryPath),
                item => new SnapshotRow(item),
                item => item.Id,
                onSave,
                onRestore,
                (item, trimmed) => BatterySnapshotStore.Rename(item, trimmed),
                item => BatterySnapshotStore.Delete(item),
                row => $"The machine will revert to the \"{row.Name}\" state " +
                       $"({row.Captured}). The current state will be lost.",
                "This removes the saved battery snapshot. The live machine is not affected.");

            // Same controller type and argument order as the snapshot list, but backed by
            // SaveStateStore and the save-state controls. Sharing StatusLine means messages from
            // either list appear in one place.
            _saveStates = new RollbackListController<SaveState, SaveStateRow>(
                SaveStateList,
                SaveStateEmptyText,
                SaveStateRestoreButton,
                SaveStateRenameButton,
                SaveStateDeleteButton,
                StatusLine,
                () => RootGrid.XamlRoot,
                () => SaveStateStore.List(_host.BatteryPath),
                item => new SaveStateRow(item),
                item => item.Id,
                onSaveState,
                onRestoreState,
                (item, trimmed) => SaveStateStore.Rename(item, trimmed),
                item => SaveStateStore.Delete(item),
                row => $"The machine will revert to the exact moment captured as \"{row.Name}\" " +
                       $"({row.Captured}). The current state will be lost.",
                "This removes the saved full-machine state. The live machine is not affected.");

            // Scan the snapshots directory up front rather than waiting for a
            // first interaction.
            _snapshots.Refresh(null);
            // Both stores are listed from the same BatteryPath, so the two lists reflect one
            // machine's directory.
            _saveStates.Refresh(null);
        }

        /// <summary>
        /// Selection, double-tap and button handlers for the snapshot list all go to _snapshots.
        /// </summary>
        void OnSelectionChanged(object sender, SelectionChangedEventArgs e) =>
            _snapshots.OnSelectionChanged();

        /// <summary>
        /// Double-tapping a row restores it the same way the Restore button does. The handler is
        /// async void because it is an event handler.
        /// </summary>
        async void OnListDoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e) =>
            await _snapshots.RestoreSelectedAsync();

        // -------------------------------------------------------------------
        // Button handlers
        // -------------------------------------------------------------------
        async void OnSaveCurrent(object sender, RoutedEventArgs e) =>
            await _snapshots.SaveCurrentAsync(
                "Save snapshot",
                "Name this snapshot",
                $"Snapshot {DateTime.Now:HH:mm}");

        async void OnRestore(object sender, RoutedEventArgs e) => await _snapshots.RestoreSelectedAsync();

        /// <summary>
        /// Only the dialog title and field label are given here; the controller uses the rename
        /// lambda supplied in the constructor.
        /// </summary>
        async void OnRename(object sender, RoutedEventArgs e) =>
            await _snapshots.RenameSelectedAsync("Rename snapshot", "New name");

        async void OnDelete(object sender, RoutedEventArgs e) => await _snapshots.DeleteSelectedAsync();

        /// <summary>
        /// These save-state handlers mirror the snapshot handlers above, routed to _saveStates
        /// instead.
        /// </summary>
        void OnSaveStateSelectionChanged(object sender, SelectionChangedEventArgs e) =>
            _saveStates.OnSelectionChanged();

        async void OnSaveStateListDoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e) =>
            await _saveStates.RestoreSelectedAsync();

        /// <summary>
        /// The suggested name uses the local hour and minute, so a save at 14:05 suggests "Save
        /// state 14:05". Two saves in the same minute get the same suggestion.
        /// </summary>
        async void OnSaveStateSaveCurrent(object sender, RoutedEventArgs e) =>
            await _saveStates.SaveCurrentAsync(
                "Save state",
                "Name this save state",
                $"Save state {DateTime.Now:HH:mm}");

        async void OnSaveStateRestore(object sender, RoutedEventArgs e) => await _saveStates.RestoreSelectedAsync();

        async void OnSaveStateRename(object sender, RoutedEventArgs e) =>
            await _saveStates.RenameSelectedAsync("Rename save state", "New name");

        /// <summary>
        /// Deletion goes through SaveStateStore.Delete via the controller. Its confirmation text
        /// says the live machine is not affected.
        /// </summary>
        async void OnSaveStateDelete(object sender, RoutedEventArgs e) => await _saveStates.DeleteSelectedAsync();
    }
}
