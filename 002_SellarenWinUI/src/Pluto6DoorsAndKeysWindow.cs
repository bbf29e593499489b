using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Layout.Boards.Pluto6.Format;

namespace Sellaren.WinUI;

/// <summary>
/// Doors and keys, latched: a switch that is on stays on until it is turned off,
/// as it does on the real cabinet. On a cabinet with several boards the
/// choice of machine leads the window, and the doors it drives belong to it.
/// </summary>
internal sealed class Pluto6DoorsAndKeysWindow : Window
{
    private readonly Pluto6Cabinet _host;
    private readonly IReadOnlyList<(int Board, string Name)> _boards;
    private readonly ComboBox? _picker;
    private StackPanel? _customHost;
    private TextBox? _customLabel;
    private ComboBox? _customLine;
    private ComboBox? _customRow;
    private TextBlock? _customResult;
    private int _board;
    /// <summary>
    /// Raised while ShowBoard writes IsOn itself, so the Toggled handlers ignore those changes and
    /// restoring one board's switches never re-drives the machine.
    /// </summary>
    private bool _showing;
    private readonly List<ToggleSwitch> _toggles = new();
    /// <summary>
    /// Keyed by board as well as line, so each machine of a linked cabinet keeps its own switch
    /// states. RAM clear is never stored here.
    /// </summary>
    private readonly Dictionary<(int Board, string Line), bool> _latched = new();
    private readonly List<ToggleSwitch> _customToggles = new();

    public Pluto6DoorsAndKeysWindow(Pluto6Cabinet host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
        _boards = host.PlugFitmentBoards();
        // The service board may not be in the list. In that case the first board is used, or 0
        // when the list is empty.
        _board = BoardOrFirst(host.ServiceBoard);
        Title = "Doors and keys";

        // A linked cabinet carries a game per board, and each of those games
        // has its own doors, keys and hopper buttons. The choice of machine is
        // made here, and only the machine whose doors are shown is driven.
        if (_boards.Count > 1)
        {
            _picker = new ComboBox { Header = "Machine", MinWidth = 220 };
            _picker.ItemsSource = _boards.Select(entry => entry.Name).ToArray();
            _picker.SelectedIndex = IndexOf(_board);
            AutomationProperties.SetName(_picker, "Board whose doors and keys are shown");
            ToolTipService.SetToolTip(_picker, "Each board of a linked cabinet has its own doors, keys and hopper buttons.");
            _picker.SelectionChanged += (_, _) =>
            {
                // SelectedIndex is -1 when the selection is cleared, so only a real entry switches
                // boards.
                if (_picker.SelectedIndex >= 0 && _picker.SelectedIndex < _boards.Count)
                    ShowBoard(_boards[_picker.SelectedIndex].Board);
            };
        }

        var panel = Pluto6WindowLayout.Stack(10,
            Pluto6WindowLayout.Header("SERVICE SWITCHES"),
            Switch("Test", "test", "F5"),
            Switch("Refill key", "refill", "F6"),
            Switch("Cash door", "cash-door", "F7"),
            Switch("Service door", "serv-door", "F8"),
            Switch("Hopper door", "hopp-door", "F9"),
            Pluto6WindowLayout.Caption("These latch, like the switches on the real cabinet: what you set here stays set until you clear it. Some machines re-initialise the moment a door opens; let them finish, then press Test."));
        // Index 1 places the picker just under the header, above the switches it governs.
        if (_picker is not null)
            panel.Children.Insert(1, _picker);

        Content = Pluto6WindowLayout.Root(Pluto6WindowLayout.Stack(16,
            Pluto6WindowLayout.Title("Doors and keys"),
            Pluto6WindowLayout.Panel(panel),
            Pluto6WindowLayout.Panel(BuildCustomDoors()),
            Pluto6WindowLayout.Panel(Pluto6WindowLayout.Stack(10,
                Pluto6WindowLayout.Header("POWER-UP"),
                Switch("RAM clear", "ram-clear", "F12"),
                Pluto6WindowLayout.Caption("The ROM only reads RAM CLEAR while it is booting, so setting it on a running machine does nothing. Use Machine > Clear RAM to reboot with it held.")
            ))
        ));
        // When the keyboard moves to another board, follow it, so the doors
        // shown here are the ones the pressed key actually drives.
        _host.KeyboardSeatChanged += OnKeyboardSeatChanged;
        // Unhooked on close so the cabinet no longer calls into, or holds on to, a closed window.
        Closed += (_, _) => _host.KeyboardSeatChanged -= OnKeyboardSeatChanged;
        ShowCustomDoors();
        // The extra height makes room for the machine picker.
        Pluto6WindowLayout.Prepare(this, 460, _picker is null ? 760 : 820);
    }

