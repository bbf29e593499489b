/*
 * Shows every switch input a chosen Pluto 6 board reports as a wrap grid of buttons; clicking one
 * pulses that input on the owning cabinet, and right-clicking copies its name to the clipboard.
 * The constructor picks a starting board and builds the header once, and ShowBoard rebuilds the
 * grid, the summary and the cell list whenever the board changes. A repeating dispatcher timer
 * calls Refresh, which shades each cell from the board's current input states. _board and _cells
 * are the state shared by ShowBoard, the click handlers and Refresh, and the timer stops when the
 * window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SellarenBoardDevices = Sellaren.Core.Boards.Pluto6.Devices;

namespace Sellaren.WinUI;

// Every switch line the Pluto 6 board answers to, as buttons: click one to press and release
// it and watch what the cabinet does, and see which lines this board's own program names.
internal sealed class Pluto6ButtonMatrixWindow : Window
{
    /// <summary>
    /// Poll period for Refresh; at 100 ms the highlights update about ten times a second.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(100);

    private readonly Pluto6Cabinet _owner;
    /// <summary>
    /// Board numbers with display names, read once from the owner at construction and never
    /// reloaded.
    /// </summary>
    private readonly IReadOnlyList<(int Board, string Name)> _boards;
    /// <summary>
    /// Pairs each input name with the Border that Refresh recolours; ShowBoard rebuilds it, so it
    /// only ever holds the displayed board's cells.
    /// </summary>
    private readonly List<(string Input, Border Cell)> _cells = new();
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _timer;
    private readonly ContentControl _linesHost = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch
    };
    private readonly TextBlock _summary = Pluto6WindowLayout.Caption(string.Empty);
    /// <summary>
    /// Read by the click handlers and by Refresh when they run, not when they were created, so both
    /// always act on the board currently shown.
    /// </summary>
    private int _board;

    public Pluto6ButtonMatrixWindow(Pluto6Cabinet owner)
    {
        ArgumentNullException.ThrowIfNull(owner);

        _owner = owner;
        _boards = owner.ButtonMatrixBoards();
        Title = "Button matrix";
        // Uses the cabinet's active board when it is listed, otherwise the first listed board, and
        // 0 when the list is empty; for example, active board 3 with boards {1, 2} starts on 1.
        _board = _boards.Any(entry => entry.Board == owner.ActiveBoard)
            ? owner.ActiveBoard
            : _boards.Count > 0 ? _boards[0].Board : 0;
        Content = BuildContent();
        // Builds the first grid and summary, and through Refresh polls the states once before the
        // timer exists.
        ShowBoard(_board);

        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = RefreshInterval;
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        // Stopping the timer here keeps Refresh from polling after the window has closed.
        Closed += (_, _) => _timer.Stop();

        Pluto6WindowLayout.Prepare(this, 820, 640);
    }

    private FrameworkElement BuildContent()
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(Pluto6WindowLayout.Title("Button matrix"));
        stack.Children.Add(Pluto6WindowLayout.Caption(
            "Every switch line this board answers to. Click a line to press and release it, then watch what the machine does: a reel spins, a hold lamp lights, the game starts. Named lines come from this board's own program; numbered lines are wiring nobody has identified yet. Right-click to copy a line's reference for a button in the editor."));

        // With one board or none there is no picker, and the window stays on its starting board.
        if (_boards.Count > 1)
        {
            var picker = new ComboBox { Header = "Machine", MinWidth = 220 };
            picker.ItemsSource = _boards.Select(entry => entry.Name).ToArray();
            // FindIndex returns -1 when no entry matches, and Math.Max turns that into the first
            // entry.
            picker.SelectedIndex = Math.Max(0, _boards.ToList().FindIndex(entry => entry.Board == _board));
            AutomationProperties.SetName(picker, "Board whose switch lines are shown");
            ToolTipService.SetToolTip(picker,
                "Each board of a linked cabinet scans its own switch bank and names its own panel.");
            picker.SelectionChanged += (_, _) =>
            {
                // SelectedIndex can be -1 when the selection is cleared, so out-of-range indexes
                // are ignored.
                if (picker.SelectedIndex >= 0 && picker.SelectedIndex < _boards.Count)
                {
                    ShowBoard(_boards[picker.SelectedIndex].Board);
                }
            };
            stack.Children.Add(picker);
        }

        stack.Children.Add(_summary);

        var root = new Grid { Padding = new Thickness(20), RowSpacing = 16 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // Row 1 is the star-sized row, so the line grid fills the remaining height and scrolls
        // inside it while the header keeps its natural height.
        Grid.SetRow(_linesHost, 1);
        root.Children.Add(stack);
        root.Children.Add(_linesHost);
        return root;
    }

    private void ShowBoard(int board)
    {
        _board = board;
        // Cleared before the new grid is built so that Refresh stops colouring the previous
        // board's cells.
        _cells.Clear();

        var inputs = _owner.InputsForBoard(board);
        _linesHost.Content = BuildLines(inputs);
        // Chooses among four texts in order: no inputs means nothing has been published yet, then
        // the board's own table, then bare numbered lines, and finally the built-in names.
        _summary.Text = inputs.Count == 0
            ? "This board has not published a panel yet. Is the machine running?"
            : _owner.BoardHasOwnButtonTable(board)
                ? $"{inputs.Count} lines, named from this board's own program."
                : inputs.Keys.Any(IsNumberedLine)
                    ? $"{inputs.Count} lines. Nothing is known about this board's panel, so " +
                      "the lines carry bare numbers; clicking one is how its button is found. " +
                      "IP 16 to IP 19 press every button on that line at once; MX1 IP19 and the " +
                      "like press only the one on that scan row."
                    : $"{inputs.Count} lines. This board's program carries no mined button " +
                      "wiring, so these are the built-in names and they may belong to another machine.";
        Refresh();
    }

    private FrameworkElement BuildLines(IReadOnlyDictionary<string, SellarenBoardDevices.CabinetInputDefinition> inputs)
    {
        var grid = new VariableSizedWrapGrid
        {
            Orientation = Orientation.Horizontal,
            ItemWidth = 156,
            ItemHeight = 52
        };

        // Buttons follow panel order from PanelInputOrder, not the dictionary's enumeration order.
        foreach (var name in SellarenBoardDevices.PanelInputOrder.Ordered(inputs.Keys))
        {
            var definition = inputs[name];
            var label = new TextBlock
            {
                Text = name.Replace('-', ' ').ToUpperInvariant(),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var cell = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                Child = label
            };
            var button = new Button
            {
                Content = cell,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 6)
            };
            ToolTipService.SetToolTip(button, AddressOf(definition) + ". Click to press and release it.");
            var input = name;
            button.Click += (_, _) =>
            {
                // Pulses the input on whichever board is displayed at the moment of the click.
                _owner.PulseBoardInput(input, _board);
                MainWindow.Instance?.ShowStatusFromBoardWindow(
                    $"Pulsed '{input}'. Watch what the machine does with it.");
            };
            button.ContextFlyout = CellMenu(input);

            grid.Children.Add(button);
            _cells.Add((input, cell));
        }

        return new ScrollViewer
        {
            Content = grid,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
    }

    private static MenuFlyout CellMenu(string input)
    {
        var menu = new MenuFlyout();
        var copy = new MenuFlyoutItem { Text = $"Copy reference  '{input}'" };
        copy.Click += (_, _) =>
        {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(input);
            // Only the bare input name goes on the clipboard, which is the form the editor takes
            // as a button reference.
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            MainWindow.Instance?.ShowStatusFromBoardWindow(
                $"Copied input reference '{input}'. Paste it onto a button in the editor.");
        };
        menu.Items.Add(copy);
        return menu;
    }

    private void Refresh()
    {
        // When no states are available, the cells keep the colours from the last successful poll.
        if (!_owner.TryGetBoardInputStates(_board, out var states))
        {
            return;
        }

        var held = Brush("CabinetAccentSoftBrush");
        var idle = new SolidColorBrush(Colors.Transparent);
        foreach (var (input, cell) in _cells)
        {
            // An input that is missing from the states, or reported false, shows as transparent.
            cell.Background = states.TryGetValue(input, out var on) && on ? held : idle;
        }
    }

    /// <summary>
    /// A result of 0 or more marks a name as a numbered line; negative results mean it is not one.
    /// </summary>
    private static bool IsNumberedLine(string name) =>
        SellarenBoardDevices.PanelInputOrder.NumberedLineBit(name) >= 0;

    private static string AddressOf(SellarenBoardDevices.CabinetInputDefinition definition)
    {
        if (definition.Source == SellarenBoardDevices.CabinetInputSource.StatusRegister)
        {
            return "board-status register, not a panel line";
        }

        var bit = System.Numerics.BitOperations.TrailingZeroCount(definition.Mask);
        // A null ScanRow means the input is read on every scan row rather than on one.
        return definition.ScanRow is { } row
            ? $"switch-bank line {bit}, scan row {row}"
            : $"switch-bank line {bit}, every scan row";
    }

    /// <summary>
    /// The cast requires the resource key to exist and to hold a SolidColorBrush; otherwise it
    /// throws.
    /// </summary>
    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Application.Current.Resources[key];
}
