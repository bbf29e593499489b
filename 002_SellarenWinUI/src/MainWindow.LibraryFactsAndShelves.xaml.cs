/*
 * Builds the library pane's detail rows and the shelf strip beside it. Layout and fact rows are
 * plain WinUI elements assembled in code from a card's resolved data, using small formatters for
 * dates, sizes and catalogue verdicts. The shelf strip is rebuilt from the library's remembered
 * shelves only when their signature string changes. Each rebuild refills _shelfCounts and
 * _userShelves and restores the selection into _shelf. The context menus and the save command read
 * the search box, _shelf and _facetSelection when clicked, so a saved shelf matches what is on
 * screen at that moment.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using VirtualKey = Windows.System.VirtualKey;
using VirtualKeyModifiers = Windows.System.VirtualKeyModifiers;
using Sellaren.Cabinet;
using Sellaren.Core;
using Sellaren.Layout.Library;
using Sellaren.Layout.Library.Catalogue;
using Sellaren.Layout.Library.Query;
using Sellaren.WinUI.Library;
using Sellaren.WinUI.Migration;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Sellaren.WinUI;

public sealed partial class MainWindow : Window, ILayoutDesignerHost
{
    // What the catalogue's verdict on this layout's matched game ROMs reads as.
    private static string VerdictText(DatVerdict? verdict) => verdict switch
    {
        DatVerdict.Exact => "Suggested by your ROM catalogue: every game ROM matched",
        DatVerdict.Covered => "Suggested by your ROM catalogue: every game ROM it knows matched",
        DatVerdict.Partial => "Suggested by your ROM catalogue: most game ROMs matched",
        DatVerdict.Conflicting => "Your ROM catalogue: the game ROMs match several sets",
        _ => "Your ROM catalogue",
    };

    // The tip explaining where a field's underlined value came from: the
    // folder name, or the catalogue's share of matched game ROMs.
    private static string MarkTip(LibraryFieldSource source, ResolvedFields fields) => source == LibraryFieldSource.Filing
        ? "Filed under: from the folder name"
        : "Suggested by your ROM catalogue"
        + (fields.Match?.Verdict == DatVerdict.Partial ? ": most game ROMs matched" : ": every game ROM matched");

    // Underlines the text with a dotted line and hangs the source on a tooltip.
    private static FrameworkElement Marked(TextBlock text, string tip)
    {
        // The grid stacks the text and the rectangle in one cell, and left alignment keeps it only
        // as wide as the text, so the underline spans the text and no further.
        Grid inner = new() { HorizontalAlignment = HorizontalAlignment.Left };
        // The bottom margin of 2 leaves room under the glyphs so the bottom-aligned line sits
        // below the text.
        text.Margin = new Thickness(0, 0, 0, 2);
        inner.Children.Add(text);
        // The dash array is in units of stroke thickness, so 1 on and 2 off at thickness 1 draws a
        // dotted line.
        inner.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Height = 1,
            VerticalAlignment = VerticalAlignment.Bottom,
            Stroke = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            StrokeThickness = 1,
            StrokeDashArray = new Microsoft.UI.Xaml.Media.DoubleCollection { 1, 2 },
        });
        // The tooltip is set on the grid, so hovering either the text or the line shows it.
        ToolTipService.SetToolTip(inner, tip);
        return inner;
    }

    // One layout under a card: what it opens with, what kind of file, its
    // state, an Open button, and where it lives.
    private FrameworkElement LayoutRow(LibraryCard card, LibraryEntry layout, bool isDefault)
    {
        // The left margin of 12 indents each layout under its card.
        StackPanel stack = new() { Spacing = 2, Margin = new Thickness(12, 4, 0, 4) };

        // Three columns: the source label sized to content, the caption taking the remaining
        // width, and the Open button pinned right.
        Grid head = new() { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Two runs: the app label derived from the extension, then the extension itself at 11pt.
        head.Children.Add(new TextBlock
        {
            Inlines = { new Microsoft.UI.Xaml.Documents.Run { Text = LegacyApps.SourceLabel(layout.Extension) }, new Microsoft.UI.Xaml.Documents.Run { Text = " " + layout.Extension, FontSize = 11 } },
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Clauses are appended comma-separated. For example, a default archived layout in the
        // cloud of 1,572,864 bytes reads "Opens by default, in the cloud (1.5 MB), archive".
        string caption = isDefault ? "Opens by default" : "Also here";
        // Only a layout that cannot open names its board, and it falls back to "unknown board"
        // when TechLabel gives null.
        if (!LibraryPlayability.Opens(layout)) caption += ", " + (LibraryPlayability.TechLabel(layout) ?? "unknown board");
        if (layout.InCloud) caption += $", in the cloud ({SizeText(layout.CloudBytes)})";
        if (layout.IsArchive) caption += ", archive";
        // A stored play-check is shown only when its Describes returns true for this layout.
        // Otherwise it is skipped silently.
        if (card.PlayChecks.TryGetValue(layout.Path, out LibraryPlayCheck? playCheck) && playCheck.Describes(layout))
            caption += $", play-check {LibraryPlayCheck.StageName(playCheck.Stage)}"
                + (!string.IsNullOrEmpty(playCheck.Detail) ? $" ({playCheck.Detail})" : string.Empty);
        // The maker comes from the fields resolved for this exact path and is left out when null.
        if (card.FieldsByPath.TryGetValue(layout.Path, out ResolvedFields? fields) && fields.Maker is not null)
            caption += $", maker {fields.Maker}";
        TextBlock meta = Caption(caption);
        meta.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(meta, 1);
        head.Children.Add(meta);
        // The button uses the same Opens test as the caption, so a layout whose board is named
        // there also gets a disabled Open.
        Button open = new() { Content = "Open", Padding = new Thickness(10, 2, 10, 3), IsEnabled = LibraryPlayability.Opens(layout) };
        open.Click += (_, _) => OpenLibraryLayoutAsync(layout, card);
        Grid.SetColumn(open, 2);
        head.Children.Add(open);
        stack.Children.Add(head);

        // The full path is monospaced, wraps, and is selectable so it can be copied.
        stack.Children.Add(new TextBlock
        {
            Text = layout.Path,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        });

        return stack;
    }

    /// <summary>
    /// A null, empty or whitespace value adds no row at all, so absent facts leave no dangling
    /// label.
    /// </summary>
    private void AddFact(string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        AddFactElement(label, new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap });
    }

    /// <summary>
    /// The label column reuses FallbackZoomWidth as its fixed width. Rows append to LibraryDetail
    /// in call order.
    /// </summary>
    private void AddFactElement(string label, FrameworkElement value)
    {
        Grid row = new() { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(FallbackZoomWidth) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(Caption(label));
        Grid.SetColumn(value, 1);
        row.Children.Add(value);
        LibraryDetail.Children.Add(row);
    }

    private static TextBlock Caption(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Style = (Style)Application.Current.Resources["ChromeCaptionStyle"],
    };

    // The board names, or "this machine" when there are none.
    private static string TechText(LibraryCard card) => card.TechLabels.Count == 0
        ? "this machine"
        : string.Join(", ", card.TechLabels);

    // A UTC stamp as a local dd/MM/yyyy date, or "-" when there is none.
    private static string LocalDate(DateTime? utc) =>
        utc?.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "-";

    /// <summary>
    /// Below 1 MiB the size is in whole KB with a floor of 1: 300 bytes gives "1 KB", 500,000 gives
    /// "488 KB". From 1,048,576 up it uses MB with one decimal.
    /// </summary>
    private static string SizeText(long bytes)
    {
        if (bytes < 1L << 20) return $"{Math.Max(1, bytes / 1024):N0} KB";
        return $"{bytes / 1048576d:0.0} MB";
    }

    // Selects the file in Explorer; a start that fails is ignored.
    private static void ShowInFolder(string path)
    {
        try
        {
            // The path is quoted so spaces in it stay part of the /select argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    // The shelf strip: the built-in shelves over the shelves the library
    // remembers. Rebuilt only when the remembered list actually changed or
    // when forced; the previous selection is restored, falling back to All.
    private void RebuildShelfList(bool force = false)
    {
        // With no library the list is empty, so only the built-in shelves show.
        IReadOnlyList<LibraryUserShelf> shelves = _library?.Shelves ?? Array.Empty<LibraryUserShelf>();
        string key = ShelvesKey(shelves);
        // An unforced call whose signature matches the last rendered one returns before touching
        // the list.
        if (!force && key == _renderedShelvesKey) return;
        _renderedShelvesKey = key;
        // The flag stays true for the whole rebuild, and the finally block clears it even if a
        // step throws.
        _rebuildingShelves = true;
        try
        {
            // The selected id is read before the items are cleared, because clearing the list
            // drops the selection.
            string selectedId = _shelf.Id;
            LibraryShelfList.Items.Clear();
            // Both collections are refilled by ShelfRow and the loop below, so clearing them first
            // keeps counts from pointing at discarded rows.
            _shelfCounts.Clear();
            _userShelves.Clear();
            foreach (LibraryShelf shelf in LibraryShelves.BuiltIn) LibraryShelfList.Items.Add(ShelfRow(shelf));
            if (shelves.Count > 0)
            {
                // The header is disabled and not hit-testable so it can't be selected. It has no
                // LibraryShelf tag, so the restore lookup skips it.
                LibraryShelfList.Items.Add(new ListViewItem
                {
                    Content = new TextBlock { Text = "Your shelves", Style = (Style)Application.Current.Resources["ChromeCaptionStyle"] },
                    IsEnabled = false,
                    IsHitTestVisible = false,
                    Margin = new Thickness(0, 8, 0, 0),
                });
                foreach (LibraryUserShelf user in shelves)
                {
                    LibraryShelf shelf = LibraryShelves.ForUser(user);
                    _userShelves.Add(shelf);
                    ListViewItem row = ShelfRow(shelf);
                    row.ContextFlyout = UserShelfMenu(user);
                    LibraryShelfList.Items.Add(row);
                }
            }
            // The selection is restored by shelf Id. If that shelf is gone, _shelf becomes All and
            // the first row is selected.
            ListViewItem? restored = LibraryShelfList.Items.OfType<ListViewItem>().FirstOrDefault(i => i.Tag is LibraryShelf shelf && shelf.Id == selectedId);
            _shelf = restored?.Tag as LibraryShelf ?? LibraryShelves.All;
            LibraryShelfList.SelectedItem = restored ?? LibraryShelfList.Items[0];
        }
        finally { _rebuildingShelves = false; }
    }

    // Identity plus the saved parameters.
    private static string ShelvesKey(IReadOnlyList<LibraryUserShelf> shelves) => string.Join('\n', shelves.Select(s =>
        string.Create(CultureInfo.InvariantCulture, $"{s.Id}|{s.Name}|{s.Kind}|{s.Query}|{string.Join(';', s.Facets.Select(f => string.Join(',', f.Select(kv => $"{kv.Key}={string.Join('+', kv.Value)}"))))}")));

    /// <summary>
    /// Each row's count starts empty. It is registered under the shelf's Id so it can be filled in
    /// later, and the shelf itself rides in Tag for selection and restore.
    /// </summary>
    private ListViewItem ShelfRow(LibraryShelf shelf)
    {
        // The count renders in the grid's last column, right-aligned.
        Grid row = new() { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new TextBlock { Text = shelf.Label, TextTrimming = TextTrimming.CharacterEllipsis });
        TextBlock count = new()
        {
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(count, 1);
        row.Children.Add(count);
        // A repeated Id replaces the earlier entry, so only the last row with that Id keeps a
        // registered count.
        _shelfCounts[shelf.Id] = count;
        return new ListViewItem
        {
            Content = row,
            Tag = shelf,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
    }

    // A user shelf's menu: open (arcade) or update to the current search,
    // rename, delete.
    private MenuFlyout UserShelfMenu(LibraryUserShelf shelf)
    {
        // Writability is read once, when the menu is built. The items keep that enabled state
        // until the next rebuild creates a new menu.
        bool writable = _library is { IsReadOnly: false };
        MenuFlyout menu = new();
        // A shelf the arcade saved carries its launch.
        if (shelf.Launch is not null)
        {
            // A shelf with a launch gets the Arcade entry in place of the update entry.
            MenuFlyoutItem arcade = new() { Text = "Open in Arcade..." };
            arcade.Click += (_, _) => OpenArcadeMenu(shelf.Id);
            menu.Items.Add(arcade);
        }
        else
        {
            MenuFlyoutItem update = new() { Text = "Update to the current search", IsEnabled = writable };
            update.Click += (_, _) =>
            {
                // With nothing searched, the shelf is left as it was and no status is shown.
                if (_library is not null && CanSaveShelf())
                {
                    // The search is read at click time, so the shelf takes whatever is typed and
                    // selected when the item is chosen.
                    var (query, facets) = CurrentSearch();
                    _library.ReplaceShelfSearch(shelf.Id, query, facets);
                    StatusText.Text = $"Updated the shelf \"{shelf.Name}\" to the current search.";
                }
            };
            menu.Items.Add(update);
        }
        // Rename and delete appear for both kinds of shelf, gated on the same writability.
        MenuFlyoutItem rename = new() { Text = "Rename...", IsEnabled = writable };
        rename.Click += (_, _) => RenameShelfAsync(shelf);
        menu.Items.Add(rename);
        MenuFlyoutItem delete = new() { Text = "Delete", IsEnabled = writable };
        delete.Click += (_, _) => DeleteShelfAsync(shelf);
        menu.Items.Add(delete);
        return menu;
    }

    // The search box's text plus the shelf's facets and every facet that is
    // currently on, as shelf parameters.
    private (string Query, IReadOnlyList<FacetSelection> Facets) CurrentSearch() => (
        LibraryShelves.Combine(_shelf, LibrarySearchBox.Text),
        _shelf.Facets.Concat(_facetSelection.IsEmpty ? [] : [FacetSelection.FromSnapshot(_facetSelection.Snapshot())]).ToList());

    // Worth saving only once there is something to save: selections, search
    // text, or a shelf other than All.
    private bool CanSaveShelf() => _library is { IsReadOnly: false }
        && (!_facetSelection.IsEmpty || LibrarySearchBox.Text.Trim().Length > 0 || _shelf.Id != LibraryShelves.All.Id);

    // Save search: the current search becomes a named shelf.
    private async void OnLibrarySaveShelf(object sender, RoutedEventArgs e)
    {
        // Without a library, or with nothing worth saving, the click does nothing and shows no
        // status.
        if (_library is not { } library || !CanSaveShelf()) return;
        // The search is captured before the prompt opens, so edits made while it is open are not
        // saved.
        var (query, facets) = CurrentSearch();
        // The name prompt invokes the shelf creation through the callback. The status appears only
        // when the prompt yields a non-null result, which is then shown as the shelf's name.
        if (await PromptForNameAsync("Save as shelf", "Save", string.Empty, name => library.CreateSearchShelf(name, query, facets)) is { } created)
            StatusText.Text = $"Saved the shelf \"{created}\". It updates itself as machines come and go.";
    }
}