    // Doors beyond the three the cabinet has a key for, added by the line
    // they are wired to and saved so the next open lists them.
    private StackPanel BuildCustomDoors()
    {
        _customLabel = new TextBox { Header = "Name", PlaceholderText = "Top box door", MinWidth = 200 };

        var line = new ComboBox { Header = "Line", MinWidth = 100 };
        // The list index is the bit number, from IP 0 to IP 31.
        line.ItemsSource = Enumerable.Range(0, 32).Select(bit => $"IP {bit}").ToArray();
        line.SelectedIndex = 0;
        _customLine = line;

        var row = new ComboBox { Header = "Row", MinWidth = 120 };
        // Entry 0 is "Every row", so entry n stands for scan row n - 1.
        row.ItemsSource = new[] { "Every row" }.Concat(Enumerable.Range(0, 6).Select(r => $"Row {r}")).ToArray();
        row.SelectedIndex = 0;
        row.IsEnabled = false;
        _customRow = row;
        ToolTipService.SetToolTip(_customRow, "Lines 16 to 19 are shared by several switches, one per scan row. Pick the row to throw only that switch. The machine's input test shows it as MX row IP line.");

        // Rows mean nothing off those four lines, so the choice is only offered
        // there. Choosing another line goes back to every row.
        _customLine.SelectionChanged += (_, _) =>
        {
            var matrix = _customLine.SelectedIndex is >= 16 and <= 19;
            _customRow.IsEnabled = matrix;
            if (!matrix) _customRow.SelectedIndex = 0;
        };

        var add = new Button { Content = "Add door", VerticalAlignment = VerticalAlignment.Bottom };
        add.Click += (_, _) => AddCustomDoor();

        var inputs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        inputs.Children.Add(_customLine);
        inputs.Children.Add(_customRow);
        inputs.Children.Add(add);

        _customHost = new StackPanel { Spacing = 10 };
        _customResult = Pluto6WindowLayout.Caption(string.Empty);

        return Pluto6WindowLayout.Stack(10,
            Pluto6WindowLayout.Header("YOUR DOORS AND KEYS"),
            _customHost,
            _customLabel,
            inputs,
            _customResult,
            Pluto6WindowLayout.Caption("If a door on this machine is not one of the three above, add it here by the line it is wired to. Find the line by opening the machine's door test and pressing IP buttons until it reads the door. Doors added here belong to the machine chosen above and are kept with the layout once it is saved."));
    }

    private void ShowCustomDoors()
    {
        if (_customHost is null) return;
        // Both are cleared so toggles from the previous board are not left behind.
        _customToggles.Clear();
        _customHost.Children.Clear();

        var doors = _host.CabinetDoorsForBoard(_board);
        foreach (var door in doors)
        {
            var toggle = new ToggleSwitch { Header = door.Label + " (" + LineCaption(door.Line) + ")" };
            toggle.Tag = door.Line;
            toggle.OnContent = "Asserted";
            toggle.OffContent = "Idle";
            // Keep what the operator had set for this line, whether they
            // asserted it before the window opened or since.
            toggle.IsOn = _latched.GetValueOrDefault((_board, door.Line));
            toggle.Toggled += OnCustomToggled;
            _customToggles.Add(toggle);

            var remove = new Button { Content = "Remove", VerticalAlignment = VerticalAlignment.Bottom };
            AutomationProperties.SetName(remove, "Remove " + door.Label);
            var removed = door;
            remove.Click += (_, _) => RemoveCustomDoor(removed);

            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            row.Children.Add(toggle);
            row.Children.Add(remove);
            _customHost.Children.Add(row);
        }

        // An empty list shows a note rather than a blank panel.
        if (doors.Count == 0)
            _customHost.Children.Add(Pluto6WindowLayout.Caption("None added for this machine."));
    }

