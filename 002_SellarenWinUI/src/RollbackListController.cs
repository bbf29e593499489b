/*
 * Drives a list of rollback points whose storage lives entirely behind the constructor's
 * callbacks. Refresh rebuilds the rows from the load callback, shows the empty-state element when
 * there are none, and can reselect a row by id. Save and rename pass the id of the item the
 * callback returns back into Refresh, so the affected row ends up selected. Restore and delete
 * first ask for confirmation in a dialog whose default button is Cancel. Button enabled states
 * change only through Refresh, an action, or a forwarded OnSelectionChanged call.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Sellaren.WinUI;

/// <summary>
/// Shared behaviour for lists of rollback points: a list, restore / rename / delete
/// buttons, an empty state, and a rename prompt.
/// </summary>
internal sealed class RollbackListController<TItem, TRow> where TRow : class, IRollbackRow<TItem>
{
    private readonly Microsoft.UI.Xaml.Controls.ListView _list;
    private readonly FrameworkElement _emptyText;
    private readonly Button _restoreButton, _renameButton, _deleteButton;
    /// <summary>
    /// Called each time a dialog is built, so every dialog is attached to whatever XamlRoot is
    /// current at that moment.
    /// </summary>
    private readonly Func<Microsoft.UI.Xaml.XamlRoot> _xamlRoot;
    private readonly Func<IReadOnlyList<TItem>> _loadItems;
    private readonly Func<TItem, TRow> _makeRow;
    private readonly Func<TItem, string> _idOf;
    private readonly Func<string, TItem> _save;
    private readonly Func<TItem, Task<string>> _restore;
    private readonly TextBlock _status;
    private readonly Func<TItem, string, TItem> _rename;
    private readonly Action<TItem> _delete;
    private readonly Func<TRow, string> _restoreContent;
    private readonly string _deleteContent;

    public RollbackListController(
        Microsoft.UI.Xaml.Controls.ListView list, FrameworkElement emptyText,
        Button restoreButton, Button renameButton, Button deleteButton, TextBlock status,
        Func<Microsoft.UI.Xaml.XamlRoot> xamlRoot,
        Func<IReadOnlyList<TItem>> loadItems,
        Func<TItem, TRow> makeRow,
        Func<TItem, string> idOf,
        Func<string, TItem> save,
        Func<TItem, Task<string>> restore,
        Func<TItem, string, TItem> rename,
        Action<TItem> delete,
        Func<TRow, string> restoreContent,
        string deleteContent)
    {
        _list = list; _status = status;
        _emptyText = emptyText; _restoreButton = restoreButton;
        _renameButton = renameButton; _deleteButton = deleteButton;
        _xamlRoot = xamlRoot;
        _loadItems = loadItems;
        _makeRow = makeRow;
        _idOf = idOf;
        _save = save;
        _restore = restore;
        _rename = rename;
        _delete = delete;
        _restoreContent = restoreContent;
        _deleteContent = deleteContent;
    }

    /// <summary>
    /// The `as` cast gives null when nothing is selected, and every action then returns without
    /// doing anything.
    /// </summary>
    private TRow? SelectedRow => _list.SelectedItem as TRow;

    public void OnSelectionChanged() => UpdateButtons();

    /// <summary>
    /// Rows are rebuilt from scratch on each call rather than patched in place.
    /// </summary>
    public void Refresh(string? selectId = null)
    {
        var items = _loadItems();
        var rows = new List<TRow>(items.Count);
        foreach (var item in items) rows.Add(_makeRow(item));

        _list.ItemsSource = rows;
        _emptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (selectId is not null)
        {
            // Reselection only works when a row's Id equals _idOf of the same item; if no row
            // matches, no selection is made here.
            var match = rows.Find(r => r.Id == selectId);
            if (match is not null) _list.SelectedItem = match;
        }
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        var has = SelectedRow is not null;
        _restoreButton.IsEnabled = has;
        _renameButton.IsEnabled = has;
        _deleteButton.IsEnabled = has;
    }

    /// <summary>Prompts for a name (defaulting to the suggestion) and saves a fresh point under it.</summary>
    public async Task SaveCurrentAsync(string dialogTitle, string dialogHeader, string suggested)
    {
        var name = await PromptForNameAsync(dialogTitle, dialogHeader, suggested);
        // Null means Cancel was pressed. An OK with blank text, such as "   ", falls through to
        // the next line and saves under the suggested name.
        if (name is null) return;                          // cancelled
        if (string.IsNullOrWhiteSpace(name)) name = suggested;

        _status.Text = $"Saving \"{name}\"...";
        var saved = _save(name);
        Refresh(_idOf(saved));
        _status.Text = $"Saved \"{name}\".";
    }

    /// <summary>
    /// Confirms, then restores the selected point, showing the restore callback's result as the status.
    /// </summary>
    public async Task RestoreSelectedAsync()
    {
        var row = SelectedRow;
        if (row is null) return;

        var dialog = new ContentDialog
        {
            Title = $"Restore \"{row.Name}\"?",
            Content = _restoreContent(row),
            PrimaryButtonText = "Restore",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = _xamlRoot(),
        };
        // With Cancel as the default button, pressing Enter dismisses the dialog without
        // restoring.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        _status.Text = $"Restoring the machine from \"{row.Name}\"...";
        // Disabled while the restore runs so it cannot be started twice. The finally block
        // recomputes all three buttons from the current selection, even if _restore throws.
        _restoreButton.IsEnabled = false;
        try
        {
            _status.Text = await _restore(row.Item);
        }
        finally { UpdateButtons(); }
    }

    public async Task RenameSelectedAsync(string dialogTitle, string dialogHeader)
    {
        var row = SelectedRow;
        if (row is null) return;
        var name = await PromptForNameAsync(dialogTitle, dialogHeader, row.Name);
        // Unlike save, a blank name here is treated the same as Cancel, so a rename never produces
        // an empty name.
        if (string.IsNullOrWhiteSpace(name)) return;       // cancelled
        var renamed = _rename(row.Item, name);
        // Reselects by the returned item's id, which covers a rename callback that hands back an
        // item with a new id.
        Refresh(_idOf(renamed));
        _status.Text = $"Renamed to \"{name}\".";
    }

    public async Task DeleteSelectedAsync()
    {
        var row = SelectedRow;
        if (row is null) return;

        var dialog = new ContentDialog
        {
            Title = $"Delete \"{row.Name}\"?",
            Content = _deleteContent,
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = _xamlRoot(),
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        _delete(row.Item);
        // No id is passed, so nothing is reselected. With no row selected, the buttons end up
        // disabled.
        Refresh();
        // `row` was captured before the list was rebuilt, so its Name is still available after the
        // item is gone.
        _status.Text = $"Deleted \"{row.Name}\".";
    }

    private async Task<string?> PromptForNameAsync(string title, string header, string seed)
    {
        // Caps names at 64 characters on one line. SelectAll lets typing replace the seed text
        // straight away.
        var box = new TextBox { Header = header, Text = seed, MaxLength = 64, AcceptsReturn = false };
        box.SelectAll();
        var dialog = new ContentDialog
        {
            Title = title,
            Content = box,
            PrimaryButtonText = "OK",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = _xamlRoot(),
        };
        // The text is returned only when OK is pressed; any other dismissal returns null.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? box.Text : null;
    }
}
