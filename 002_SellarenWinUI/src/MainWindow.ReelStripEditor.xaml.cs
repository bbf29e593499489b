/*
 * Builds the reel artwork page of the main window and opens it in a separate artwork window.
 * OnMenuEditReelSymbols is the entry point: it takes the board's catalogue and groups and builds a
 * scrolling page. The page holds the whole-band section, one row per symbol with Replace, Reset
 * and Rename, and each group's reel-strip editors with one row per slot. Every change goes to
 * CommitReelSymbols as a lambda over the catalogue and the current ReelSymbolState. Strip edits
 * and slot choices are queued on the dispatcher because committing replaces the page from inside
 * an event of the old page. The methods share _reelSymbolWindow, _reelStripFocusSlot and the
 * working manifest, document and file path.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sellaren.Cabinet;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.ReelSymbols;
using Sellaren.WinUI.Rendering;
using Windows.Foundation;
using Windows.Networking;
using Windows.System;
using Windows.UI.Core;
using Windows.Web.Http;
using Windows.Web.Http.Filters;
using WinRT.Interop;
using LayoutDocument = Sellaren.WinUI.Rendering.LayoutDocument;
using MediaColor = Windows.UI.Color;

namespace Sellaren.WinUI;

public sealed partial class MainWindow : Window, ILayoutDesignerHost
{
    /// <summary>
    /// Builds the editor for one reel's strip. It shows a slot-count box, one row per slot and an
    /// add-symbol line, then a Remove button for each added symbol no slot uses and, when the card
    /// allows it, a reset button. Each control sends exactly one ReelStripChange through
    /// EditReelStrip, with a status message naming the reel.
    /// </summary>
    private FrameworkElement BuildReelStripEditor(
        IReelSymbolCatalogue catalogue,
        ReelSymbolGroup group,
        ReelStripCard card)
    {
        var reel = card.Reel;
        // Reels are indexed from zero but shown from one, so reel 0 reads "Reel 1".
        var name = $"Reel {reel + 1}";

        var stack = new StackPanel { Spacing = 6, Margin = new Thickness(0, 6, 0, 0) };

        // How many stops this reel is cut into, shown as output slots.
        var count = new NumberBox
        {
            Header = "Slots",
            Value = card.Slots.Count,
            Minimum = 1,
            Maximum = 48,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            Width = 140,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The handler is attached after Value is set, so building the box does not fire an edit.
        count.ValueChanged += (_, args) =>
        {
            // NumberBox reports NaN when its text is cleared, and that is ignored. A value equal
            // to the current count is also ignored, so only a real change is sent. The cast
            // truncates, so 5.9 would ask for 5 slots.
            if (double.IsNaN(args.NewValue) || (int)args.NewValue == card.Slots.Count) return;
            EditReelStrip(catalogue, group, reel,
                new ReelStripChange.SetCount((int)args.NewValue),
                $"{name} now has {(int)args.NewValue} slots.");
        };
        stack.Children.Add(count);

        // Slot rows follow the count box in strip order, one per entry in card.Slots.
        for (var slot = 0; slot < card.Slots.Count; slot++)
            stack.Children.Add(BuildReelStripSlot(catalogue, group, card, slot));

        var add = new TextBox { PlaceholderText = "New symbol name", Width = 200 };
        var everyReel = new CheckBox { Content = "On every reel", IsChecked = false };
        var addButton = new Button { Content = "Add symbol" };
        addButton.Click += (_, _) =>
        {
            // This name is the typed symbol name, trimmed, and it shadows the reel label inside
            // the lambda. Empty or whitespace-only input sends nothing.
            var name = add.Text.Trim();
            if (name.Length == 0) return;
            // IsChecked is a nullable bool, so only a definite tick asks for the symbol on every
            // reel.
            EditReelStrip(catalogue, group, reel,
                new ReelStripChange.AddSymbol(name, everyReel.IsChecked == true), $"'{name}' " +
                    "can now be given to a slot. Fit its picture in the symbol rows " +
                    "above.");
        };
        stack.Children.Add(new StackPanel
            { Orientation = Orientation.Horizontal, Spacing = 8, Children = { add, everyReel, addButton } });

        // Only symbols listed in AddedUnused get a Remove button, so a symbol that a slot uses
        // cannot be removed here.
        foreach (var symbol in card.AddedUnused)
        {
            // Each button's lambda uses this copy, so it removes the symbol it was built for.
            var captured = symbol;
            var forget = new Button { Content = $"Remove '{symbol}'" };
            ToolTipService.SetToolTip(forget, "An added symbol no slot uses can be removed.");
            forget.Click += (_, _) => EditReelStrip(catalogue, group, reel,
                new ReelStripChange.RemoveSymbol(captured), $"'{captured}' removed.");
            stack.Children.Add(forget);
        }

        // The reset button appears only when the card says its band can go back to the one read
        // from the machine.
        if (card.CanReset)
        {
            var reset = new Button { Content = "Reset to detected" };
            ToolTipService.SetToolTip(reset,
                "Drop the band entered by hand and draw the one read off the machine.");
            reset.Click += (_, _) => EditReelStrip(catalogue, group, reel,
                new ReelStripChange.ResetToDetected(), $"{name} is back on the band detected from the machine.");
            stack.Children.Add(reset);
        }

        return stack;
    }

    // One output slot of a reel: its number, which symbol it shows, and the
    // buttons and keys that move, copy, insert or remove it.
    private FrameworkElement BuildReelStripSlot(
        IReelSymbolCatalogue catalogue,
        ReelSymbolGroup group,
        ReelStripCard card,
        int slot)
    {
        // The reel index is read once here and captured by every action lambda in the row.
        var reel = card.Reel;
        // last is the index of the final slot. With one slot it is 0, so both Up and Down are
        // disabled.
        var last = card.Slots.Count - 1;

        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        line.Children.Add(new TextBlock
        {
            Text = (slot + 1).ToString(CultureInfo.InvariantCulture),
            Width = 28,
            VerticalAlignment = VerticalAlignment.Center,
        });

        ComboBox choice;
        line.Children.Add(choice = new ComboBox
        {
            ItemsSource = card.Choices,
            SelectedItem = card.Slots[slot],
            Width = 180,
        });
        // _reelStripFocusSlot names the slot whose combo should take the keyboard when the page is
        // rebuilt. It is cleared as soon as that row is built, so focus is given once and later
        // rebuilds leave it alone.
        if (_reelStripFocusSlot == slot)
        {
            _reelStripFocusSlot = null;
            // The keyboard has to come after the page is in the tree, or
            // Focus reports false and the combo stays where it was.
            choice.Loaded += (_, _) => choice.Focus(FocusState.Programmatic);
        }
        // This fires for any change of the selected item, including a change that puts back the
        // symbol the slot already has.
        choice.SelectionChanged += (_, _) =>
        {
            // A null or non-string selection is ignored. Unlike EditReelStrip, the message queued
            // here has no reminder to save the layout.
            if (choice.SelectedItem is not string name) return;
            // The window closes its content and opens a new one inside an
            // event of the old, so it waits for that event to leave.
            base.DispatcherQueue.TryEnqueue(() => CommitReelSymbols(state =>
                catalogue.EditStrip(state, group, reel, new ReelStripChange.SetSlot(slot, name)),
                $"{name} is on view next to the reel."));
        };

        // Wraps a change with a message built from the one-based slot number. Moving slot index 2
        // up reads "Slot 3 is now moved up."
        void Edit(ReelStripChange change, string done) =>
            EditReelStrip(catalogue, group, reel, change,
                $"Slot {slot + 1} is now {done}.");

        // Each tuple describes one action, and both the button and its shortcut use the same
        // Enabled flag and Act. Duplicate and Insert stop at 48 slots, the same ceiling as the
        // count box, and Delete stops at one slot. Insert passes this slot's current symbol as the
        // new slot's symbol.
        foreach (var (label, enabled, tip, key, modifiers, act) in new (
            string Label, bool Enabled, string Tip, VirtualKey Key, VirtualKeyModifiers Modifiers, Action Act)[]
            {
                ("Up", slot > 0,
                    "Move this slot up one place (Alt+Up).", VirtualKey.Up, VirtualKeyModifiers.Menu,
                    () => Edit(new ReelStripChange.Move(slot, slot - 1), "moved up")),
                ("Down", slot < last,
                    "Move this slot down one place (Alt+Down).", VirtualKey.Down, VirtualKeyModifiers.Menu,
                    () => Edit(new ReelStripChange.Move(slot, slot + 1), "moved down")),
                ("Duplicate", card.Slots.Count < 48,
                    "Repeat this slot straight after itself (Ctrl+D).", VirtualKey.D, VirtualKeyModifiers.Control,
                    () => Edit(new ReelStripChange.Duplicate(slot), "duplicated")),
                ("Insert", card.Slots.Count < 48,
                    "Insert a slot here, with the same symbol (Insert).", VirtualKey.Insert, VirtualKeyModifiers.None,
                    () => Edit(new ReelStripChange.Insert(slot, card.Slots[slot]), "inserted")),
                ("Delete", card.Slots.Count > 1,
                    "Remove this slot (Delete).", VirtualKey.Delete, VirtualKeyModifiers.None,
                    () => Edit(new ReelStripChange.Delete(slot), "removed")),
            })
        {
            // A disabled action still shows its button, greyed out, so the row keeps the same
            // layout.
            line.Children.Add(SlotButton(label, enabled, tip, act));
            // A disabled action gets no shortcut at all; see AddSlotKey.
            AddSlotKey(line, key, modifiers, enabled, act);
        }
        return line;
    }

    // A small version of the buttons the rest of this page uses, kept small
    // on purpose: a reel has one of these for every slot of the strip.
    private static Button SlotButton(string label, bool enabled, string tip, Action click)
    {
        // The tighter padding keeps five buttons per slot row compact.
        var button = new Button { Content = label, IsEnabled = enabled, Padding = new Thickness(8, 2, 8, 2) };
        ToolTipService.SetToolTip(button, tip);
        button.Click += (_, _) => click();
        return button;
    }

    // A slot's keys work while the keyboard is inside its row.
    private static void AddSlotKey(
        UIElement row, VirtualKey key, VirtualKeyModifiers modifiers, bool enabled, Action act)
    {
        // No accelerator is added for a disabled action, so its key does nothing in this row.
        if (!enabled) return;
        // Setting ScopeOwner to the row stops the same key in another slot's row from acting on
        // this slot.
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers, ScopeOwner = row };
        accelerator.Invoked += (_, args) =>
        {
            // Marking the key as handled stops it from being processed further once this slot's
            // action has run.
            args.Handled = true;
            act();
        };
        row.KeyboardAccelerators.Add(accelerator);
    }

    // Applies a change to a reel's strip once the current event has
    // returned, and reminds the user to save the layout to keep it.
    private void EditReelStrip(
        IReelSymbolCatalogue catalogue,
        ReelSymbolGroup group,
        int reel,
        ReelStripChange change,
        string done) =>
        base.DispatcherQueue.TryEnqueue(() => CommitReelSymbols(state =>
            catalogue.EditStrip(state, group, reel, change),
            done + " Save the layout to keep it."));

    /// <summary>
    /// Opens the reel artwork window from the menu, or refreshes the one already open. It runs only
    /// in edit mode with a layout open.
    /// </summary>
    private void OnMenuEditReelSymbols(object sender, RoutedEventArgs e)
    {
        if (!_editMode || !_layoutOpen)
            return;
        // The map comes from this board's own catalogue.
        var catalogue = BoardSets.ReelSymbols(_workingManifest!.Board);
        // A board with no reel symbol catalogue gives null, which falls back to an empty group
        // list.
        var groups = catalogue?.Groups(CurrentReelSymbolState())
                     ?? Array.Empty<ReelSymbolGroup>();
        // The window still opens with no symbol groups as long as some reel can take a whole-band
        // picture.
        if (groups.Count == 0 && ReelBandTargets().Count == 0)
        {
            StatusText.Text = "This layout has no reels, and the machine prints no named " +
                              "symbols, so there is no reel artwork to fit.";
            return;
        }

        var page = BuildReelSymbolPage(catalogue, groups);

        // A window already open takes the new page; otherwise a new one is
        // opened and forgotten again when it closes.
        var existing = _reelSymbolWindow;
        // At most one artwork window is kept. A second menu click swaps the fresh page into it and
        // brings it forward.
        if (existing is not null)
        {
            existing.Content = page;
            SellarenWindowChrome.ActivateAndRaise(existing);
            return;
        }
        var window = new ReelSymbolArtworkWindow(page);
        _reelSymbolWindow = window;
        // The field is cleared only if it still refers to this window, so a closing window cannot
        // forget a different one stored later.
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_reelSymbolWindow, window))
                _reelSymbolWindow = null;
        };
        SellarenWindowChrome.ActivateAndRaise(window);
    }

    /// <summary>
    /// Builds a new state from the current manifest, profile JSON and file path on each call, so
    /// edits and checks see the latest values.
    /// </summary>
    private ReelSymbolState CurrentReelSymbolState() =>
        new(_workingManifest!, _document.ProfileJson, _currentFilePath);

    /// <summary>
    /// Lays out the page: the help text, the whole-band section if any, a help paragraph for the
    /// symbol rows, then one section per group. Each section holds a heading, the group's symbol
    /// rows and its reel-strip section. A null catalogue still gives the band part, with no symbol
    /// sections.
    /// </summary>
    private FrameworkElement BuildReelSymbolPage(
        IReelSymbolCatalogue? catalogue,
        IReadOnlyList<ReelSymbolGroup> groups)
    {
        var page = new StackPanel { Spacing = 16 };

        // The whole-band choice comes first, ahead of the symbol rows.
        page.Children.Add(new TextBlock
        {
            Text =
                "A reel can be dressed in two ways, and this layout can keep both: a " +
                "picture for each symbol, or one picture of the whole band wrapped round " +
                "the reel. Under Whole band, choose which one each reel draws with; " +
                "switching keeps the other stored. For a whole band, pick one tall " +
                "picture of the band, top stop at the top. It is stored as it is and " +
                "stretched round the reel, so it can be any size. If it lands a stop " +
                "out, nudge it with the reel's Symbol offset in the designer; if it " +
                "runs the wrong way, tick the reel's Reversed box. Remove takes the " +
                "band picture out and puts the reel back on its symbols.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current
                .Resources["TextSecondaryBrush"],
        });

        // BuildReelBandSection may return null, and then no band section is added.
        if (BuildReelBandSection() is { } bandSection)
            page.Children.Add(bandSection);

        // The symbol rows are explained only when there are any.
        if (catalogue is not null && groups.Count > 0)
        {
            page.Children.Add(new TextBlock
            {
                Text = "Below, one row per symbol the program prints, named as its own " +
                       "tables name it. Each replacement is stored in this layout and " +
                       "applies to that symbol alone, so two symbols sharing a " +
                       "placeholder picture can still be given different artwork. " +
                       "Rename a symbol the ROM does not label (the ones showing as a " +
                       "bare mask) to whatever the glass actually prints; the name is " +
                       "kept in this layout's copy of the machine's record. Reset " +
                       "restores the built-in picture. Ctrl+Z in the cabinet window " +
                       "reverses one change at a time.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current
                    .Resources["TextSecondaryBrush"],
            });
        }

        // When the catalogue is null the loop stops before building anything, because every row
        // and strip needs the catalogue.
        foreach (var group in groups)
        {
            // Without a catalogue there is no group to edit.
            if (catalogue is null)
                break;

            var section = new StackPanel { Spacing = 8 };
            // Heading falls back to Title when it is null. ToUpperInvariant keeps the letters the
            // same whatever the user's culture.
            section.Children.Add(new TextBlock
            {
                Text = (group.Heading ?? group.Title).ToUpperInvariant(),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                CharacterSpacing = 60,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current
                    .Resources["AccentBrush"],
            });

            foreach (var symbol in group.Symbols)
                section.Children.Add(BuildReelSymbolRow(catalogue, group, symbol));

            // The group's reel strips follow its symbol rows.
            if (BuildReelStripSection(catalogue, group) is { } strip)
                section.Children.Add(strip);

            page.Children.Add(section);
        }

        // Turning off horizontal scrolling keeps the page at the window's width, so the long help
        // text wraps instead of running off to the side.
        return new ScrollViewer
        {
            Padding = new Thickness(20),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = page,
        };
    }

    /// <summary>
    /// Builds one symbol's row as a three-column grid: a framed preview, then name, reels and
    /// current assignment, then the action buttons.
    /// </summary>
    private FrameworkElement BuildReelSymbolRow(
        IReelSymbolCatalogue catalogue,
        ReelSymbolGroup group,
        ReelSymbolRow symbol)
    {
        // Fill stretches the picture to 58 by 42 whatever its shape. Hit testing is off, so
        // pointer input passes through the preview.
        var preview = new Image
        {
            Width = 58,
            Height = 42,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill,
            Source = ReelSymbolImage(catalogue, symbol),
            IsHitTestVisible = false,
        };
        var previewFrame = new Border
        {
            Width = 66,
            Height = 50,
            Padding = new Thickness(3),
            Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current
                .Resources["PanelBackgroundBrush"],
            BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current
                .Resources["PanelBorderBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = preview,
        };

        var assignment = new TextBlock
        {
            Text = ReelSymbolAssignment(catalogue, symbol),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current
                .Resources["TextSecondaryBrush"],
        };
        var details = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = DisplaySymbolName(symbol.Name), FontWeight = FontWeights.SemiBold },
                new TextBlock
                {
                    Text = symbol.Reels,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current
                        .Resources["TextSecondaryBrush"],
                },
                assignment,
            },
        };

        var replace = new Button { Content = "Replace..." };
        // Reset is enabled only when the symbol has a stored replacement. This is checked once
        // when the row is built, and the row is not updated later.
        var reset = new Button
        {
            Content = "Reset",
            IsEnabled = catalogue.ReplacementPath(CurrentReelSymbolState(), symbol) is not null,
        };
        // A cancelled picker returns null and changes nothing. Otherwise the chosen path is stored
        // as the replacement through CommitReelSymbols.
        replace.Click += async (_, _) =>
        {
            var assetPath = await PickSymbolArtworkAsync();
            if (assetPath is null)
                return;
            CommitReelSymbols(
                state => catalogue.SetReplacement(state, symbol, assetPath),
                "Reel symbol artwork replaced.");
        };
        // Passing null as the replacement path resets the symbol to its built-in picture.
        reset.Click += (_, _) => CommitReelSymbols(
            state => catalogue.SetReplacement(state, symbol, null),
            "Reel symbol artwork reset.");

        // Rename is available only in groups that allow it.
        var rename = new Button { Content = "Rename...", IsEnabled = group.CanRename };
        rename.Click += async (_, _) => await RenameReelSymbolAsync(catalogue, group, symbol);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { replace, reset, rename },
        };

        // Auto, star, Auto gives the middle column whatever width is left, so long texts there are
        // cut with an ellipsis rather than pushing the buttons off the row.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(previewFrame, 0);
        Grid.SetColumn(details, 1);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(previewFrame);
        grid.Children.Add(details);
        grid.Children.Add(actions);

        return new Border
        {
            Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["PanelBackgroundBrush"],
            BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["PanelBorderBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = grid,
        };
    }

}
