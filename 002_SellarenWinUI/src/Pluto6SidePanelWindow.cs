/*
 * Shows the cabinet's live VFD text and its raw display wire in a small window that polls the host
 * cabinet ten times a second. A repeating dispatcher timer calls Refresh. Refresh takes a snapshot
 * from the host and copies its two strings into the text blocks, but only when a string has
 * changed. The layout is built once in the constructor from the shared window building blocks. The
 * timer is stopped when the window closes, so the host is not polled after that.
 */
namespace Sellaren.WinUI;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sellaren.Cabinet.Boards.Pluto6.Engine;
using Windows.UI;

/// <summary>A small window showing the cabinet's live VFD readout and the raw
/// display wire, beside a summary of the cabinet's buttons and keys.</summary>
internal sealed class Pluto6SidePanelWindow : Window
{
    /// <summary>
    /// At 100 ms the window refreshes ten times a second. A tick that finds no change costs only a
    /// snapshot and two string comparisons.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(100);

    private readonly Pluto6Cabinet _host;
    private readonly DispatcherQueueTimer _timer;
    /// <summary>
    /// Starts as 16 spaces, so the readout has the width of the 16-cell display before the first
    /// snapshot arrives.
    /// </summary>
    private readonly TextBlock _vfd = new()
    {
        Text = new string(' ', 16),
        FontFamily = new FontFamily("Cascadia Mono"),
        FontSize = 24,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        CharacterSpacing = 80,
        Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x7C, 0xF5, 0xE6)),
        HorizontalAlignment = HorizontalAlignment.Center,
        TextAlignment = TextAlignment.Center,
        TextWrapping = TextWrapping.NoWrap,
    };

    /// <summary>
    /// Selectable, so the raw wire text can be copied. This placeholder matches the one Refresh
    /// shows for an empty wire, so the first Refresh leaves it as it is.
    /// </summary>
    private readonly TextBlock _wire = new()
    {
        Text = "(waiting for display wire)",
        FontFamily = new FontFamily("Cascadia Mono"),
        FontSize = 14,
        Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xD2, 0x7A)),
        TextWrapping = TextWrapping.Wrap,
        IsTextSelectionEnabled = true,
    };

    public Pluto6SidePanelWindow(Pluto6Cabinet host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
        Title = "Side panel";

        // A fixed accessible name, used until Refresh puts the current readout into it.
        AutomationProperties.SetName(_vfd, "Cabinet VFD display");

        var readout = new Border
        {
            Padding = new Thickness(16, 12, 16, 12),
            CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x06, 0x12, 0x14)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x1E, 0x3A, 0x3C)),
            BorderThickness = new Thickness(1),
            Child = _vfd,
        };

        // Collapsed at first. Its scroll viewer limits the wire text to 180 pixels high and
        // scrolls beyond that.
        var wire = new Expander
        {
            Header = "Display wire (raw)",
            IsExpanded = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = Pluto6WindowLayout.Stack(8,
                Pluto6WindowLayout.Caption("FPGA +0x2D00"),
                new ScrollViewer { MaxHeight = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _wire }),
        };

        Content = Pluto6WindowLayout.Root(Pluto6WindowLayout.Stack(16,
            Pluto6WindowLayout.Title("Side panel"),

            Pluto6WindowLayout.Panel(Pluto6WindowLayout.Stack(12,
                Pluto6WindowLayout.Header("VFD DISPLAY"),
                Pluto6WindowLayout.Caption("Live 16-cell cabinet readout, FPGA +0x2D00."),
                readout)),

            Pluto6WindowLayout.Panel(Pluto6WindowLayout.Stack(12,
                Pluto6WindowLayout.Header("CABINET CONTROLS"),
                Pluto6WindowLayout.Caption(
                    "The player buttons are on the cabinet: cancel, three holds, transfer, auto and start, plus the coin slot. Click them, or use Esc, 1, 2, 3, Enter, A and Space; £1 goes in on 0, keypad 0 or C. A layout that binds keys of its own uses those instead."),
                Pluto6WindowLayout.Caption(
                    "Service switches are on Cabinet > Doors & Keys, and on the keys: dump F3, top up F4, test F5, refill F6, cash door F7, service door F8, hopper door F9, RAM clear F12."))),

            wire));

        // The timer runs on the window's dispatcher queue, so Tick and Refresh update the text
        // blocks on the UI thread.
        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = RefreshInterval;
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        Closed += (_, _) => _timer.Stop();
        // An immediate Refresh fills the readout without waiting for the first 100 ms tick.
        Refresh();
        Pluto6WindowLayout.Prepare(this, 520, 560);
    }

    /// <summary>
    /// Copies the host's latest snapshot into the two text blocks. If no snapshot can be had, both
    /// blocks keep what they last showed.
    /// </summary>
    private void Refresh()
    {
        if (!_host.TryGetEngineSnapshot(out Pluto6CabinetSnapshot snapshot))
        {
            return;
        }

        var vfd = snapshot.VfdText ?? string.Empty;
        // Each tick sets the text and the accessible name only when they have changed, so a static
        // display causes no updates. The accessible name carries the text so assistive tools read
        // the current readout.
        if (!string.Equals(_vfd.Text, vfd, StringComparison.Ordinal))
        {
            _vfd.Text = vfd;
            AutomationProperties.SetName(_vfd, "Cabinet VFD display " + vfd);
        }

        // A null or empty wire string shows the same placeholder the text block started with.
        var wire = string.IsNullOrEmpty(snapshot.DisplayText)
            ? "(waiting for display wire)"
            : snapshot.DisplayText;
        if (!string.Equals(_wire.Text, wire, StringComparison.Ordinal))
        {
            _wire.Text = wire;
        }
    }
}
