/*
 * Provides a window for editing an electromechanical circuit read from netlist bytes: a tree of
 * parts, a property panel for the selected part, an error list, and a simulator you can step or
 * run. Every edit goes through _editor, and its Changed event rebuilds the tree and the properties
 * and restarts the simulator, so the views follow the editor rather than each other. The selected
 * part is kept as a dotted path in _selected, which lets the tree, the property panel and the
 * issue list agree on one part. The simulator advances in batches of ticks on a timer, or in a
 * fixed burst when a switch is pulsed, and ShowSim turns its state into text. Failures in user
 * actions go through Try, which shows the exception message on the status line instead of closing
 * the window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Core.Boards.Electromech.Circuit;
using Sellaren.Core.Boards.Electromech.Netlist;
using Sellaren.WinUI.Interop;

namespace Sellaren.WinUI.Boards.Electromech;

/// <summary>A circuit editor: the parts in a tree, each one's properties, the wiring, an error check, and a simulator you
/// can run to find out whether the circuit does what you meant. Opening and saving use MFME's own circuit text format,
/// and the circuit can be put into the open layout.</summary>
internal sealed class CircuitEditorWindow : Window
{
    /// <summary>
    /// Used twice: as the timer interval in milliseconds and as the number of simulator ticks run
    /// on each timer tick.
    /// </summary>
    private const int SimTicksPerFrame = 50;

    private readonly string _machine;
    /// <summary>
    /// Called with the saved circuit bytes; its result says whether the layout took them. When it
    /// is null, "Put into Layout" only explains that there is no layout.
    /// </summary>
    private readonly Func<byte[], bool>? _putIntoLayout;

    private readonly TreeView _tree = new() { SelectionMode = TreeViewSelectionMode.Single, MinWidth = 260 };
    /// <summary>
    /// Maps each part node in the tree to its dotted path. Group roots and the unknown-blocks node
    /// have no entry, so invoking them selects nothing. It is cleared and refilled with every
    /// rebuild.
    /// </summary>
    private readonly Dictionary<TreeViewNode, string> _nodePaths = new();
    private readonly StackPanel _properties = new() { Spacing = 8 };
    private readonly ListView _issues = new() { SelectionMode = ListViewSelectionMode.Single, MinHeight = 120 };
    private readonly StackPanel _switches = new() { Spacing = 4 };
    private readonly TextBlock _simState = new() { FontFamily = new FontFamily("Consolas"), FontSize = 12, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _status = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
    private readonly ComboBox _addKind = new() { MinWidth = 140 };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(SimTicksPerFrame) };
    private readonly ToggleButton _run = new() { Content = "Run" };

    private EmCircuitEditor _editor;
    /// <summary>
    /// Dotted path of the selected part, such as "Relay1.C1", or null when nothing is selected.
    /// </summary>
    private string? _selected;
    /// <summary>
    /// Null when the current circuit could not be turned into a simulation; every simulator method
    /// checks for this first.
    /// </summary>
    private EmCircuit? _sim;

    public CircuitEditorWindow(string machine, byte[] netlist, Func<byte[], bool>? putIntoLayout = null)
    {
        _machine = machine;
        _putIntoLayout = putIntoLayout;
        // The editor is opened before any UI is built, but the tree, properties and simulator are
        // only filled at the end, once the controls they write into exist.
        _editor = Open(EmNetlist.Read(netlist));
        Title = "Circuit Editor - " + machine;

        // The add combo lists only the kinds EmKinds.MayNest accepts; the first one is preselected
        // so "Add" always has a kind.
        foreach (string kind in EmKinds.All.Where(k => EmKinds.MayNest(k)))
        {
            _addKind.Items.Add(kind);
        }

        _addKind.SelectedIndex = 0;
        _tree.ItemInvoked += (_, e) =>
        {
            if (e.InvokedItem is TreeViewNode node && _nodePaths.TryGetValue(node, out string? path))
            {
                Select(path);
            }
        };
        _issues.ItemClick += (_, e) =>
        {
            // an item's path names the part the problem is about; the click selects that part if it still exists, else its parent
            if (e.ClickedItem is ListViewItem item && item.Tag is string path && path.Length > 0)
            {
                // If the part has gone, its parent is selected instead: for "Relay1.C3" that is
                // "Relay1". A path with no dot gives LastIndexOf -1, so Math.Max clamps it to 0
                // and the slice is empty.
                Select(_editor.Find(path) != null ? path : path[..Math.Max(0, path.LastIndexOf('.'))]);
            }
        };

        _issues.IsItemClickEnabled = true;
        // Checking Run starts the timer; unchecking only stops it, so the simulation pauses where
        // it is and is not reset.
        _run.Checked += (_, _) => StartSim();
        _run.Unchecked += (_, _) => _timer.Stop();
        _timer.Tick += (_, _) => StepSim();

        Grid grid = new() { Padding = new Thickness(12), RowSpacing = 8, ColumnSpacing = 12 };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });                    // toolbar
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // parts, properties, check + simulator
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });                    // status
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });

        UIElement toolbar = Toolbar();
        Grid.SetColumnSpan((FrameworkElement)toolbar, 3);
        grid.Children.Add(toolbar);

        ScrollViewer treeHost = new() { Content = _tree };
        Grid.SetRow(treeHost, 1);
        grid.Children.Add(treeHost);

        ScrollViewer properties = new() { Content = _properties, Padding = new Thickness(0, 0, 12, 0) };
        Grid.SetRow(properties, 1);
        Grid.SetColumn(properties, 1);
        grid.Children.Add(properties);

        StackPanel side = new() { Spacing = 8 };
        side.Children.Add(Heading("Check for Errors"));
        side.Children.Add(_issues);
        side.Children.Add(Heading("Simulator"));
        StackPanel controls = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        Button reset = new() { Content = "Power on again" };
        reset.Click += (_, _) => ResetSim();
        controls.Children.Add(_run);
        controls.Children.Add(reset);
        side.Children.Add(controls);
        side.Children.Add(new TextBlock { Text = "Click a switch to pulse it; tick it to hold it.", FontSize = 11, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
        side.Children.Add(_switches);
        side.Children.Add(_simState);
        ScrollViewer sideScroll = new() { Content = side };
        Grid.SetRow(sideScroll, 1);
        Grid.SetColumn(sideScroll, 2);
        grid.Children.Add(sideScroll);

        Grid.SetRow(_status, 2);
        Grid.SetColumnSpan(_status, 3);
        grid.Children.Add(_status);

        Content = grid;
        SellarenWindowChrome.TryApplyMica(this);
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1280, 820));
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
        {
            presenter.IsResizable = true;
            presenter.IsMaximizable = true;
        }

        WindowPlacement.TrackSize(this);
        WindowPlacement.CenterOnOwner(this, MainWindow.Instance);
        // Stops the timer so no ticks run against a closed window.
        Closed += (_, _) => _timer.Stop();
        RebuildTree();
        ShowProperties();
        ResetSim();
    }

    /// <summary>
    /// Every editor is created through here so that its Changed event is wired; OpenFile depends on
    /// this when it replaces the editor.
    /// </summary>
    private EmCircuitEditor Open(EmNetlist netlist)
    {
        EmCircuitEditor editor = new(netlist);
        editor.Changed += () =>
        {
            RebuildTree();
            ShowProperties();
            ResetSim(); // the simulator runs the edited circuit, not the one it first read
            UpdateTitle();
        };
        return editor;
    }

    private UIElement Toolbar()
    {
        StackPanel bar = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        bar.Children.Add(Command("Open...", OpenFile));
        bar.Children.Add(Command("Put into Layout", PutIntoLayout));
        bar.Children.Add(Command("Save As...", SaveFile));
        bar.Children.Add(new AppBarSeparator());
        bar.Children.Add(_addKind);
        bar.Children.Add(Command("Add", () => Add(null)));
        bar.Children.Add(Command("Add inside", AddInside));
        bar.Children.Add(Command("Remove", Remove));
        bar.Children.Add(new AppBarSeparator());
        bar.Children.Add(Command("Undo", () => _editor.Undo()));
        bar.Children.Add(Command("Redo", () => _editor.Redo()));
        bar.Children.Add(new AppBarSeparator());
        bar.Children.Add(Command("Check for Errors", Check));
        return bar;
    }

    private static Button Command(string text, Action action)
    {
        Button button = new() { Content = text };
        button.Click += (_, _) => action();
        return button;
    }

    private static TextBlock Heading(string text)
    {
        return new TextBlock { Text = text, FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
    }

    private void UpdateTitle()
    {
        // The " *" follows the editor's Dirty flag, so this must be called after anything that
        // changes that flag.
        Title = "Circuit Editor - " + _machine + (_editor.Dirty ? " *" : string.Empty);
    }

    private void Say(string text)
    {
        _status.Text = text;
    }

    // ---------------------------------------------------------------------- the tree of parts

    private void RebuildTree()
    {
        // The tree is always rebuilt from scratch; the selection survives because PartNode expands
        // the nodes along _selected.
        _tree.RootNodes.Clear();
        _nodePaths.Clear();
        // one root per kind of part
        foreach ((string kind, _) in EmCircuitEditor.Groups)
        {
            IReadOnlyList<EmPart> parts = _editor.PartsIn(kind);
            // Group roots start collapsed and show how many parts they hold, such as "Lamp (4)".
            TreeViewNode node = new() { Content = kind + " (" + parts.Count + ")", IsExpanded = false };
            foreach (EmPart part in parts)
            {
                node.Children.Add(PartNode(part, part.Name));
            }
            _tree.RootNodes.Add(node);
        }
        // Blocks the netlist could not place in any group are listed by name in one extra root so
        // they are not silently hidden.
        if (_editor.Netlist.Unknown.Count > 0)
        {
            _tree.RootNodes.Add(new TreeViewNode { Content = "Unknown blocks: " + string.Join(", ", _editor.Netlist.Unknown.Select(u => u.Name)) });
        }
    }

    private TreeViewNode PartNode(EmPart part, string path)
    {
        TreeViewNode node = new() { Content = part.Name + "  (" + part.Kind + ")" };
        // Expands a node if it is the selected part or one of its ancestors. The trailing "." in
        // the test keeps "R1" from counting as an ancestor of "R10.C1".
        node.IsExpanded = path == _selected || (_selected != null && _selected.StartsWith(path + ".", StringComparison.Ordinal));
        _nodePaths[node] = path;
        foreach (EmPart child in part.Children)
        {
            // A child's path is its parent's path plus "." plus its own name, which is the same
            // form Find and Select use.
            node.Children.Add(PartNode(child, path + "." + child.Name));
        }
        return node;
    }

    private void Select(string path)
    {
        _selected = path;
        ShowProperties();
    }

    // ------------------------------------------------------------------------------- properties

    private void ShowProperties()
    {
        // The panel's controls are about to be thrown away, so focus is moved out of them first,
        // to the tree.
        PanelFocus.MoveOutOf(_properties, _tree, null, "CircuitEditorFocus");
        _properties.Children.Clear();
        EmPart? part = _selected == null ? null : _editor.Find(_selected);
        if (part == null)
        {
            _properties.Children.Add(new TextBlock { Text = "Pick a part on the left, or add one.", Opacity = 0.7 });
            return;
        }

        _properties.Children.Add(Heading(part.Kind + ": " + _selected));

        TextBox name = new() { Header = "Name", Text = part.Name };
        name.LostFocus += (_, _) => Try(() =>
        {
            if (name.Text.Trim() != part.Name)
            {
                // The parent prefix is kept so the selection can follow the rename: for
                // "Relay1.C1" the prefix is "Relay1.". part.Name is read back after Rename, so
                // whatever name the editor actually stored is used.
                string prefix = _selected!.Contains('.') ? _selected[.._selected.LastIndexOf('.')] + "." : string.Empty;
                _editor.Rename(part, name.Text);
                _selected = prefix + part.Name;
                ShowProperties();
            }
        });
        _properties.Children.Add(name);

        // the part's parameters, each by its place among the part's words and whether it is quoted
        foreach ((int index, string label, bool quoted) in Fields(part.Kind))
        {
            // A parameter the part does not have yet shows as an empty box rather than failing.
            string current = index < part.Arguments.Count ? part.Arguments[index].Text : string.Empty;
            TextBox box = new() { Header = label, Text = current };
            box.LostFocus += (_, _) => Try(() =>
            {
                string value = box.Text.Trim();
                // The box is compared, trimmed, with the text it started with, so leaving it
                // unchanged makes no edit and no undo step.
                if (value == current)
                {
                    return;
                }
                // A cam's pattern and a reel's stop count have their own editor calls instead of a
                // plain argument write.
                if (part.Kind == "Cam" && index == 0)
                {
                    _editor.SetCamPattern(part, value);
                    return;
                }
                if (part.Kind == "Reel" && index == 0)
                {
                    // int.Parse throws FormatException or OverflowException on bad input; Try
                    // turns both into a status message.
                    _editor.SetStops(part, int.Parse(value, CultureInfo.InvariantCulture));
                    return;
                }
                // Unquoted words must read as a number in invariant culture, so "12.5" is accepted
                // and "12,5" is rejected. Quoted words are passed through as typed.
                if (!quoted && !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    throw new FormatException(label + " must be a number.");
                }
                _editor.SetArgument(part, index, new EmArgument(value, quoted));
            });
            _properties.Children.Add(box);
        }

        if (part.Kind == "Cam")
        {
            // The cam's strip is drawn from part.Pin(0), so it shows the pattern as stored, not
            // the text still in the box.
            _properties.Children.Add(CamStrip(part.Pin(0)));
        }

        // The sound line appears only when at least one sound is set; a missing one is shown as
        // "-".
        if (part.SoundOn is not null || part.SoundOff is not null)
        {
            _properties.Children.Add(new TextBlock { Text = "Sounds: on " + (part.SoundOn?.ToString(CultureInfo.InvariantCulture) ?? "-") + ", off " + (part.SoundOff?.ToString(CultureInfo.InvariantCulture) ?? "-"), Opacity = 0.7 });
        }

        IReadOnlyList<EmNode> pins = _editor.Pins(part);
        if (pins.Count > 0)
        {
            _properties.Children.Add(Heading("Pins"));
        }
        foreach (EmNode pin in pins)
        {
            _properties.Children.Add(PinRow(pin));
        }
    }

    /// <summary>The parameters a part of this kind takes, by word, with whether MFME reads that word as a quoted name.</summary>
    private static IEnumerable<(int Index, string Label, bool Quoted)> Fields(string kind)
    {
        switch (kind)
        {
            case "Rail":
                yield return (0, "Pin", true);
                yield return (1, "Volts", false);
                break;
            case "Fuse":
                yield return (0, "Pin 1", true);
                yield return (1, "Pin 2", true);
                yield return (2, "Rating", false);
                break;
            case "Lamp":
            case "Bell":
            case "Relay":
            case "Meter":
            case "Solenoid":
            case "Counter":
                yield return (0, "Pin 1", true);
                yield return (1, "Pin 2", true);
                yield return (2, "Rated volts", false);
                yield return (3, "Resistance (ohms)", false);
                break;
            case "Motor":
                yield return (0, "Pin 1", true);
                yield return (1, "Pin 2", true);
                yield return (2, "Rated volts", false);
                yield return (3, "Resistance (ohms)", false);
                yield return (4, "Turns a minute", false);
                yield return (5, "Start angle (in a reel mechanism: direction, negative for reverse)", false);
                break;
            case "Switch":
                yield return (0, "Operated at switch-on (1) or not (0)", false);
                break;
            case "Contact":
                yield return (0, "Common pin", true);
                yield return (1, "Normally open pin", true);
                yield return (2, "Normally closed pin", true);
                break;
            case "Cam":
                yield return (0, "Pattern: degrees where the contact rests, such as 10-72, 82-144", true);
                break;
            case "Wiper":
                yield return (0, "Contacts", false);
                yield return (1, "Window either side of a contact (degrees)", false);
                break;
            case "Reel":
                yield return (0, "Stops", false);
                break;
            case "ReelWiper":
                yield return (0, "Window either side of a stop (degrees)", false);
                break;
        }
    }

    /// <summary>A cam's pattern drawn as a strip around 360 degrees, with a gold stretch where the contact rests, so a
    /// mistaken pattern shows as a picture rather than a number that looks right.</summary>
    private static UIElement CamStrip(string pattern)
    {
        // 360 pixels wide, so one pixel stands for one degree and each range can be placed at its
        // start angle.
        Canvas scale = new() { Width = 360, Height = 18, Background = new SolidColorBrush(Microsoft.UI.Colors.DimGray) };
        try
        {
            foreach ((int start, int end) in EmCircuitEditor.ParsePattern(pattern))
            {
                // A range of 10-72 becomes a gold bar 62 pixels wide, 10 pixels from the left.
                Rectangle run = new() { Width = end - start, Height = 18, Fill = new SolidColorBrush(Microsoft.UI.Colors.Goldenrod) };
                Canvas.SetLeft(run, start);
                scale.Children.Add(run);
            }
        }
        catch (FormatException)
        {
            // an unreadable pattern rests nowhere, which is shown by an empty strip
        }
        StackPanel panel = new() { Spacing = 2 };
        panel.Children.Add(scale);
        panel.Children.Add(new TextBlock { Text = "0                    90                  180                 270            360  (gold: contact at rest, C to NC)", FontSize = 10, Opacity = 0.7 });
        return panel;
    }

    private UIElement PinRow(EmNode pin)
    {
        StackPanel row = new() { Spacing = 4, Padding = new Thickness(0, 0, 0, 6) };

        EmNet? net = _editor.NetOf(pin.Path);
        // Lists the other pins on the same net, leaving this pin out.
        IEnumerable<string> mates = net?.Nodes.Where(n => n.Path != pin.Path).Select(n => n.Path) ?? Enumerable.Empty<string>();
        row.Children.Add(new TextBlock { Text = pin.Pin + ": " + (net == null ? "not wired" : string.Join(", ", mates)), TextWrapping = TextWrapping.Wrap });

        StackPanel line = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        AutoSuggestBox target = new() { PlaceholderText = "Wire to pin...", MinWidth = 300 };
        target.TextChanged += (s, e) =>
        {
            // Suggestions are refreshed only when the user types, not when a suggestion is chosen
            // or the text is set in code. They match case-insensitively anywhere in a pin path and
            // are capped at 30.
            if (e.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
            {
                s.ItemsSource = AllPins().Where(p => p.Path.Contains(s.Text, StringComparison.OrdinalIgnoreCase)).Take(30).Select(p => p.Path).ToList();
            }
        };

        Button connect = new() { Content = "Wire" };
        connect.Click += (_, _) => Try(() =>
        {
            // The typed text must equal a pin path exactly after trimming; otherwise the exception
            // message names the text, and Try shows it.
            EmNode other = AllPins().FirstOrDefault(p => p.Path == target.Text.Trim()) ?? throw new InvalidOperationException("No pin is called " + target.Text.Trim() + ".");
            _editor.Connect(pin, other);
            Say($"Wired {pin.Path} to {other.Path}.");
        });
        line.Children.Add(target);
        line.Children.Add(connect);

        // Unwire and the colour box appear only for a pin that is already on a net.
        if (net != null)
        {
            Button unwire = new() { Content = "Unwire" };
            unwire.Click += (_, _) => _editor.Disconnect(pin.Path);

            NumberBox colour = new() { Header = "Wire colour", Value = net.Colour, Minimum = 0, Maximum = 65535, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact, Width = 120 };
            colour.ValueChanged += (_, e) =>
            {
                // A cleared NumberBox reports NaN, which is skipped. The value is truncated to an
                // int and written only when it differs, so setting the current colour makes no
                // edit.
                if (!double.IsNaN(e.NewValue) && (int)e.NewValue != net.Colour)
                {
                    _editor.SetColour(net, (int)e.NewValue);
                }
            };
            line.Children.Add(unwire);
            line.Children.Add(colour);
        }

        row.Children.Add(line);
        return row;
    }

    private IEnumerable<EmNode> AllPins()
    {
        // Walks every part in the netlist and gathers their pins; it is recomputed on each call,
        // so it always reflects the latest wiring.
        return _editor.Netlist.Walk().SelectMany(w => _editor.Pins(w.Part));
    }

    // ------------------------------------------------------------------------------------ struct

    private void Add(EmPart? parent)
    {
        // Nothing happens when no kind is chosen in the combo.
        if (_addKind.SelectedItem is not string kind)
        {
            return;
        }
        Try(() =>
        {
            EmPart created = _editor.Add(kind, parent);
            // A top-level part's path is just its name; a nested one hangs under the selected
            // path.
            Select(parent == null ? created.Name : _selected + "." + created.Name);
            Say($"Added {created}.");
        });
    }

    private void AddInside()
    {
        EmPart? parent = _selected == null ? null : _editor.Find(_selected);
        // Each parent kind can hold only one kind of child, so that child kind is chosen from the
        // parent's kind. Any other parent, or no selection, gives null.
        string? kind = parent?.Kind switch
        {
            "Relay" or "Switch" or "Cam" => "Contact",
            "Motor" => "Cam",
            "ReelMech" => "Reel",
            "ReelWiper" => "WiperContact",
            _ => null,
        };
        if (parent == null || kind == null)
        {
            Say("Pick a relay, switch or cam (for a contact), a motor (for a cam), a reel mechanism (for a reel) or a reel's wiper (for a stud).");
            return;
        }
        Try(() =>
        {
            EmPart created = _editor.Add(kind, parent);
            Select(_selected + "." + created.Name);
            Say($"Added {created}.");
        });
    }

    private void Remove()
    {
        if (_selected == null || _editor.Find(_selected) is not { } part)
        {
            return;
        }
        // The selection is cleared before the part is removed, so a refresh that follows never
        // looks up the removed path. The old path is kept for the message.
        string was = _selected;
        _selected = null;
        _editor.Remove(part);
        Say("Removed " + was + " and its wiring.");
    }

    // ----------------------------------------------------------------------------------- check

    private void Check()
    {
        _issues.Items.Clear();
        IReadOnlyList<EmIssue> issues = _editor.Check();
        foreach (EmIssue issue in issues)
        {
            // Tag is the part the problem is about (empty for a circuit-wide one)
            _issues.Items.Add(new ListViewItem { Content = new TextBlock { Text = issue.ToString(), TextWrapping = TextWrapping.Wrap, FontSize = 12 }, Tag = issue.Path });
        }
        // Everything that is not an error is counted as a warning.
        int errors = issues.Count(i => i.IsError);
        Say(issues.Count == 0 ? "No errors or warnings." : $"{errors} error(s), {issues.Count - errors} warning(s).");
    }

    // ---------------------------------------------------------------------------- the file buttons

    private void OpenFile()
    {
        string? path = FileDialog.PickSingleFile(WinRT.Interop.WindowNative.GetWindowHandle(this), null, new[] { ("EM circuit (*.txt)", "*.txt") }, "Open EM circuit");
        if (path == null)
        {
            return;
        }
        Try(() =>
        {
            // _editor is replaced only after the file has been read and parsed, so a failed open
            // leaves the current circuit in place. The selection is cleared because old paths may
            // not exist in the new circuit.
            _editor = Open(EmNetlist.Read(File.ReadAllBytes(path)));
            _selected = null;
            RebuildTree();
            ShowProperties();
            ResetSim();
            UpdateTitle();
            Say("Opened " + path + ".");
        });
    }

    private void PutIntoLayout()
    {
        if (_putIntoLayout == null)
        {
            Say("There is no open layout to put the circuit into; use Save As.");
            return;
        }
        // Nothing with errors goes into the layout, where the machine would find out the hard way.
        int errors = _editor.Check().Count(i => i.IsError);
        if (errors > 0)
        {
            Say($"The circuit has {errors} error(s); fix them first (Check for Errors), so the machine can run it.");
            return;
        }
        byte[] bytes = _editor.Save();
        UpdateTitle(); // the circuit in front of you is now in the layout: it is not the "unsaved" one any more
        // The result of the callback chooses between the two messages.
        Say(_putIntoLayout(bytes) ? "Put into the layout. Save the layout to keep it; the machine runs it after a reload." : "The layout could not take the circuit.");
    }

    private void SaveFile()
    {
        // The file name offered by default is the machine name with ".txt".
        string? path = FileDialog.PickSaveFile(WinRT.Interop.WindowNative.GetWindowHandle(this), null, _machine + ".txt", new[] { ("EM circuit (*.txt)", "*.txt") }, "txt", "Save EM circuit");
        if (path == null)
        {
            return;
        }
        Try(() =>
        {
            // Saved anyway: refusing to write because the circuit is half-finished would take the work with it.
            // The status line says how many errors are left.
            IReadOnlyList<EmIssue> errors = _editor.Check().Where(i => i.IsError).ToList();
            File.WriteAllBytes(path, _editor.Save());
            UpdateTitle();
            Say(errors.Count == 0 ? "Saved " + path + " in MFME's format." : $"Saved {path}; it still has {errors.Count} error(s): see Check for Errors.");
        });
    }

    // -------------------------------------------------------------------------- the simulator

    private void ResetSim()
    {
        try
        {
            // Any ArgumentException, InvalidOperationException or FormatException from Simulate
            // leaves _sim null and puts its message in the simulator panel instead of the state.
            _sim = _editor.Simulate();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException)
        {
            _sim = null;
            _simState.Text = "The circuit cannot run: " + ex.Message;
            return;
        }

        _switches.Children.Clear();
        // Each switch gets a checkbox that holds it and a button that pulses it. The index is
        // copied into a local so each handler keeps its own switch.
        foreach (EmSwitch key in _sim!.Switches)
        {
            int index = key.Index;
            StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
            CheckBox hold = new() { IsChecked = false, MinWidth = 0 };
            // The handlers read the _sim field when they run, not the simulator they were made
            // for, so after a reset they act on the new one, or on nothing if it is null.
            hold.Checked += (_, _) => _sim?.SetSwitch(index, true);
            hold.Unchecked += (_, _) => _sim?.SetSwitch(index, false);
            Button pulse = new() { Content = $"{index}: {key.Name}", FontSize = 12 };
            pulse.Click += (_, _) => Pulse(index);
            row.Children.Add(hold);
            row.Children.Add(pulse);
            _switches.Children.Add(row);
        }
        ShowSim();
    }

    private void StartSim()
    {
        // A circuit that could not run is retried before the timer starts; if it still fails,
        // StepSim stops the timer on its first tick.
        if (_sim == null)
        {
            ResetSim();
        }
        _timer.Start();
    }

    private void Pulse(int index)
    {
        if (_sim == null)
        {
            return;
        }
        // Pulsing closes the switch, runs 200 ticks and opens it again, whether or not the timer
        // is running.
        _sim.SetSwitch(index, true);
        _sim.Run(200);
        _sim.SetSwitch(index, false);
        ShowSim();
    }

    private void StepSim()
    {
        if (_sim == null)
        {
            _timer.Stop();
            return;
        }
        // Each 50 ms tick runs 50 simulator ticks, so how simulated time compares with wall time
        // depends on the simulator's TicksPerSecond.
        _sim.Run(SimTicksPerFrame);
        ShowSim();
    }

    private void ShowSim()
    {
        if (_sim == null)
        {
            return;
        }
        StringBuilder text = new();
        // Simulated time in seconds, to two places: 1500 ticks at 1000 ticks a second shows as
        // "1.50 s".
        text.Append((_sim.Ticks / (double)_sim.Options.TicksPerSecond).ToString("0.00", CultureInfo.InvariantCulture)).Append(" s").AppendLine();
        // Relays and motors are left out of "Lit" because each has its own line.
        text.Append("Lit: ").AppendLine(string.Join(", ", _sim.Loads.Where(l => l.On && l.Kind is not ("Relay" or "Motor")).Select(l => l.Path)));
        text.Append("Relays in: ").AppendLine(string.Join(", ", _sim.Relays.Where(l => l.On).Select(l => l.Path)));
        text.Append("Motors: ").AppendLine(string.Join(", ", _sim.Motors.Select(m => m.Load.Path + " " + m.Angle.ToString("0", CultureInfo.InvariantCulture) + (m.Load.On ? " running" : string.Empty))));
        text.Append("Reels: ").AppendLine(string.Join(", ", _sim.Reels.Select(r => r.Path + " stop " + r.Reel.NearestStop.ToString(CultureInfo.InvariantCulture) + (r.Reel.Turning ? " turning" : string.Empty))));
        text.Append("Counters: ").AppendLine(string.Join(", ", _sim.Counters.Select(c => c.Path + " " + c.Operations.ToString(CultureInfo.InvariantCulture))));
        // The short line is added only when there is at least one short.
        if (_sim.Shorts.Count > 0)
        {
            text.Append("SHORT: ").AppendLine(string.Join("; ", _sim.Shorts.Select(s => s.A + " to " + s.B)));
        }
        _simState.Text = text.ToString();
    }

    /// <summary>Runs the action, putting its complaint in words rather than crashing the window.</summary>
    private void Try(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException or OverflowException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            Say(ex.Message);
        }
    }
}