    private void AddCustomDoor()
    {
        if (_customLine is null || _customRow is null || _customLabel is null) return;
        var bit = _customLine.SelectedIndex;
        if (bit < 0) return;
        // With Row 2 chosen (entry 3) this gives 2. With the row box disabled it gives -1, which
        // means a plain numbered line.
        var row = _customRow.IsEnabled ? _customRow.SelectedIndex - 1 : -1;
        var line = row >= 0 ? CabinetInputCatalog.MatrixLineName(row, bit) : CabinetInputCatalog.NumberedLineName(bit);

        var doors = _host.CabinetDoorsForBoard(_board).ToList();
        // Lines are compared ignoring case, so the same line cannot be added twice under different
        // casing.
        if (doors.Any(door => door.Line.Equals(line, StringComparison.OrdinalIgnoreCase)))
        {
            SetCustomResult(LineCaption(line) + " is already on the list.");
            return;
        }
        var name = _customLabel.Text.Trim();
        // A blank name falls back to a label built from the line.
        doors.Add(new CabinetDoor { Label = name.Length > 0 ? name : "Door on " + LineCaption(line), Line = line });
        // The save result is shown as returned, whether it reports success or failure.
        SetCustomResult(_host.SaveCabinetDoors(_board, doors));
        _customLabel.Text = string.Empty;
        ShowCustomDoors();
    }

    private void RemoveCustomDoor(CabinetDoor door)
    {
        // An asserted line has to be let go before it leaves the list, or the
        // machine is left holding something the window no longer shows.
        if (_latched.GetValueOrDefault((_board, door.Line)))
        {
            _latched[(_board, door.Line)] = false;
            // The release goes to this board only.
            _host.SetClaimedLineState(door.Line, false, _board);
        }
        var kept = _host.CabinetDoorsForBoard(_board)
            .Where(candidate => !candidate.Line.Equals(door.Line, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        SetCustomResult(_host.SaveCabinetDoors(_board, kept));
        ShowCustomDoors();
    }

    private void SetCustomResult(string text)
    {
        if (_customResult is not null) _customResult.Text = text;
    }

    /// <summary>
    /// Hyphens become spaces and the text is upper-cased, e.g. "serv-door" reads "SERV DOOR".
    /// </summary>
    private static string LineCaption(string line) => line.Replace('-', ' ').ToUpperInvariant();

    private void OnCustomToggled(object sender, RoutedEventArgs e)
    {
        // Unlike the fixed switches, RAM clear does not apply here. Every custom door is latched
        // per board.
        if (_showing || sender is not ToggleSwitch toggle || toggle.Tag is not string line) return;
        _latched[(_board, line)] = toggle.IsOn;
        // Claimed, so the line keeps its level while the switch is asserted.
        _host.SetClaimedLineState(line, toggle.IsOn, _board);
    }

    private int BoardOrFirst(int board) => _boards.Any(entry => entry.Board == board)
        ? board
        : _boards.Count > 0 ? _boards[0].Board : 0;

    /// <summary>
    /// Clamped to 0 so an unknown board selects the first entry instead of -1.
    /// </summary>
    private int IndexOf(int board) => Math.Max(0, _boards.ToList().FindIndex(entry => entry.Board == board));

    private void OnKeyboardSeatChanged(object? sender, EventArgs e)
    {
        // Changing SelectedIndex raises SelectionChanged, which calls ShowBoard. Setting the same
        // index raises nothing. Without a picker the window stays on its first board.
        if (_picker is not null) _picker.SelectedIndex = IndexOf(BoardOrFirst(_host.ServiceBoard));
    }

    /// <summary>Show the toggles this machine's own cabinet wires to it, each
    /// keeping what it was left set to for that machine.</summary>
    private void ShowBoard(int board)
    {
        _board = board;
        _showing = true;
        try
        {
            foreach (var toggle in _toggles)
            {
                // RAM clear is left as it stands, since it is never latched per board.
                if (toggle.Tag is not string input || input == "ram-clear") continue;
                toggle.IsOn = _latched.GetValueOrDefault((board, input));
            }
        }
        finally { _showing = false; }
        // Custom doors belong to a board, so their list is rebuilt for the new one.
        ShowCustomDoors();
    }

    private ToggleSwitch Switch(string label, string input, string key)
    {
        var toggle = new ToggleSwitch { Header = label + " (" + key + ")" };
        toggle.Tag = input;
        toggle.OnContent = "Asserted";
        toggle.OffContent = "Idle";
        toggle.Toggled += OnToggled;
        _toggles.Add(toggle);
        return toggle;
    }

    private void OnToggled(object sender, RoutedEventArgs e)
    {
        if (_showing) return;
        if (sender is not ToggleSwitch toggle || toggle.Tag is not string input) return;
        // RAM clear still reaches the machine but is not remembered. It only matters at boot.
        if (input != "ram-clear") _latched[(_board, input)] = toggle.IsOn;
        _host.SetServiceInput(input, toggle.IsOn, _board);
    }
}
