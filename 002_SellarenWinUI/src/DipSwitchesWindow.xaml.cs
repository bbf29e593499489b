/*
 * Lets the user view and change an Electrocoin cabinet's eight DIP switches, edit the per-ROM
 * labels that describe each switch setting, and run an analyser that reads the win plan and the
 * price of play from the ROM. Configure picks one of three layouts from the cabinet: a fixed
 * economic block with the label editor and analyser, banks of grouped switches with decoded
 * values, or a flat list of eight toggles built in code. Switch, percentage and label changes go
 * to the cabinet or the override store first. The window then re-reads the cabinet's switch
 * snapshot and resolved settings to redraw, and calls the notifyChanged callback so the owner can
 * refresh. Handlers that check _dipUiLoading ignore events raised while the window seeds its own
 * toggles and combo boxes, so that seeding is not taken for a user edit. Label edits are stored
 * per ROM hash as differences from the board's base plan, so a field that matches the defaults is
 * stored as null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Harness.WinPlan;
using Sellaren.Core.WinPlan;
using Windows.Graphics;
using Windows.System;

namespace Sellaren.WinUI;

/// <summary>
/// DIP-switch window for an Electrocoin cabinet: the switches, their decoded settings, the
/// per-ROM label editor and the win-plan analyser.
/// </summary>
public sealed partial class DipSwitchesWindow : Window
{
    /// <summary>
    /// The cabinet whose switches, plan, ROM image and profile the window reads; switch, percentage
    /// and plan changes are written back through it.
    /// </summary>
    private readonly ElectrocoinCabinet _host;
    /// <summary>
    /// Per-ROM label overrides keyed by the cabinet's RomSha. Get returning null means the ROM has
    /// no saved edits, which BuildDipEditor uses to enable the reset button.
    /// </summary>
    private readonly DipOverrideStore _dipStore;
    /// <summary>
    /// Called after a change the owner should redraw for, usually as the last step of a handler.
    /// </summary>
    private readonly System.Action _notifyChanged;
    private readonly string _initialMachineName;
    /// <summary>
    /// The machine name, jackpot flags and report-percentage choice are handed to the owner through
    /// these callbacks rather than set on the cabinet here.
    /// </summary>
    private readonly System.Action<string> _onMachineNameChanged;
    private readonly System.Action<bool[]> _onJackpotInTokensChanged;
    private readonly System.Action<bool> _onReportSelectedPercentageChanged;

    /// <summary>
    /// Captions for the four positions of a switch pair, with the first switch of the pair as the
    /// high bit of the index: index 2 is ON / OFF. Cost options, prize structures, ladders and
    /// measured prices are all listed in this index order.
    /// </summary>
    private static readonly string[] TwoSwitchCombos = ["OFF / OFF", "OFF / ON", "ON / OFF", "ON / ON"];

    /// <summary>
    /// True while the window is seeding the switch state, so the toggle and ComboBox
    /// handlers do not re-apply changes as the window opens.
    /// </summary>
    private bool _dipUiLoading;

    /// <summary>Text last committed to the cabinet header; skips redundant MachineName updates.</summary>
    private string _committedMachineName = string.Empty;

    // --- editor controls ----------------------------------------------------------------------

    private readonly List<TextBox> _costBoxes = [];
    /// <summary>
    /// One label box per prize structure, in the same order as _ladderBoxes and _tokenToggles.
    /// </summary>
    private readonly List<TextBox> _prizeLabelBoxes = [];
    // One NumberBox per prize value in each of the four ladders.
    private readonly List<List<NumberBox>> _ladderBoxes = [];
    /// <summary>
    /// One toggle per prize structure; OnJackpotMediumToggled sends all of their states together as
    /// one array.
    /// </summary>
    private readonly List<ToggleSwitch> _tokenToggles = [];
    /// <summary>
    /// Each bank's value text paired with the group that decodes it. The list stays empty outside
    /// the grouped layout, and OnDipSwitchToggled uses that to decide whether to redecode.
    /// </summary>
    private readonly List<(DipEconomicGroup Group, TextBlock Text)> _groupValues = [];
    /// <summary>
    /// Null until BuildDipEditor runs, and only the economic layout calls it; the save handler
    /// dereferences both payout boxes.
    /// </summary>
    private TextBox? _payoutOffBox;
    private TextBox? _payoutOnBox;

    public DipSwitchesWindow(ElectrocoinCabinet host, DipOverrideStore dipStore, System.Action notifyChanged,
        string initialMachineName, System.Action<string> onMachineNameChanged,
        System.Action<bool[]> onJackpotInTokensChanged, System.Action<bool> onReportSelectedPercentageChanged)
    {
        _host = host;
        _dipStore = dipStore;
        _notifyChanged = notifyChanged;
        _initialMachineName = initialMachineName;
        _onMachineNameChanged = onMachineNameChanged;
        _onJackpotInTokensChanged = onJackpotInTokensChanged;
        _onReportSelectedPercentageChanged = onReportSelectedPercentageChanged;
        // InitializeComponent must run before anything here touches the XAML controls, and the
        // callbacks are stored first because Configure and the handlers use them.
        InitializeComponent();
        SellarenWindowChrome.TryApplyMica(this);

        Title = "DIP switches";
        // The minimum size is set only when the window uses an overlapped presenter; otherwise the
        // pattern match fails and this step is skipped.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = 900;
            presenter.PreferredMinimumHeight = 520;
        }

        // The opening size of 1120 by 620 sits above the 900 by 520 minimum set just before it.
        AppWindow.Resize(new SizeInt32(1120, 620));
        WindowPlacement.TrackSize(this);
        WindowPlacement.CenterOnOwner(this, MainWindow.Instance);

        // A machine-name edit still pending when the window closes is committed too.
        Closed += (_, _) => CommitMachineName();
        // Configure runs last because it reads the cabinet and fills controls that exist only
        // after InitializeComponent.
        Configure();
    }

    /// <summary>
    /// Shows the economic switch block, the grouped banks or the flat switch list, depending on
    /// what the cabinet's DIP switches control.
    /// </summary>
    private void Configure()
    {
        // The machine-name box is seeded in every layout, before the switch area is chosen.
        SeedMachineNameBox();

        // In the economic layout the eight XAML toggles are used. Labels are applied before the
        // switches are seeded, and the editor is built from the current plan. The return skips the
        // grouped and flat builders, so their controls are never created in this layout.
        if (_host.DipsControlEconomics)
        {
            EconomicGrid.Visibility = Visibility.Visible;
            AnalyseSection.Visibility = Visibility.Visible;
            DipEditExpander.Visibility = Visibility.Visible;
            FlatSwitchCard.Visibility = Visibility.Collapsed;
            ApplyDipSwitchLabels(_host.DipLabels);
            LoadDipSwitchUi(_host.SnapshotDipSwitches());
            BuildDipEditor();
            return;
        }

        // A cabinet with at least one economic group gets the banked view; with none, the flat
        // list is used.
        if (_host.DipEconomicGroups.Count > 0)
        {
            // The switches are banked and each bank is a named group with its decoded value.
            // The grouped view shows them; the flat list is hidden because it would repeat
            // every switch.
            EconomicGrid.Visibility = Visibility.Collapsed;
            AnalyseSection.Visibility = Visibility.Collapsed;
            DipEditExpander.Visibility = Visibility.Collapsed;
            FlatSwitchCard.Visibility = Visibility.Collapsed;
            GroupedGrid.Visibility = Visibility.Visible;
            HeaderSubtitle.Text = "Decoded from the switch positions.";
            BuildGroupedSwitches();
        }
        else
        {
            // Other machines keep the board's own labels and no decode.
            EconomicGrid.Visibility = Visibility.Collapsed;
            AnalyseSection.Visibility = Visibility.Collapsed;
            DipEditExpander.Visibility = Visibility.Collapsed;
            FlatSwitchCard.Visibility = Visibility.Visible;
            BuildFlatSwitches();
        }
    }

    /// <summary>
    /// Builds eight toggles in code. Each Tag holds its switch number, 1 to 8, as an invariant
    /// string that OnDipSwitchToggled parses back. Headers past the end of the label list fall back
    /// to "DIP n": with five labels, switches 6 to 8 read "DIP 6" to "DIP 8".
    /// </summary>
    private void BuildFlatSwitches()
    {
        FlatSwitchPanel.Children.Clear();
        var labels = _host.DipLabels;
        var switches = _host.SnapshotDipSwitches();

        // IsOn is set in each initializer before Toggled is subscribed, and the flag is also
        // raised for the whole build.
        _dipUiLoading = true;
        for (var i = 0; i < 8; i++)
        {
            var n = i + 1;
            var toggle = new ToggleSwitch
            {
                Tag = n.ToString(CultureInfo.InvariantCulture),
                Header = i < labels.Count ? labels[i] : $"DIP {n}",
                OnContent = "ON",
                OffContent = "OFF",
                IsOn = switches.IsOn(n),
            };
            toggle.Toggled += OnDipSwitchToggled;
            FlatSwitchPanel.Children.Add(toggle);
        }

        _dipUiLoading = false;
        // The percentage combo is appended under the toggles once the flag is cleared; it
        // subscribes only after its own SelectedIndex is set.
        BuildOsrPercentSelector();
    }

    /// <summary>
    /// Lays the switches out in their named banks, two cards to a row, with each bank's decoded
    /// value beneath its switches.
    /// </summary>
    private void BuildGroupedSwitches()
    {
        // Rows, children and _groupValues are all cleared so that a rebuild leaves no stale cards
        // or value pairs behind.
        GroupedGrid.Children.Clear();
        GroupedGrid.RowDefinitions.Clear();
        _groupValues.Clear();

        var groups = _host.DipEconomicGroups;
        var labels = _host.DipLabels;
        var switches = _host.SnapshotDipSwitches();

        var cardStyle = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["ChromeCardStyle"];
        var headerStyle = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["ChromeHeaderStyle"];
        var panelStyle = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["PanelStyle"];
        var innerFill = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["CabinetBackgroundBrush"];
        var captionBrush = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondaryBrush"];
        var accentBrush = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentBrush"];

        _dipUiLoading = true;

        for (var k = 0; k < groups.Count; k++)
        {
            var group = groups[k];

            var body = new StackPanel { Spacing = 8 };
            body.Children.Add(new TextBlock { Text = group.Header, Style = headerStyle });

            // Switch numbers outside 1 to 8 are dropped, so a group listing 9 gets no toggle for
            // it. The header is looked up at labels[n - 1] because labels are zero-based.
            foreach (var n in group.Switches.Where(n => n >= 1 && n <= 8))
            {
                var toggle = new ToggleSwitch
                {
                    Tag = n.ToString(CultureInfo.InvariantCulture),
                    Header = n - 1 < labels.Count ? labels[n - 1] : $"DIP {n}",
                    OnContent = "ON",
                    OffContent = "OFF",
                    IsOn = switches.IsOn(n),
                };
                toggle.Toggled += OnDipSwitchToggled;
                body.Children.Add(toggle);
            }

            // The value is decoded once here. Only a group with a caption and a non-null decode
            // gets a value box and an entry in _groupValues, so only those groups are redecoded
            // later.
            var decoded = group.DecodeValue(switches);
            if (!string.IsNullOrEmpty(group.ValueCaption) && decoded != null)
            {
                var valueText = new TextBlock
                {
                    Text = decoded,
                    Foreground = accentBrush,
                    FontSize = 22,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                };
                var valueBox = new StackPanel { Spacing = 2 };
                valueBox.Children.Add(new TextBlock { Text = group.ValueCaption, Foreground = captionBrush });
                valueBox.Children.Add(valueText);
                body.Children.Add(new Microsoft.UI.Xaml.Controls.Border
                {
                    Style = panelStyle,
                    Background = innerFill,
                    Padding = new Microsoft.UI.Xaml.Thickness(12, 8, 12, 8),
                    Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0),
                    Child = valueBox,
                });
                _groupValues.Add((group, valueText));
            }

            var card = new Microsoft.UI.Xaml.Controls.Border
            {
                Style = cardStyle,
                VerticalAlignment = VerticalAlignment.Top,
                Child = body,
            };

            // Two cards per row: k = 0 lands at row 0, column 0; k = 1 at row 0, column 1; k = 2
            // at row 1, column 0. The loop below adds Auto rows until the target row exists.
            var row = k / 2;
            var column = k % 2;
            while (GroupedGrid.RowDefinitions.Count <= row)
            {
                GroupedGrid.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = GridLength.Auto });
            }

            Grid.SetRow(card, row);
            Grid.SetColumn(card, column);
            GroupedGrid.Children.Add(card);
        }

        // The port 0x4E percentage selector takes the next card slot after the banks.
        if (_host.OsrPercentSettable)
        {
            // The percentage card takes the slot after the last bank: with three banks it lands at
            // row 1, column 1, and with four at row 2, column 0.
            var percentBody = new StackPanel { Spacing = 8 };
            percentBody.Children.Add(new TextBlock { Text = "RTP PERCENTAGE (DIP - port 0x4E)", Style = headerStyle });

            var percentCombo = new ComboBox { MinWidth = 160 };
            foreach (var percent in ElectrocoinCabinet.OsrPercentOptions)
            {
                percentCombo.Items.Add(string.Create(CultureInfo.InvariantCulture, $"{percent}%"));
            }

            // If the current percentage is not among the options, the search leaves index 0
            // selected.
            var currentPercent = _host.OsrPercent;
            var percentIndex = 0;
            for (var i = 0; i < ElectrocoinCabinet.OsrPercentOptions.Count; i++)
            {
                if (ElectrocoinCabinet.OsrPercentOptions[i] == currentPercent)
                {
                    percentIndex = i;
                    break;
                }
            }

            // SelectedIndex is set before SelectionChanged is subscribed, so seeding the combo
            // does not call OnOsrPercentChanged.
            percentCombo.SelectedIndex = percentIndex;
            percentCombo.SelectionChanged += OnOsrPercentChanged;
            percentBody.Children.Add(percentCombo);

            var percentValue = new StackPanel { Spacing = 2 };
            percentValue.Children.Add(new TextBlock { Text = "Payout percentage", Foreground = captionBrush });
            percentValue.Children.Add(new TextBlock
            {
                Text = string.Create(CultureInfo.InvariantCulture, $"{currentPercent}%"),
                Foreground = accentBrush,
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
            });
            percentBody.Children.Add(new Microsoft.UI.Xaml.Controls.Border
            {
                Style = panelStyle,
                Background = innerFill,
                Padding = new Microsoft.UI.Xaml.Thickness(12, 8, 12, 8),
                Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0),
                Child = percentValue,
            });

            var percentCard = new Microsoft.UI.Xaml.Controls.Border
            {
                Style = cardStyle,
                VerticalAlignment = VerticalAlignment.Top,
                Child = percentBody,
            };

            // The same row and column arithmetic as the banks, applied to the index one past the
            // last bank.
            var bankCount = groups.Count;
            var percentRow = bankCount / 2;
            var percentColumn = bankCount % 2;
            while (GroupedGrid.RowDefinitions.Count <= percentRow)
            {
                GroupedGrid.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = GridLength.Auto });
            }

            Grid.SetRow(percentCard, percentRow);
            Grid.SetColumn(percentCard, percentColumn);
            GroupedGrid.Children.Add(percentCard);
        }

        _dipUiLoading = false;
    }

    /// <summary>
    /// Redecodes each bank's value after a switch moves. A switch that belongs to two banks
    /// refreshes them both.
    /// </summary>
    private void RefreshGroupedValues(DipSwitches switches)
    {
        // A group whose decode returns null keeps its previous text instead of being blanked.
        foreach (var (group, text) in _groupValues)
        {
            var decoded = group.DecodeValue(switches);
            if (decoded != null)
            {
                text.Text = decoded;
            }
        }
    }

    /// <summary>
    /// Flat-layout version of the percentage selector, appended to FlatSwitchPanel; it does nothing
    /// when the cabinet's percentage cannot be set.
    /// </summary>
    private void BuildOsrPercentSelector()
    {
        if (!_host.OsrPercentSettable)
        {
            return;
        }

        var combo = new ComboBox
        {
            Header = "RTP percentage (port 0x4E)",
            Margin = new Thickness(0, 14, 0, 0),
            MinWidth = 160,
        };

        foreach (var percent in ElectrocoinCabinet.OsrPercentOptions)
        {
            combo.Items.Add($"{percent}%");
        }

        // An unmatched current percentage leaves index 0 selected. The handler is attached
        // afterwards, so this selection does not reach the cabinet.
        var current = _host.OsrPercent;
        var index = 0;
        for (var i = 0; i < ElectrocoinCabinet.OsrPercentOptions.Count; i++)
        {
            if (ElectrocoinCabinet.OsrPercentOptions[i] == current)
            {
                index = i;
                break;
            }
        }

        combo.SelectedIndex = index;
        combo.SelectionChanged += OnOsrPercentChanged;
        FlatSwitchPanel.Children.Add(combo);
    }

    private void OnOsrPercentChanged(object sender, SelectionChangedEventArgs e)
    {
        // Events raised while seeding, and a SelectedIndex of -1 from a cleared selection, are
        // ignored.
        if (_dipUiLoading || sender is not ComboBox combo || combo.SelectedIndex < 0)
        {
            return;
        }

        // The combo items were added in OsrPercentOptions order, so the selected index maps
        // straight back to the option value.
        _host.SetOsrPercent(ElectrocoinCabinet.OsrPercentOptions[combo.SelectedIndex]);
        _notifyChanged();
    }

    private void SeedMachineNameBox()
    {
        // A name of "Untitled" is shown as an empty box. Setting the committed value to the
        // displayed text means opening and closing the window without typing does not call the
        // name callback.
        var name = _initialMachineName ?? string.Empty;
        var displayed = string.Equals(name, "Untitled", StringComparison.Ordinal) ? string.Empty : name;
        MachineNameBox.Text = displayed;
        _committedMachineName = displayed;
    }

    private void OnMachineNameLostFocus(object sender, RoutedEventArgs e)
    {
        CommitMachineName();
    }

    private void OnMachineNameKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Marking Enter as handled stops the key from routing further once the name is committed.
        if (e.Key == VirtualKey.Enter)
        {
            CommitMachineName();
            e.Handled = true;
        }
    }

    private void CommitMachineName()
    {
        // Commit can run from lost focus, Enter and window close. The ordinal comparison makes
        // repeat calls with unchanged text do nothing. Clearing the box commits an empty string.
        var text = MachineNameBox.Text ?? string.Empty;
        if (string.Equals(text, _committedMachineName, StringComparison.Ordinal))
        {
            return;
        }

        _committedMachineName = text;
        _onMachineNameChanged(text);
    }

    /// <summary>The eight switch toggles in order (DIP 1 first).</summary>
    private ToggleSwitch[] Toggles =>
    [
        Dip1Toggle, Dip2Toggle, Dip3Toggle, Dip4Toggle,
        Dip5Toggle, Dip6Toggle, Dip7Toggle, Dip8Toggle,
    ];

    /// <summary>Applies the device's switch labels to the switch toggles (DIP1 .. DIP8).</summary>
    private void ApplyDipSwitchLabels(IReadOnlyList<string> labels)
    {
        // Toggles builds a new array on each access, so it is read once. The loop stops at the
        // shorter of eight and the label count; toggles without a label keep their XAML header.
        var toggles = Toggles;
        for (var i = 0; i < toggles.Length && i < labels.Count; i++)
        {
            toggles[i].Header = labels[i];
        }
    }

    /// <summary>Seeds the toggles from <paramref name="switches"/> without firing change handling.</summary>
    private void LoadDipSwitchUi(DipSwitches switches)
    {
        // The flag covers only the eight IsOn writes. The two calls after it raise and restore the
        // flag themselves around the controls they set.
        _dipUiLoading = true;

        Dip1Toggle.IsOn = switches.Switch1On;
        Dip2Toggle.IsOn = switches.Switch2On;
        Dip3Toggle.IsOn = switches.Switch3On;
        Dip4Toggle.IsOn = switches.Switch4On;
        Dip5Toggle.IsOn = switches.Switch5On;
        Dip6Toggle.IsOn = switches.Switch6On;
        Dip7Toggle.IsOn = switches.Switch7On;
        Dip8Toggle.IsOn = switches.Switch8On;

        _dipUiLoading = false;

        ApplyFixedPercentageState();
        UpdateDipDecodedText(switches);
    }

    /// <summary>
    /// Disables DIP 3 / 4 / 5 when the plan's percentage is fixed, and shows the percentage-links
    /// selector when the links are settable.
    /// </summary>
    private void ApplyFixedPercentageState()
    {
        // The percentage counts as fixed only when the plan says so and no percentage links can be
        // set. For example, a fixed plan with settable links keeps DIP 3 to 5 enabled, hides the
        // fixed note, shows the links note and switches the column header to the links caption.
        var links = _host.PercentLinksSettable;
        var @fixed = _host.DipPlan.PercentageIsFixed && !links;
        Dip3Toggle.IsEnabled = !@fixed;
        Dip4Toggle.IsEnabled = !@fixed;
        Dip5Toggle.IsEnabled = !@fixed;

        PercentFixedNote.Visibility = @fixed ? Visibility.Visible : Visibility.Collapsed;
        PercentLinksNote.Visibility = links ? Visibility.Visible : Visibility.Collapsed;

        PercentColumnHeader.Text = links ? "PERCENTAGE / RTP (LINKS)" : "PERCENTAGE / RTP (DIP 3 / 4 / 5)";

        // The links selector is rebuilt on every load, so it follows the plan's current percentage
        // list.
        BuildPercentLinksSelector();
    }

    private void BuildPercentLinksSelector()
    {
        if (!_host.PercentLinksSettable)
        {
            PercentLinksCombo.Visibility = Visibility.Collapsed;
            return;
        }

        var percentages = _host.DipPlan.Percentages;
        var selected = _host.PercentLinkIndex;

        // The previous flag value is restored in finally rather than cleared, so a caller already
        // seeding controls stays protected after this returns.
        var wasLoading = _dipUiLoading;
        _dipUiLoading = true;
        try
        {
            PercentLinksCombo.Items.Clear();
            foreach (var percentage in percentages)
            {
                PercentLinksCombo.Items.Add(string.Create(CultureInfo.InvariantCulture, $"{percentage}%"));
            }

            // An out-of-range link index falls back to the first item: with four percentages, an
            // index of 5 selects item 0. Only the display changes; the cabinet keeps its own
            // index.
            PercentLinksCombo.SelectedIndex = selected >= 0 && selected < percentages.Count ? selected : 0;
        }
        finally
        {
            _dipUiLoading = wasLoading;
        }

        PercentLinksCombo.Visibility = Visibility.Visible;
    }

    private void OnPercentLinksChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_dipUiLoading || sender is not ComboBox combo || combo.SelectedIndex < 0)
        {
            return;
        }

        // The cabinet is updated first, so the decoded text below is resolved from settings that
        // include the new link index.
        _host.SetPercentLinkIndex(combo.SelectedIndex);
        // The links are read at power-up, so a change is shown as a pending restart exactly
        // like a DIP move.
        DipRestartBar.Visibility = Visibility.Visible;
        UpdateDipDecodedText(_host.SnapshotDipSwitches());
        _notifyChanged();
    }

    private void OnRestartMachineClicked(object sender, RoutedEventArgs e)
    {
        // The DIP switches and the percentage links are read at power-up, so a DIP or link flip
        // only lands after a reset.
        _host.Host.Reset();
        // After the reset the restart bar is hidden, and RefreshDisplays re-reads the switch
        // snapshot and rebuilds the editor before the owner is notified.
        DipRestartBar.Visibility = Visibility.Collapsed;
        RefreshDisplays();
        _notifyChanged();
    }

    /// <summary>Refreshes the Cost / Percentage / Prize / Payout value columns from <paramref name="switches"/>.</summary>
    private void UpdateDipDecodedText(DipSwitches switches)
    {
        // Every value column comes from one ResolveDipSettings call on the switches passed in,
        // which may be a snapshot rather than the toggles on screen.
        var resolved = _host.ResolveDipSettings(switches);
        CostValue.Text = resolved.StakeLabel;
        PercentValue.Text = DipSettingsText.PercentageValue(resolved);
        PrizeValue.Text = resolved.PrizeLabel;
        PayoutValue.Text = resolved.PayoutMode;
        // A null note hides the line; any non-null note is shown.
        PercentOffsetNote.Text = resolved.PercentDisplayNote ?? string.Empty;
        PercentOffsetNote.Visibility = resolved.PercentDisplayNote == null
            ? Visibility.Collapsed
            : Visibility.Visible;

        // The control is present exactly when repairing a shortfall is a real option. Setting
        // IsOn on the next line may still fire Toggled, but the handler ignores events while
        // _dipUiLoading is true.
        var shortfall = resolved.HasKnownPercentShortfall;
        ReportSelectedPercentToggle.Visibility = shortfall ? Visibility.Visible : Visibility.Collapsed;
        if (shortfall)
        {
            // The flag is saved and restored, not cleared, so this method can also run inside a
            // seeding pass without ending it early.
            var wasLoading = _dipUiLoading;
            _dipUiLoading = true;
            ReportSelectedPercentToggle.IsOn = resolved.ReportSelectedPercentage;
            _dipUiLoading = wasLoading;
        }
    }

    private void OnReportSelectedPercentToggled(object sender, RoutedEventArgs e)
    {
        if (_dipUiLoading)
        {
            return;
        }

        // The owner receives the new choice first; the current switches are then resolved again so
        // the value columns follow it.
        _onReportSelectedPercentageChanged(ReportSelectedPercentToggle.IsOn);
        UpdateDipDecodedText(_host.SnapshotDipSwitches());
        _notifyChanged();
    }

    private void OnDipSwitchToggled(object sender, RoutedEventArgs e)
    {
        if (_dipUiLoading || sender is not ToggleSwitch toggle)
        {
            return;
        }

        // A toggle whose Tag is not a numeric string is ignored and changes nothing.
        if (toggle.Tag is not string tag || !int.TryParse(tag, out var n))
        {
            return;
        }

        _host.SetDipSwitch(n, toggle.IsOn);

        // A DIP switch is read at power-up, so the change is shown as a pending restart.
        DipRestartBar.Visibility = Visibility.Visible;

        // The economic layout redraws its value columns and the grouped layout redecodes its
        // banks. The flat layout only shows the restart bar and notifies the owner.
        if (_host.DipsControlEconomics || _groupValues.Count > 0)
        {
            // The snapshot is taken after SetDipSwitch, so it already includes this move.
            var switches = _host.SnapshotDipSwitches();
            if (_host.DipsControlEconomics)
            {
                UpdateDipDecodedText(switches);
            }
            else
            {
                RefreshGroupedValues(switches);
            }
        }

        _notifyChanged();
    }

    // --- DIP editor ---------------------------------------------------------------------------

    /// <summary>Builds the editor for the cabinet's ROM as it stands right now.</summary>
    private void BuildDipEditor()
    {
        // The control lists are cleared along with the container; without this, a rebuild after
        // save would leave the old boxes in the lists and reads would mix stale and new values.
        _costBoxes.Clear();
        _prizeLabelBoxes.Clear();
        _ladderBoxes.Clear();
        _tokenToggles.Clear();
        DipEditorContainer.Children.Clear();

        var plan = _host.DipPlan;

        DipEditorContainer.Children.Add(SectionHeader("Cost of game (DIP 1 / DIP 2)"));
        // The editor assumes four cost options, one per switch-pair position, read by index from
        // the current plan.
        for (var i = 0; i < 4; i++)
        {
            var box = LabelledBox(TwoSwitchCombos[i], plan.CostOptions[i]);
            _costBoxes.Add(box);
            DipEditorContainer.Children.Add(box);
        }

        DipEditorContainer.Children.Add(SectionHeader("Prize structures (DIP 6 / DIP 7)"));

        for (var i = 0; i < 4; i++)
        {
            DipEditorContainer.Children.Add(new TextBlock
            {
                Text = TwoSwitchCombos[i],
                Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["ChromeCaptionStyle"],
            });

            // Each prize structure gets a label box, a jackpot-medium toggle and a row of ladder
            // values, added in that order under its switch-pair caption.
            var labelBox = LabelledBox("Label", plan.PrizeStructures[i]);
            _prizeLabelBoxes.Add(labelBox);
            DipEditorContainer.Children.Add(labelBox);

            // Some score their jackpot in tokens rather than cash.
            var tokensToggle = new ToggleSwitch
            {
                Header = "Jackpot pays",
                OnContent = "Tokens",
                OffContent = "Cash",
                IsOn = i < plan.JackpotInTokensByIndex.Count && plan.JackpotInTokensByIndex[i],
                Margin = new Thickness(0, 4, 0, 0),
            };
            // The handler is attached after IsOn is set, so building the editor does not send
            // jackpot flags. A plan with fewer flags than structures shows the extra toggles as
            // Cash.
            tokensToggle.Toggled += OnJackpotMediumToggled;
            _tokenToggles.Add(tokensToggle);
            DipEditorContainer.Children.Add(tokensToggle);

            var ladderRow = new StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 10,
            };
            // The ladder's length comes from the plan; the first box is headed as the jackpot.
            var row = new List<NumberBox>(plan.PrizeLadders[i].Count);
            for (var j = 0; j < plan.PrizeLadders[i].Count; j++)
            {
                var valueBox = new NumberBox
                {
                    Width = 120,
                    Value = plan.PrizeLadders[i][j],
                    Minimum = 0,
                    SmallChange = 1,
                    LargeChange = 5,
                    SpinButtonPlacementMode = Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Inline,
                    Header = j == 0 ? "£ jackpot" : "£",
                };
                row.Add(valueBox);
                ladderRow.Children.Add(valueBox);
            }

            _ladderBoxes.Add(row);
            DipEditorContainer.Children.Add(ladderRow);
        }

        DipEditorContainer.Children.Add(SectionHeader("Direct payout (DIP 8)"));

        _payoutOffBox = LabelledBox("DIP 8 OFF", plan.PayoutOff);
        _payoutOnBox = LabelledBox("DIP 8 ON", plan.PayoutOn);
        DipEditorContainer.Children.Add(_payoutOffBox);
        DipEditorContainer.Children.Add(_payoutOnBox);

        // Reset is enabled only when the store holds an entry for this ROM, and the status line
        // says which set of labels is showing.
        var edited = _dipStore.Get(_host.RomSha) != null;
        DipResetLabelsButton.IsEnabled = edited;
        DipEditStatus.Text = edited
            ? "This ROM has saved label edits (overriding the shipped defaults)."
            : "Showing the shipped defaults for this ROM.";
    }

    private void OnJackpotMediumToggled(object sender, RoutedEventArgs e)
    {
        // All four flags are sent together, not just the one that moved: switching structure 2 to
        // Tokens with the others on Cash sends false, false, true, false.
        var flags = new bool[_tokenToggles.Count];
        for (var i = 0; i < _tokenToggles.Count; i++)
        {
            flags[i] = _tokenToggles[i].IsOn;
        }

        _onJackpotInTokensChanged(flags);
        UpdateDipDecodedText(_host.SnapshotDipSwitches());
    }

    private static TextBlock SectionHeader(string text) => new()
    {
        Text = text,
        Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["PanelHeaderStyle"],
    };

    private static TextBox LabelledBox(string header, string value) => new()
    {
        Header = header,
        Text = value,
        HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
    };

    /// <summary>
    /// Ladders are validated first, so a bad value saves nothing and leaves the typed text in the
    /// boxes.
    /// </summary>
    private void OnSaveDipLabelsClicked(object sender, RoutedEventArgs e)
    {
        if (!TryReadLadders(out var ladders))
        {
            DipEditStatus.Text = "Could not save: every prize award must be a whole number of pounds.";
            return;
        }

        // Edits are compared with the base plan, not the effective plan. A field edited back to
        // its shipped value becomes null and drops out of the override.
        var baseline = _host.BaseDipPlan;

        // Save only what differs from the board's own plan.
        var edited = new DipPlanOverride
        {
            Cost = DiffArray([.. _costBoxes.Select(b => b.Text.Trim())], baseline.CostOptions),
            Prize = DiffArray([.. _prizeLabelBoxes.Select(b => b.Text.Trim())], baseline.PrizeStructures),
            PrizeLadder = DiffLadder(ladders, baseline.PrizeLadders),
            PayoutOff = _payoutOffBox!.Text.Trim() == baseline.PayoutOff ? null : _payoutOffBox.Text.Trim(),
            PayoutOn = _payoutOnBox!.Text.Trim() == baseline.PayoutOn ? null : _payoutOnBox.Text.Trim(),
        };

        // The override is stored even when empty. The plan is then refreshed from what the store
        // returns, and IsEmpty only chooses the status message.
        _dipStore.Set(_host.RomSha, edited);
        _host.RefreshDipPlan(_dipStore.Get(_host.RomSha));
        RefreshDisplays();

        DipEditStatus.Text = edited.IsEmpty
            ? "No changes from the shipped defaults - nothing saved."
            : "Saved. The cabinet, win plan and this window now show your labels.";
    }

    private void OnResetDipLabelsClicked(object sender, RoutedEventArgs e)
    {
        // Clearing the entry and refreshing with null makes the cabinet use its base plan again,
        // and RefreshDisplays then shows the defaults.
        _dipStore.Clear(_host.RomSha);
        _host.RefreshDipPlan(null);
        RefreshDisplays();
        DipEditStatus.Text = "Reverted to the shipped defaults for this ROM.";
    }

    /// <summary>
    /// Reads the four prize ladders. Returns false when any value is blank, negative or not a
    /// whole number, so a half-finished edit is rejected rather than saved as zero.
    /// </summary>
    private bool TryReadLadders(out int[][] ladders)
    {
        // A cleared NumberBox reports NaN, so blanks are rejected along with negatives and
        // fractions: 2.5 fails because its floor, 2, differs from it, while 7 is kept as 7. On
        // failure the out value is an empty array.
        var result = new int[_ladderBoxes.Count][];

        for (var i = 0; i < _ladderBoxes.Count; i++)
        {
            var row = _ladderBoxes[i];
            var values = new int[row.Count];

            for (var j = 0; j < row.Count; j++)
            {
                var v = row[j].Value;
                if (double.IsNaN(v) || v < 0 || v != System.Math.Floor(v))
                {
                    ladders = [];
                    return false;
                }

                values[j] = (int)v;
            }

            result[i] = values;
        }

        ladders = result;
        return true;
    }

    /// <summary>Returns the edited array when it differs from the baseline, otherwise null.</summary>
    private static string[]? DiffArray(string[] edited, IReadOnlyList<string> baseVals)
    {
        // A length mismatch counts as a change. If any entry differs, the whole edited array is
        // returned, not only the changed entries; equal arrays give null.
        if (edited.Length != baseVals.Count)
        {
            return edited;
        }

        for (var i = 0; i < edited.Length; i++)
        {
            if (edited[i] != baseVals[i])
            {
                return edited;
            }
        }

        return null;
    }

    private static int[][]? DiffLadder(int[][] edited, IReadOnlyList<IReadOnlyList<int>> baseLadder)
    {
        // The same rule, applied to nested ladders. The inner break only leaves the value loop;
        // the !changed test in the outer condition ends the row loop.
        var changed = edited.Length != baseLadder.Count;

        for (var i = 0; !changed && i < edited.Length; i++)
        {
            if (edited[i].Length != baseLadder[i].Count)
            {
                changed = true;
                break;
            }

            for (var j = 0; j < edited[i].Length; j++)
            {
                if (edited[i][j] != baseLadder[i][j])
                {
                    changed = true;
                    break;
                }
            }
        }

        return changed ? edited : null;
    }

    /// <summary>Refreshes everything that reads the effective plan.</summary>
    private void RefreshDisplays()
    {
        // Toggles and value columns are reloaded first, then the editor is rebuilt from the
        // refreshed plan, and the owner is told last.
        LoadDipSwitchUi(_host.SnapshotDipSwitches());
        BuildDipEditor();
        _notifyChanged();
    }

    // --- win-plan analyser --------------------------------------------------------------------

    private async void OnAnalyseWinPlanClicked(object sender, RoutedEventArgs e)
    {
        // As an async void handler it must catch here. The catch logs the error, re-enables the
        // button the report method disabled, and puts the message in the status line.
        try
        {
            await ShowWinPlanReportAsync();
        }
        catch (Exception ex)
        {
            CrashLog.AppendUnhandled("OnAnalyseWinPlanClicked", ex, null, false, null);
            DipAnalyseButton.IsEnabled = true;
            DipEditStatus.Text = "Analyse failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Decodes the win plan and measures the price of play off the UI thread, then shows the
    /// result and offers to apply it to the DIP labels.
    /// </summary>
    private async Task ShowWinPlanReportAsync()
    {
        // The ROM bytes and profile are read on the UI thread before Task.Run, so the background
        // work reads only these locals.
        var rom = _host.RomImage.ToArray();
        var profile = _host.Profile;
        DipAnalyseButton.IsEnabled = false;
        DipEditStatus.Text = "Analysing win plan and price of play...";

        var (report, fixedPlan) = await Task.Run(() =>
        {
            // Static analysis runs first. Only when it cannot decode does the observing probe run,
            // and its report replaces the first one.
            var analysed = WinPlanAnalyzer.Analyze(rom, profile);
            if (!analysed.Decoded)
            {
                analysed = WinPlanGeorgeProbe.Observe(rom, profile, 35000L, 120000L, null);
            }

            // Prices are measured whether or not the win plan decoded, and attached to whichever
            // report was kept.
            var prices = PriceOfPlayProbe.Measure(rom, profile, 35000L, null);
            // A plan counts as fixed when it decoded, has at least two ladders that are all
            // identical, and the ROM reads no DIP-region cells.
            var isFixed = analysed.Decoded && AllLaddersEqual(analysed) && WinPlanAnalyzer.DipRegionCellsRead(rom).Count == 0;
            return (analysed.WithPrices(prices), isFixed);
        });

        DipAnalyseButton.IsEnabled = true;
        DipEditStatus.Text = string.Empty;

        // Apply is offered when the win plan decoded or at least one price was measured. Close
        // stays the default button, so Enter does not apply.
        var canApply = report.Decoded || HasAnyPrice(report);
        // ContentDialog needs the window's XamlRoot in WinUI to know where to show.
        var dialog = new ContentDialog
        {
            Title = "DIP-switch analyser",
            Content = BuildReportContent(report, fixedPlan),
            CloseButtonText = "Close",
            XamlRoot = Content.XamlRoot,
        };
        if (canApply)
        {
            dialog.PrimaryButtonText = "Apply to DIP labels";
            dialog.DefaultButton = ContentDialogButton.Close;
        }

        var result = await dialog.ShowAsync();
        // Apply runs only on the primary button, and canApply is checked again before it does.
        if (result == ContentDialogResult.Primary && canApply)
        {
            ApplyAnalysis(report);
        }
    }

    private static bool HasAnyPrice(WinPlanReport report)
    {
        // A null price list, or one whose entries are all null, counts as no price.
        var prices = report.PricePenceByCost;
        if (prices != null)
        {
            return prices.Any(p => p.HasValue);
        }

        return false;
    }

    private static bool AllLaddersEqual(WinPlanReport report)
    {
        // Fewer than two ladders never count as equal, so a single ladder is never reported as a
        // fixed plan.
        if (report.Ladders.Count < 2)
        {
            return false;
        }

        var first = report.Ladders[0];
        return report.Ladders.All(l => l.SequenceEqual(first));
    }

    private UIElement BuildReportContent(WinPlanReport report, bool fixedPlan)
    {
        var panel = new StackPanel { Spacing = 12, MinWidth = 480 };

        if (report.Decoded)
        {
            // Two to four symbols are spelled out; any other count is written as a number, for
            // example "5 winning symbols".
            var symbols = report.WinSymbolCount switch
            {
                2 => "two winning symbols",
                3 => "three winning symbols",
                4 => "four winning symbols",
                _ => $"{report.WinSymbolCount} winning symbols",
            };

            panel.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold,
                Text = $"Win plan decoded by reverse engineering: {symbols} ({report.Format}).",
            });
            panel.Children.Add(Caption(report.Notes));
            panel.Children.Add(BuildLadderGrid(report));
            if (fixedPlan)
            {
                panel.Children.Add(Caption("Single fixed prize structure: this ROM's prize calculator reads no DIP 6/7 cell, so all four structures are identical by design - not a decode error. (The DIP-selectable machines carry different plans per structure.)"));
            }
        }
        else
        {
            panel.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold,
                Text = "Could not decode the win plan for this ROM by reverse engineering.",
            });
            panel.Children.Add(Caption(report.Notes));
        }

        // The price and percentage sections follow in both branches, so they show even when the
        // win plan did not decode.
        panel.Children.Add(BuildPriceSection(report));
        panel.Children.Add(BuildPercentageSection(report));

        // The scroller caps the content at 540 so a long report scrolls inside the dialog.
        return new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 540,
        };
    }

    private Grid BuildLadderGrid(WinPlanReport report)
    {
        // Row 0 holds the headers and rows 1 to 4 the structures. A decoded ladder is highlighted
        // when its text differs from the current label's ladder; both are formatted in list order.
        var grid = ThreeColumnGrid();
        AddHeaderCell(grid, 0, 0, "DIP 6 / 7");
        AddHeaderCell(grid, 0, 1, "Decoded (ROM)");
        AddHeaderCell(grid, 0, 2, "Current label");

        var plan = _host.DipPlan;
        for (var i = 0; i < 4; i++)
        {
            grid.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = GridLength.Auto });
            var row = i + 1;
            var decoded = FormatLadder(report.Ladders[i]);
            var current = FormatLadder(plan.PrizeLadders[i]);
            AddCell(grid, row, 0, TwoSwitchCombos[i]);
            AddCell(grid, row, 1, decoded, decoded != current);
            AddCell(grid, row, 2, current);
        }

        return grid;
    }

    private UIElement BuildPercentageSection(WinPlanReport report)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            Text = "Target percentage (read from the ROM percentage table)",
        });

        var romPercentages = report.RomPercentages;
        // Without a ROM percentage table only the caption is shown and no grid is built.
        if (romPercentages == null)
        {
            panel.Children.Add(Caption("Not found - this ROM's percentage table could not be located by signature, so the percentage labels are left as set."));
            return panel;
        }

        var grid = ThreeColumnGrid();
        AddHeaderCell(grid, 0, 0, "DIP 3 / 4 / 5");
        AddHeaderCell(grid, 0, 1, "ROM");
        AddHeaderCell(grid, 0, 2, "Current label");

        var current = _host.DipPlan.Percentages;
        // There is one row per ROM percentage. The label reads "-" when the plan has fewer
        // entries, and a row is highlighted only when both values exist and differ.
        for (var i = 0; i < romPercentages.Count; i++)
        {
            grid.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = GridLength.Auto });
            var row = i + 1;
            var rom = romPercentages[i].ToString(CultureInfo.InvariantCulture) + "%";
            var label = i < current.Count ? current[i].ToString(CultureInfo.InvariantCulture) + "%" : "-";
            var differs = i < current.Count && romPercentages[i] != current[i];
            AddCell(grid, row, 0, PercentSwitchCombo(i));
            AddCell(grid, row, 1, rom, differs);
            AddCell(grid, row, 2, label);
        }

        panel.Children.Add(grid);
        // When the report has no cross-check note, a default caption is shown instead.
        panel.Children.Add(Caption(report.PercentageCrossCheckNote
            ?? "The compiled percentage labels match the ROM table. Percentage is read from the ROM but not written by Apply - it lives in the compiled plan, not the override."));
        return panel;
    }

    private UIElement BuildPriceSection(WinPlanReport report)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            Text = "Price of play (measured by playing the machine)",
        });

        var prices = report.PricePenceByCost;
        // A missing list, or one with no measured entry, shows only the caption.
        if (prices == null || !prices.Any(p => p.HasValue))
        {
            panel.Children.Add(Caption("Not measured - the probe could not play this ROM, so the price labels are left as set."));
            return panel;
        }

        var grid = ThreeColumnGrid();
        AddHeaderCell(grid, 0, 0, "DIP 1 / 2");
        AddHeaderCell(grid, 0, 1, "Measured");
        AddHeaderCell(grid, 0, 2, "Current label");

        var current = _host.DipPlan.CostOptions;
        // Rows stop at four, the number of switch-pair positions, even if more prices are listed.
        for (var i = 0; i < prices.Count && i < TwoSwitchCombos.Length; i++)
        {
            grid.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = GridLength.Auto });
            var row = i + 1;
            // An unmeasured entry shows "-", and the highlight check below requires a measured
            // value.
            var measured = prices[i] is { } pence ? FormatPrice(pence) : "-";
            var label = i < current.Count ? current[i] : "-";
            // Only a measured price that reads differently from its label is highlighted.
            AddCell(grid, row, 0, TwoSwitchCombos[i]);
            AddCell(grid, row, 1, measured, prices[i].HasValue && measured != label);
            AddCell(grid, row, 2, label);
        }

        panel.Children.Add(grid);
        return panel;
    }

    /// <summary>
    /// The bits of i give the three switches in header order: 4 for DIP 3, 2 for DIP 4, 1 for DIP
    /// 5. So i = 5 gives "ON / OFF / ON".
    /// </summary>
    private static string PercentSwitchCombo(int i) =>
        $"{((i & 4) != 0 ? "ON" : "OFF")} / {((i & 2) != 0 ? "ON" : "OFF")} / {((i & 1) != 0 ? "ON" : "OFF")}";

    /// <summary>Writes the analyser's decoded ladders and measured prices into the ROM's label overrides.</summary>
    private void ApplyAnalysis(WinPlanReport report)
    {
        // Starting from any saved override keeps fields the analysis does not touch, such as the
        // payout labels.
        var baseline = _host.BaseDipPlan;
        var edited = _dipStore.Get(_host.RomSha) ?? new DipPlanOverride();

        if (report.Decoded)
        {
            var ladders = report.Ladders.Select(r => r.ToArray()).ToArray();
            // Labels list each ladder in ascending order while the ladders keep ROM order: a
            // ladder of 20, 5, 10 becomes the label "£5 / £10 / £20".
            var labels = ladders.Select(FormatLadderLabel).ToArray();
            edited.Prize = DiffArray(labels, baseline.PrizeStructures);
            edited.PrizeLadder = DiffLadder(ladders, baseline.PrizeLadders);
        }

        var prices = report.PricePenceByCost;
        if (prices != null && prices.Any(p => p.HasValue))
        {
            var cost = new string[4];
            for (var i = 0; i < 4; i++)
            {
                // An unmeasured slot keeps its base label: prices of 10, none, 20 and 150 pence
                // give "10p", the base label, "20p" and "£1.50".
                cost[i] = prices[i] is { } pence ? FormatPrice(pence) : baseline.CostOptions[i];
            }

            edited.Cost = DiffArray(cost, baseline.CostOptions);
        }

        // The override then follows the same save-and-refresh path as the save button, so the
        // cabinet, editor and owner all pick it up.
        _dipStore.Set(_host.RomSha, edited);
        _host.RefreshDipPlan(_dipStore.Get(_host.RomSha));
        RefreshDisplays();
        DipEditStatus.Text = "Applied the analyser's decoded win plan and deduced prices to the DIP labels.";
    }

    /// <summary>
    /// Values are joined in list order, unlike FormatLadderLabel, which sorts them.
    /// </summary>
    private static string FormatLadder(IReadOnlyList<int> ladder) =>
        string.Join(" / ", ladder.Select(v => "£" + v.ToString(CultureInfo.InvariantCulture)));

    private static string FormatLadderLabel(int[] ladder) =>
        string.Join(" / ", ladder.OrderBy(v => v).Select(v => "£" + v.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Under a pound the price is shown in pence; whole pounds have no decimals. For example, 50
    /// gives "50p", 150 gives "£1.50" and 200 gives "£2".
    /// </summary>
    private static string FormatPrice(int pence)
    {
        if (pence < 100)
        {
            return $"{pence}p";
        }

        if (pence % 100 != 0)
        {
            return "£" + (pence / 100d).ToString("0.00", CultureInfo.InvariantCulture);
        }

        return $"£{pence / 100}";
    }

    private static Grid ThreeColumnGrid()
    {
        // The first column sizes to its content and the other two share the remaining width. Row 0
        // is added for headers, and callers add one Auto row per data row.
        var grid = new Grid { ColumnSpacing = 14, RowSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = GridLength.Auto });
        return grid;
    }

    private static TextBlock Caption(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionStyle"],
    };

    private static void AddHeaderCell(Grid grid, int row, int col, string text)
    {
        var cell = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold };
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, col);
        grid.Children.Add(cell);
    }

    private static void AddCell(Grid grid, int row, int col, string text, bool emphasise = false)
    {
        // A monospaced font keeps the values lined up. Emphasised cells are semibold in the accent
        // brush to mark values that differ from the current label.
        var cell = new TextBlock
        {
            Text = text,
            FontFamily = new FontFamily("Consolas"),
            TextWrapping = TextWrapping.Wrap,
        };
        if (emphasise)
        {
            cell.FontWeight = FontWeights.SemiBold;
            cell.Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentBrush"];
        }

        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, col);
        grid.Children.Add(cell);
    }
}
