/*
 * Builds the help window in code: a page list whose rows match the Pages table, and a scrolling
 * panel that is emptied and refilled whenever a page is shown. The constructor and ShowPage both
 * store the layout's key bindings and select a page by tag. Selecting a row calls Show, which
 * writes that page's heading and text. For the shortcuts page, Show lists the program's fixed keys
 * and then the stored layout bindings. Heading, Text and Row each add one element to that panel.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Sellaren.WinUI;

/// <summary>One of the open layout's key bindings: the keys, and what pressing them does.</summary>
public sealed record LayoutShortcut(string Keys, string Action);

/// <summary>
/// The help window: a page list on the left and the chosen page on the right. Pages are named by
/// tag: "welcome", "shortcuts" (the program's keys, then the open layout's) and
/// "rom-profile-editor". One window is reused; <see cref="ShowPage"/> turns it to another page.
/// </summary>
internal sealed class HelpWindow : Window
{
    /// <summary>
    /// The order sets both the list rows and their indexes: row i shows Pages[i].Title, and
    /// selecting it shows the page tagged Pages[i].Tag.
    /// </summary>
    private static readonly (string Tag, string Title)[] Pages =
    [
        ("welcome", "Getting started"),
        ("shortcuts", "Keyboard shortcuts"),
        ("rom-profile-editor", "ROM profile editor"),
    ];

    /// <summary>
    /// Shown on the shortcuts page as written; this table only describes keys and binds none of
    /// them.
    /// </summary>
    private static readonly (string Keys, string Action)[] ProgramKeys =
    [
        ("Ctrl+N", "New layout"),
        ("Ctrl+O", "Open a layout"),
        ("Ctrl+S", "Save"),
        ("Ctrl+Shift+S", "Save as"),
        ("Ctrl+,", "Settings"),
        ("F1", "Help"),
        ("F11", "Fullscreen"),
        ("Ctrl+R", "Reset the machine"),
        ("Ctrl+Shift+R", "Clear the machine's RAM"),
        ("Ctrl+P", "Show or hide the stats panel"),
        ("Ctrl+T", "Show or hide the toolbar"),
        ("Ctrl+M", "Sound on or off"),
        ("Ctrl+Z / Ctrl+Y", "Undo / redo while editing"),
        ("Arrows, Shift+Arrows", "Nudge the selection by 1 or 10 while editing"),
        ("Delete", "Delete the selection while editing"),
        ("Ctrl+Shift+Q", "Leave kiosk mode"),
    ];

    private readonly ListView _pageList = new() { SelectionMode = ListViewSelectionMode.Single, Width = 200 };
    private readonly StackPanel _page = new() { Spacing = 10, Padding = new Thickness(24) };
    /// <summary>
    /// Replaced on every ShowPage, so the shortcuts page lists the bindings passed last.
    /// </summary>
    private IReadOnlyList<LayoutShortcut> _shortcuts;

    public HelpWindow(string tag, IReadOnlyList<LayoutShortcut>? shortcuts)
    {
        // A null list becomes empty, so Show can count it and loop over it without checks.
        _shortcuts = shortcuts ?? [];
        Title = "SELLAREN Help";
        SellarenWindowChrome.TryApplyMica(this);
        AppWindow.Resize(new Windows.Graphics.SizeInt32(820, 640));

        // Titles go in Pages order, which the selection handler relies on to turn an index into a
        // tag.
        foreach (var (_, title) in Pages) _pageList.Items.Add(title);
        _pageList.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected, and that case is ignored.
            if (_pageList.SelectedIndex >= 0) Show(Pages[_pageList.SelectedIndex].Tag);
        };

        Grid root = new();
        // The list column sizes to the list's fixed 200 width, and the page takes the rest.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ScrollViewer scroller = new() { Content = _page };
        Grid.SetColumn(scroller, 1);
        root.Children.Add(_pageList);
        root.Children.Add(scroller);
        Content = root;
        // Called last, after the handler is attached, so selecting the first page draws it.
        ShowPage(tag, shortcuts);
    }

    /// <summary>Turns to the page named by <paramref name="tag"/>, with the layout's current shortcuts.</summary>
    public void ShowPage(string tag, IReadOnlyList<LayoutShortcut>? shortcuts)
    {
        _shortcuts = shortcuts ?? [];
        // An unknown tag shows the first page.
        int index = Math.Max(0, Array.FindIndex(Pages, p => p.Tag == tag));
        // Setting SelectedIndex to its current value raises no SelectionChanged, so the page is
        // redrawn directly. This keeps an already open shortcuts page current when a new layout's
        // bindings arrive.
        if (_pageList.SelectedIndex == index) Show(Pages[index].Tag);
        else _pageList.SelectedIndex = index;
    }

    private void Show(string tag)
    {
        // Each call rebuilds the page from empty, so turning pages never stacks content.
        _page.Children.Clear();
        // The tag always comes from Pages, so First finds a match.
        Heading(Pages.First(p => p.Tag == tag).Title);
        switch (tag)
        {
            case "shortcuts":
                foreach (var (keys, action) in ProgramKeys) Row(keys, action);
                Heading("This layout");
                // With no bindings the note is shown, and the loop below adds nothing.
                if (_shortcuts.Count == 0) Text("The open layout binds no keys.");
                foreach (LayoutShortcut shortcut in _shortcuts) Row(shortcut.Keys, shortcut.Action);
                break;
            case "rom-profile-editor":
                Text("The ROM profile editor changes what SELLAREN knows about the program ROM in the open bundle: its name, "
                    + "percentage, coin lines, lamp map and meter map.");
                Text("Edit turns the fields on. OK checks every field and writes the profile into the bundle, which then "
                    + "reloads; a field that does not check out is named and nothing is written. Revert puts back the "
                    + "profile the bundle was shipped with.");
                break;
            // Draws the welcome page.
            default:
                Text("SELLAREN runs fruit-machine cabinets from layout files (.sellaren) and edits those layouts.");
                Text("Open a layout with File > Open, or drop one on the window. File > New from ROM builds a starter "
                    + "layout from a game ROM. Insert coins and press the cabinet's buttons with the mouse or the keys "
                    + "the layout binds (see Keyboard shortcuts).");
                Text("The toolbar runs, pauses and resets the machine. Edit switches to the layout designer, where the "
                    + "cabinet's lamps, reels, buttons and artwork are moved and changed; Save writes them back to the file.");
                break;
        }
    }

    private void Heading(string text) =>
        _page.Children.Add(new TextBlock { Text = text, Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] });

    private void Text(string text) => _page.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });

    private void Row(string keys, string action)
    {
        Grid row = new() { ColumnSpacing = 16 };
        // Each row is its own grid, so the fixed 180 key column is what lines up the actions from
        // row to row.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        TextBlock what = new() { Text = action, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(what, 1);
        row.Children.Add(new TextBlock { Text = keys, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        row.Children.Add(what);
        _page.Children.Add(row);
    }
}
