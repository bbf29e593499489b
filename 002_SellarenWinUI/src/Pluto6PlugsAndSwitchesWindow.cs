/*
 * A WinUI window that shows and edits the fitment of one board of a `Pluto6Cabinet`: the
 * configuration keys, two eight-switch DIL banks, the cabinet strap, the validators, the terminal
 * plug and thirty-two raw input lines. The constructor picks a starting board, builds the controls
 * and fills them through `ShowBoard` from the owner's `PlugFitmentForBoard`. A repeating UI-thread
 * timer calls `ShowBoard` again whenever the owner's `PlugFitments` list becomes a different
 * instance. Apply and Reset each confirm through a dialog and then pass `TargetBoards` to
 * `ApplyPlugFitment`, with a new override or with null, and show the returned text. Every editing
 * control stays disabled while the selected board has no fitment.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Sellaren.Cabinet.Boards.Pluto6.Engine;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Sellaren.Core.Boards.Pluto6;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Layout.Boards.Pluto6.Format;
using Windows.Graphics;

namespace Sellaren.WinUI;

// The Plugs and Switches window is a live window whose controls drive ApplyPlugFitment for whichever
// board the operator picks; a new fitment takes effect across a power cycle of that board.
internal sealed class Pluto6PlugsAndSwitchesWindow : Window
{
    /// <summary>
    /// The timer only compares one list reference per tick, so a half-second poll picks up a newly
    /// published fitment without visible delay.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Indexes line up with the `_strap` items: 0 is null (keep the program's own fitment), then
    /// "low", "high" and "undriven". `ShowBoard` and `ApplyAsync` both rely on this shared index,
    /// so reordering either list breaks both directions.
    /// </summary>
    private static readonly string?[] StrapValues = [null, "low", "high", "undriven"];

    private readonly Pluto6Cabinet _owner;
    private readonly IReadOnlyList<(int Board, string Label)> _boards;
    /// <summary>
    /// `KeyPicker` builds one item per key from 0 upward, so a picker's `SelectedIndex` is the key
    /// number itself; this picker offers keys 0 to 15.
    /// </summary>
    private readonly ComboBox _percentage = KeyPicker("Percentage key", 15, PercentageLegend);
    private readonly ComboBox _stake = KeyPicker("Stake key", 7, _ => null);
    /// <summary>
    /// Key 0 is annotated as having no jackpot key; keys 1 to 15 are shown bare.
    /// </summary>
    private readonly ComboBox _jackpot = KeyPicker("Jackpot key", 15, key => key == 0 ? "no jackpot key" : null);
    private readonly ToggleSwitch[] _bank1 = new ToggleSwitch[8];
    private readonly ToggleSwitch[] _bank2 = new ToggleSwitch[8];
    private readonly ComboBox _strap = Picker("Cabinet type strap",
        ["Program fitment (default)", "Soldered low", "Soldered high", "Undriven"]);
    /// <summary>
    /// Index 0 is "Program default". Each later item's text, "Manufacturer ProductCode", is the
    /// identity string that `IdentityAt` stores and `IdentityIndex` matches back.
    /// </summary>
    private readonly ComboBox _coinMech = Picker("Coin mech", BuildIdentityItems(CabinetCoinAcceptorCatalog.All
        .Select(identity => $"{identity.Manufacturer} {identity.ProductCode}")));
    /// <summary>
    /// "Not fitted" at index 1 is a real stored identity, distinct from index 0, which stores
    /// nothing and leaves the program's default in place.
    /// </summary>
    private readonly ComboBox _noteMech = Picker("Note acceptor", BuildIdentityItems(new[] { "Not fitted" }
        .Concat(CabinetNoteAcceptorCatalog.All.Select(identity => $"{identity.Manufacturer} {identity.ProductCode}"))));
    /// <summary>
    /// `Range(2, 15)` yields terminals 2 to 16, so any index above 0 means terminal index + 1, e.g.
    /// index 1 is Terminal 2 and index 15 is Terminal 16.
    /// </summary>
    private readonly ComboBox _terminal = Picker("Terminal number",
        new[] { "Derived from board position (default)" }
            .Concat(Enumerable.Range(2, 15).Select(terminal => $"Terminal {terminal}")).ToArray());
    /// <summary>
    /// Filled by `BuildLineGrid`; the array index is the line number handed to `NumberedLineName`.
    /// </summary>
    private readonly ComboBox[] _lines = new ComboBox[32];
    /// <summary>
    /// Ticked by default, so Apply and Reset reach every powered-up station unless the operator
    /// unticks it.
    /// </summary>
    private readonly CheckBox _everyStation = new CheckBox { Content = "Fit every station the same", IsChecked = true };
    private readonly Button _apply;
    private readonly Button _restore;
    private readonly Button _clearRam;
    private readonly TextBlock _provenance = Pluto6WindowLayout.Caption(string.Empty);
    private readonly TextBlock _result = Pluto6WindowLayout.Caption(string.Empty);
    private readonly DispatcherQueueTimer _timer;
    /// <summary>
    /// The board whose fitment is shown; Apply, Reset and the refresh timer all act on it.
    /// </summary>
    private int _board;
    /// <summary>
    /// The `PlugFitments` instance read by the last `ShowBoard`. `RefreshAfterPowerUp` compares
    /// against it by reference only.
    /// </summary>
    private IReadOnlyList<CabinetBoardFitment> _seen = [];

    public Pluto6PlugsAndSwitchesWindow(Pluto6Cabinet owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        _owner = owner;
        _boards = owner.PlugFitmentBoards();
        Title = "Game Configuration";
        _apply = new Button { Content = "Apply and power cycle..." };
        _apply.Click += async (_, _) => await ApplyAsync();
        _restore = new Button { Content = "Reset to the recorded fitment" };
        _restore.Click += async (_, _) => await RestoreAsync();
        _clearRam = new Button { Content = "Clear RAM" };
        ToolTipService.SetToolTip(_clearRam,
            "Wipes the battery-backed RAM and cold-boots the board, exactly as the operator's RAM-clear procedure does. The first " +
            "thing to try on a machine refusing a new fitment.");
        _clearRam.Click += async (_, _) =>
        {
            // The result line is only written when `ClearMachineRamAsync` reports true; a false
            // result leaves the previous message in place.
            if (await _owner.ClearMachineRamAsync(Content.XamlRoot))
            {
                _result.Text = "RAM cleared; the board is cold-booting.";
            }
        };
        // The owner's active board is preferred only if it appears in the list. For example,
        // boards [3, 5] with active board 4 start on 3, and an empty list falls back to 0.
        _board = _boards.Any(entry => entry.Board == owner.ActiveBoard)
            ? owner.ActiveBoard : _boards.Count > 0 ? _boards[0].Board : 0;
        // `BuildContent` must run before `ShowBoard`, because it fills the `_bank1`, `_bank2` and
        // `_lines` arrays that `ShowBoard` walks.
        Content = Pluto6WindowLayout.Root(BuildContent());
        ShowBoard(_board);
        // The timer comes from the window's own `DispatcherQueue`, so each tick runs on the UI
        // thread and may touch the controls directly; closing the window stops it.
        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = RefreshInterval;
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) => RefreshAfterPowerUp();
        _timer.Start();
        Closed += (_, _) => _timer.Stop();
        Pluto6WindowLayout.Prepare(this, 560, 860);
    }

    private FrameworkElement BuildContent()
    {
        var layout = new StackPanel { Spacing = 8 };
        layout.Children.Add(Pluto6WindowLayout.Title("Game Configuration"));
        layout.Children.Add(Pluto6WindowLayout.Caption(
            "Everything an installer sets on the bench: the configuration plugs, the DIL switches, the cabinet strap, the " +
            "validators fitted, the terminal plug and any raw wires. The ROM reads them at boot or after a RAM clear and polices them " +
            "against its battery. Setting them here changes only what the virtual lines read as: the ROM may log the change, demand a " +
            "RAM clear, or refuse the fitment with an alarm, and that refusal is the machine speaking, not a fault in SELLAREN. Read the " +
            "machine's own display, change a setting, and read it again."));
        // A single-board cabinet gets no picker, and `_board` keeps the constructor's choice.
        if (_boards.Count > 1)
        {
            // One configuration per board: a linked cabinet's boards each wear their own plugs and switches.
            var picker = new ComboBox { Header = "Machine", MinWidth = 220, ItemsSource = _boards.Select(entry => entry.Label).ToArray() };
            // `FindIndex` returns -1 when `_board` is not listed, which `Math.Max` turns into the
            // first entry.
            picker.SelectedIndex = Math.Max(0, _boards.ToList().FindIndex(entry => entry.Board == _board));
            AutomationProperties.SetName(picker, "Board whose plugs are shown");
            ToolTipService.SetToolTip(picker, "Each board of a linked cabinet wears its own plugs and switches.");
            picker.SelectionChanged += (_, _) =>
            {
                // The guard skips the -1 that a `ComboBox` reports while it has no selection.
                if (picker.SelectedIndex >= 0 && picker.SelectedIndex < _boards.Count)
                {
                    ShowBoard(_boards[picker.SelectedIndex].Board);
                }
            };
            layout.Children.Add(picker);
        }

        // The tick box only appears when there is more than one player station to fit together.
        if (_owner.PlayerStationBoards.Count > 1)
        {
            AutomationProperties.SetName(_everyStation, "Fit every station the same");
            ToolTipService.SetToolTip(_everyStation,
                "A cabinet's stations are fitted alike on the bench. Ticked, Apply and Reset put the plugs, switches and cabinet settings " +
                "shown here on every station; untick it to fit only the machine shown. The top box is always fitted alone.");
            layout.Children.Add(_everyStation);
        }

        var plugs = Pluto6WindowLayout.Panel(Pluto6WindowLayout.Stack(10,
            Pluto6WindowLayout.Header("CONFIGURATION PLUGS"),
            _percentage, _stake, _jackpot, _provenance,
            Pluto6WindowLayout.Caption(
                "The percentages are the code base's key legend (68 + 2 x key; key 0 is no plug). What a key really pays is each program's " +
                "own table: SELLAREN reads the aim back from the running board rather than asserting it, and a program refuses keys outside " +
                "its own bounds. The reference machine reads stake key 3 as 25p and jackpot key 10 as £25; other programs price the same " +
                "keys differently.")));
        var switches = Pluto6WindowLayout.Panel(Pluto6WindowLayout.Stack(10, Pluto6WindowLayout.Header("DIL SWITCHES"), BuildBanks(),
            Pluto6WindowLayout.Caption("The legends are from the maker's service manual for the reference machine's family. Another program may read a switch differently; what matters to the machine is only which bits its own ROM reads.")));
        var cabinet = Pluto6WindowLayout.Panel(Pluto6WindowLayout.Stack(10,
            Pluto6WindowLayout.Header("CABINET"), _strap, _coinMech, _noteMech, _terminal,
            Pluto6WindowLayout.Caption(
                "The strap picks between whole button and lamp tables on programs that carry more than one; a board on the wrong strap " +
                "can leave buttons unbound or halt commissioning. A program refuses any validator its own table does not list (NO NOTE " +
                "STACKR, a dead coin slot), and some halt on BAD TERM ID without the terminal plug they expect. Defaults keep whatever " +
                "the program's own record and board position derive.")));
        var lineGrid = new Expander { Header = "Raw input lines", HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        lineGrid.Content = Pluto6WindowLayout.Stack(10, Pluto6WindowLayout.Caption(
            "The thirty-two switch-bank lines by number, for wires nobody has named: seat straps, fitted keys, links an installer left " +
            "closed. Held is a wire soldered closed; released is a wire held open whatever the board's default reads. These travel " +
            "with the layout and survive every power cycle, where a pressed button would not."), BuildLineGrid());
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(_apply); buttons.Children.Add(_restore); buttons.Children.Add(_clearRam);
        // Everything sits in one stack, so the apply buttons and result line follow the raw-line
        // expander.
        return Pluto6WindowLayout.Stack(16, layout, plugs, switches, cabinet, lineGrid, buttons, _result);
    }

    private Grid BuildLineGrid()
    {
        var grid = new Grid { ColumnSpacing = 24 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = new StackPanel { Spacing = 6 };
        var right = new StackPanel { Spacing = 6 };
        for (var line = 0; line < _lines.Length; line++)
        {
            var picker = Picker($"Line {line}", ["Default", "Held", "Released"]);
            picker.MinWidth = 170;
            _lines[line] = picker;
            (line < 16 ? left : right).Children.Add(picker);
        }
        // Only the right panel needs its column set, since grid children default to column 0.
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    private static ComboBox Picker(string header, IReadOnlyList<string> items)
    {
        // A new picker starts at index 0, its default entry, which `ShowBoard` overwrites once a
        // fitment exists.
        var picker = new ComboBox { Header = header, MinWidth = 300, ItemsSource = items, SelectedIndex = 0 };
        AutomationProperties.SetName(picker, header);
        return picker;
    }

    /// <summary>
    /// The "Program default" entry is prepended so that index 0 always means no identity is stored.
    /// </summary>
    private static string[] BuildIdentityItems(IEnumerable<string> identities) => ["Program default", ..identities];

    private Grid BuildBanks()
    {
        var grid = new Grid { ColumnSpacing = 24 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = new StackPanel { Spacing = 6 };
        var right = new StackPanel { Spacing = 6 };
        // Switch numbers run from 1 to 8 and are stored at `number - 1`, the same indexing that
        // `ShowBoard` and `BitsFromToggles` use.
        for (var number = 1; number <= 8; number++)
        {
            _bank1[number - 1] = BankSwitch(1, number);
            _bank2[number - 1] = BankSwitch(2, number);
            left.Children.Add(_bank1[number - 1]);
            right.Children.Add(_bank2[number - 1]);
        }
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    private static ToggleSwitch BankSwitch(int bank, int number)
    {
        // If no entry describes this bank and switch, the toggle falls back to plain On and Off
        // labels.
        var meaning = CabinetDilSwitches.Meanings.FirstOrDefault(entry => entry.Bank == bank && entry.Number == number);
        var toggle = new ToggleSwitch { Header = $"Bank {bank} switch {number}", OnContent = meaning?.OnMeaning ?? "On", OffContent = meaning?.OffMeaning ?? "Off" };
        AutomationProperties.SetName(toggle, $"DIL bank {bank} switch {number}");
        return toggle;
    }

    /// <summary>
    /// No `SelectedIndex` is set here, so a key picker stays at -1 until `ShowBoard` fills it;
    /// `ApplyAsync` clamps that -1 to 0.
    /// </summary>
    private static ComboBox KeyPicker(string header, int highestKey, Func<int, string?> annotate)
    {
        var items = new string[highestKey + 1];
        for (var key = 0; key <= highestKey; key++)
        {
            // For example, key 5 with `PercentageLegend` becomes "5  (78% on the key legend)", and
            // a null annotation leaves just "5".
            items[key] = annotate(key) is { } note ? $"{key}  ({note})" : key.ToString();
        }

        var picker = new ComboBox { Header = header, MinWidth = 300, ItemsSource = items };
        AutomationProperties.SetName(picker, header);
        return picker;
    }

    /// <summary>
    /// For keys 1 to 14 the legend is 68 + 2 × key, e.g. key 1 gives 70% and key 14 gives 96%; key
    /// 15 gets its own text instead of the formula's 98%.
    /// </summary>
    private static string PercentageLegend(int key) => key switch
    {
        0 => "no plug",
        15 => "98% label; the reference machine's table plans 100%",
        _ => $"{68 + (2 * key)}% on the key legend",
    };

    private void ShowBoard(int board)
    {
        // `_seen` is updated before the fitment is read, so the refresh timer will not call
        // `ShowBoard` again for the list just shown.
        _board = board;
        _seen = _owner.PlugFitments;
        var fitment = _owner.PlugFitmentForBoard(board);
        // A board without a fitment has not published one yet, so every editing control is
        // disabled rather than showing stale values.
        var any = fitment is not null;
        _apply.IsEnabled = any;
        _restore.IsEnabled = any;
        _clearRam.IsEnabled = any;
        _percentage.IsEnabled = any;
        _stake.IsEnabled = any;
        _jackpot.IsEnabled = any;
        // A one-station cabinet has no group to fit; the control is only meaningful for the group's
        // station boards, and the top box is always fitted alone whatever it says.
        _everyStation.IsEnabled = any && _owner.PlayerStationBoards.Contains(board);
        _strap.IsEnabled = any;
        _coinMech.IsEnabled = any;
        _noteMech.IsEnabled = any;
        _terminal.IsEnabled = any;
        foreach (var toggle in _bank1.Concat(_bank2))
        {
            toggle.IsEnabled = any;
        }
        foreach (var line in _lines)
        {
            line.IsEnabled = any;
        }
        // Early return leaves the pickers holding whatever the last board showed; they are
        // disabled, and the provenance line explains why.
        if (fitment is null)
        {
            _provenance.Text = "This board has not powered up yet; its fitment is published once it builds.";
            return;
        }
        // Each key is used directly as an item index, following the key-number-equals-index layout
        // that `KeyPicker` builds.
        _percentage.SelectedIndex = fitment.Plugs.PercentageKey;
        _stake.SelectedIndex = fitment.Plugs.StakeKey;
        _jackpot.SelectedIndex = fitment.Plugs.JackpotKey;
        for (var number = 1; number <= 8; number++)
        {
            _bank1[number - 1].IsOn = fitment.Dils.IsOn(1, number);
            _bank2[number - 1].IsOn = fitment.Dils.IsOn(2, number);
        }

        var layoutOverride = fitment.Override;
        // The strap is compared in lower case. A null or unknown strap gives index 0 or -1 from
        // `IndexOf`, and both end on "Program fitment (default)".
        _strap.SelectedIndex = Math.Max(0, Array.IndexOf(StrapValues, layoutOverride?.CabinetStrap?.ToLowerInvariant()));
        _coinMech.SelectedIndex = IdentityIndex(_coinMech, layoutOverride?.CoinAcceptor);
        _noteMech.SelectedIndex = IdentityIndex(_noteMech, layoutOverride?.NoteAcceptor);
        // Terminals 2 to 16 map to indexes 1 to 15, e.g. terminal 7 selects index 6; null or any
        // other value shows the derived default.
        _terminal.SelectedIndex = layoutOverride?.Terminal is >= 2 and <= 16 ? layoutOverride.Terminal.Value - 1 : 0;
        for (var index = 0; index < _lines.Length; index++)
        {
            var name = CabinetInputCatalog.NumberedLineName(index);
            // Names are matched without regard to case. If a line appears in both lists, held
            // wins, because it is tested first.
            _lines[index].SelectedIndex = layoutOverride is not null && (layoutOverride.HeldLines?.Contains(name, StringComparer.OrdinalIgnoreCase) ?? false) ? 1
                : layoutOverride is not null && (layoutOverride.ReleasedLines?.Contains(name, StringComparer.OrdinalIgnoreCase) ?? false) ? 2 : 0;
        }
        _provenance.Text = Provenance(fitment);
    }

    /// <summary>
    /// Identities are matched against the item text without regard to case. A null id, a non-array
    /// `ItemsSource` or an unmatched name all give 0, "Program default".
    /// </summary>
    private static int IdentityIndex(ComboBox picker, string? id) =>
        id is null || picker.ItemsSource is not string[] items ? 0 : Math.Max(0, Array.FindIndex(items, item => string.Equals(item, id, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The bit value is rebuilt from the sixteen toggles each time, with each `With` result
    /// assigned back so every switch accumulates into `dil`.
    /// </summary>
    private int BitsFromToggles()
    {
        var dil = new CabinetDilSwitches();
        for (var number = 1; number <= 8; number++)
        {
            dil = dil.With(1, number, _bank1[number - 1].IsOn).With(2, number, _bank2[number - 1].IsOn);
        }
        return dil.ToBits();
    }

    private static string Provenance(CabinetBoardFitment fitment)
    {
        // The `TryGet` result is not checked; `record` is used only through null-conditional
        // access afterwards.
        ProgramRecordStore.Default.TryGet(fitment.ImageSha256, out var record);
        // The keys are a recorded configuration this program was seen accepting, or the seed the board boots with.
        var plugs = record?.Plugs;
        var measured = plugs is null
            ? "No plug set has been measured for this program."
            : $"Recorded for this program: {plugs.PercentageKey}:{plugs.StakeKey}:{plugs.JackpotKey} ({plugs.Note}).";
        // Three wordings: a non-empty layout override comes first, then a recorded plug set for
        // this image, otherwise the boot seed.
        return fitment.Override is { IsEmpty: false }
            ? $"This board wears a fitment saved with the layout. {measured}"
            : plugs is not null
                ? $"{measured} A recorded set is one configuration the board was watched accepting, not a claim about any physical cabinet."
                : $"{measured} The keys shown are the seed the board boots with today, not a capture of any real cabinet.";
    }

    private async Task ApplyAsync()
    {
        // The fitment is checked again here, since the button could be clicked after the board's
        // fitment went away.
        if (_owner.PlugFitmentForBoard(_board) is null)
        {
            return;
        }
        var dialog = new ContentDialog
        {
            Title = "Power cycle the machine?",
            Content = "SELLAREN writes the new fitment and restarts the board, exactly as if the plugs were changed on the bench and the " +
                "mains switched off and on. The ROM reads the plugs as it boots: it may log the change, demand a RAM clear, or refuse " +
                "the fitment with an alarm such as INV JPOT KEY. If it refuses, that is the machine speaking, not a fault - put the " +
                "keys back, or clear its RAM.",
            PrimaryButtonText = "Power cycle",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
        };
        // Any result other than Primary, including closing the dialog, cancels without writing
        // anything.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        var held = new List<string>();
        var released = new List<string>();
        // Picker index 1 collects the line as held and index 2 as released; index 0 leaves it out
        // of both lists.
        for (var index = 0; index < _lines.Length; index++)
        {
            var name = Sellaren.Core.Boards.Pluto6.Devices.CabinetInputCatalog.NumberedLineName(index);
            switch (_lines[index].SelectedIndex)
            {
                case 1: held.Add(name); break;
                case 2: released.Add(name); break;
            }
        }
        // `Math.Max` turns an unselected key picker's -1 into key 0. A terminal index above 0 is
        // stored as index + 1, and empty line lists are sent as null rather than as empty lists.
        _result.Text = _owner.ApplyPlugFitment(TargetBoards(), new PlugFitmentOverride
        {
            PercentageKey = Math.Max(0, _percentage.SelectedIndex),
            StakeKey = Math.Max(0, _stake.SelectedIndex),
            JackpotKey = Math.Max(0, _jackpot.SelectedIndex),
            DilBits = BitsFromToggles(),
            CabinetStrap = StrapValues[Math.Max(0, _strap.SelectedIndex)],
            CoinAcceptor = IdentityAt(_coinMech),
            NoteAcceptor = IdentityAt(_noteMech),
            Terminal = _terminal.SelectedIndex > 0 ? _terminal.SelectedIndex + 1 : null,
            HeldLines = held.Count > 0 ? held : null,
            ReleasedLines = released.Count > 0 ? released : null,
        });
    }

    /// <summary>
    /// Index 0 stores null so the program's own validator applies; any other index stores the item
    /// text itself.
    /// </summary>
    private static string? IdentityAt(ComboBox picker) =>
        picker.SelectedIndex > 0 && picker.ItemsSource is string[] items ? items[picker.SelectedIndex] : null;

    private async Task RestoreAsync()
    {
        if (_owner.PlugFitmentForBoard(_board) is null)
        {
            return;
        }
        var dialog = new ContentDialog
        {
            Title = "Restore the recorded fitment?",
            Content = "The layout's fitment is removed and the board restarts on the plugs and switches its program record and its own straps say. "
                + "The ROM still notices the change and may log it or ask for a RAM clear.",
            PrimaryButtonText = "Restore and power cycle",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // Passing null as the override asks the owner to drop the layout's fitment for the
            // target boards.
            _result.Text = _owner.ApplyPlugFitment(TargetBoards(), null);
        }
    }

    /// Every station the operator is fitting: the powered-up stations of the group, or this machine alone
    /// when the box is unticked, the board is not a station, or no station has powered up.
    private IReadOnlyList<int> TargetBoards()
    {
        // The group applies only when the box is ticked and the shown board is itself a player
        // station; the top box and other boards are always fitted alone.
        var stations = _owner.PlayerStationBoards;
        if (_everyStation.IsChecked != true || !stations.Contains(_board))
        {
            return [_board];
        }
        // Stations without a published fitment are skipped. If none qualify, the shown board alone
        // is returned, so the list is never empty.
        var fitted = stations.Where(station => _owner.PlugFitmentForBoard(station) is not null).ToList();
        return fitted.Count > 0 ? fitted : [_board];
    }

    private void RefreshAfterPowerUp()
    {
        // A new list instance from the owner means some board published or changed its fitment, so
        // the current board is redrawn; an unchanged reference costs nothing.
        if (!ReferenceEquals(_seen, _owner.PlugFitments))
        {
            ShowBoard(_board);
        }
    }
}
