using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using Sellaren.Cabinet;
using Sellaren.Layout;
using Sellaren.Layout.Editing;

using Windows.System;

namespace Sellaren.WinUI;

/// <summary>One row in the dialog: a button whose inputs a key can join.</summary>
///
/// <remarks>
/// The window keeps these instances and reads <see cref="Chord"/> back, so callers should
/// pass their own copies rather than references into live state.
/// </remarks>
internal sealed class KeyMapEntry
{
    /// <param name="id">The string the apply callback reports back on.</param>
    /// <param name="actionLabel">What the press does, shown under the button's name.</param>
    /// <param name="chord">Null = no shortcut. The button's own inputs still count.</param>
    public KeyMapEntry(string id, string name, string actionLabel, KeyChord? chord)
    {
        Id = id;
        Name = name;
        ActionLabel = actionLabel;
        Chord = chord;
    }

    public string Id { get; }
    public string Name { get; }
    public string ActionLabel { get; }
    public KeyChord? Chord { get; set; }

    /// <summary>Non-null only for buttons the board already sends keys for: a comma list
    /// of those keys, shown with a "(board)" mark. See <see cref="PanelBoardKeys"/>.</summary>
    public string? BoardKeys { get; init; }

    /// <summary>
    /// With no board keys, this is just the chord text. Board keys "Q" with no chord give "Q
    /// (board)". With a chord described as Ctrl+Q, it gives "Ctrl+Q, Q (board)".
    /// </summary>
    public string Describe(Func<KeyChord?, string> describe)
    {
        ArgumentNullException.ThrowIfNull(describe);
        if (BoardKeys == null)
            return describe(Chord);
        return Chord != null
            ? describe(Chord) + ", " + BoardKeys + " (board)"
            : BoardKeys + " (board)";
    }

    /// <summary>The chords the board sends for <paramref name="input"/>, each once.
    /// <paramref name="own"/> is excluded: it is this button's own key, not one of the
    /// board's. Pure (the probe goes through a callback), so it can be tested without
    /// a provider.</summary>
    internal static IEnumerable<KeyChord> PanelBoardKeys(
        string input,
        KeyChord? own,
        IEnumerable<(int Vk, int Modifiers, string Input)> panel,
        Func<int, int, bool> sentByBoard)
    {
        // Seeding the set with own drops that chord from the result, and the set keeps a chord
        // listed twice in the panel from appearing twice. The method is lazy: sentByBoard runs
        // only as the result is enumerated.
        var seen = new HashSet<(int, int)>();
        if (own != null)
            seen.Add((own.Key, own.Modifiers));
        foreach (var (vk, modifiers, bound) in panel)
        {
            // The comparison is ordinal, so input names must match exactly, case included.
            if (!string.Equals(bound, input, StringComparison.Ordinal)) continue;
            if (!sentByBoard(vk, modifiers)) continue;
            if (!seen.Add((vk, modifiers))) continue;
            yield return new KeyChord(vk, modifiers);
        }
    }
}

/// <summary>
/// A small modal shortcut editor: one row per button, one capture box per row.
/// Capture creates the shortcut on the row's own button, so nothing can be pinned to
/// the wrong one, and takes its modifiers from live key state rather than the event's
/// flags, which do not say which Control/Shift/Alt key was held.
/// </summary>
public sealed partial class KeyMappingWindow : Window
{
    private readonly IReadOnlyList<KeyMapEntry> _entries;
    private readonly Action<string, KeyChord?> _apply;

    /// <summary>The chords the board itself sends, which capture must not offer to bind.</summary>
    private readonly IReadOnlyCollection<KeyChordRules.Chord>? _boardReserved;
    /// <summary>
    /// Keyed by entry reference, so clearing a conflict can refresh that other row's text.
    /// </summary>
    private readonly Dictionary<KeyMapEntry, TextBlock> _chordTexts = [];

    internal KeyMappingWindow(
        string subtitle,
        IReadOnlyList<KeyMapEntry> entries,
        Action<string, KeyChord?> apply,
        IReadOnlyCollection<KeyChordRules.Chord>? boardReserved = null)
    {
        _entries = entries;
        _apply = apply;
        _boardReserved = boardReserved;
        // Named elements exist only after InitializeComponent, so it must come before SubtitleText
        // and BuildRows are used.
        InitializeComponent();
        SellarenWindowChrome.TryApplyMica(this);
        Title = "Key Mapping";

        // Only an overlapped presenter takes minimum sizes.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = 520;
            presenter.PreferredMinimumHeight = 360;
        }

        // Wide enough for "Turn button counter-clockwise", roomy enough that a panel's
        // keys fit without scrolling, short enough to leave the board in view.
        AppWindow.Resize(new Windows.Graphics.SizeInt32(640, 720));
        WindowPlacement.TrackSize(this);
        WindowPlacement.DockBeside(this, MainWindow.Instance);

        SubtitleText.Text = subtitle;
        BuildRows();
    }

    private void BuildRows()
    {
        RowHost.Children.Clear();
        if (_entries.Count == 0)
        {
            RowHost.Children.Add(new TextBlock
            {
                Text = "This cabinet face has no buttons or coin acceptors to map.",
                Style = (Style)Application.Current.Resources["ChromeCaptionStyle"],
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        // Only the first row skips the top padding and the divider above it.
        var first = true;
        foreach (var entry in _entries)
        {
            RowHost.Children.Add(BuildRow(entry, first));
            first = false;
        }
    }

    private FrameworkElement BuildRow(KeyMapEntry entry, bool first)
    {
        var row = new Grid { Padding = new Thickness(0, first ? 0 : 12, 0, 12) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        labels.Children.Add(new TextBlock { Text = entry.Name, FontWeight = FontWeights.SemiBold });
        labels.Children.Add(new TextBlock { Text = entry.ActionLabel, Style = (Style)Application.Current.Resources["ChromeCaptionStyle"] });
        Grid.SetColumn(labels, 0);
        row.Children.Add(labels);

        var chord = new TextBlock
        {
            Text = entry.Describe(KeyChordInput.DescribeChord),
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            MinWidth = 110,
            Margin = new Thickness(0, 0, 12, 0)
        };
        Grid.SetColumn(chord, 1);
        row.Children.Add(chord);
        _chordTexts[entry] = chord;
        if (entry.BoardKeys != null)
            ToolTipService.SetToolTip(chord, "Keys marked (board) are the machine's own defaults. They work beside any key set here and are not changed by Capture or Clear.");

        var capture = new Button { Content = "Capture...", IsTabStop = true, MinWidth = 130, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(capture, 2);
        row.Children.Add(capture);

        var clear = new Button { Content = "Clear", Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(clear, 3);
        row.Children.Add(clear);

        WireRow(entry, chord, capture, clear);

        if (first)
            return row;

        var wrap = new StackPanel();
        wrap.Children.Add(new Border { Height = 1, Background = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"] });
        wrap.Children.Add(row);
        return wrap;
    }

    private void WireRow(KeyMapEntry entry, TextBlock chordText, Button captureButton, Button clearButton)
    {
        // Capture is reactive (WinUI KeyDown), not a polling loop.
        var capturing = false;
        // Capture state is per row and is held in this closure.
        void CancelCapture()
        {
            capturing = false;
            captureButton.Content = "Capture...";
        }

        captureButton.Click += (_, _) =>
        {
            if (capturing)
                return;
            capturing = true;
            captureButton.Content = "Press a key (Esc to cancel)...";
            // Focus sends the next key press to this button's PreviewKeyDown, where capture
            // listens.
            captureButton.Focus(FocusState.Programmatic);
        };

        // Handled must be set before the first await. Once the handler yields, the event has
        // finished routing, and a flag set afterwards would have no effect.
        captureButton.PreviewKeyDown += async (_, args) =>
        {
            if (!capturing)
                return;

            // The modifiers come from actual key state, in KeyChordInput.Classify — the
            // event's flags say nothing about which Control or Shift key is down.
            var outcome = KeyChordInput.Classify(
                args.Key,
                out var mods,
                out var chord,
                out var conflictLabel,
                (k, m) => FindConflict(entry, (int)k, (int)m)?.Name,
                _boardReserved);
            // This returns before Handled is set, so the press routes normally and capture stays
            // armed for the next key.
            if (outcome == KeyChordCaptureOutcome.Pending)
                return;

            // Arrows, Tab, Enter and Space are WinUI's focus keys: marking the press handled
            // keeps them from moving focus as well.
            args.Handled = true;
            var key = args.Key;

            KeyMapEntry? conflict = null;
            switch (outcome)
            {
                case KeyChordCaptureOutcome.Cancelled:
                    CancelCapture();
                    return;
                case KeyChordCaptureOutcome.Reserved:
                    StatusText.Text = $"{KeyChordInput.DescribeChord(key, mods)} is reserved by SELLAREN.";
                    CancelCapture();
                    return;
                case KeyChordCaptureOutcome.Conflict:
                case KeyChordCaptureOutcome.Ready:
                    // Capture ends before the confirm dialog is awaited, so a key pressed while
                    // the dialog is open stops at the capturing check.
                    CancelCapture();
                    conflict = FindConflict(entry, (int)key, (int)mods);
                    chord = new KeyChord((int)key, (int)mods);
                    if (conflict != null)
                    {
                        // The label from Classify's callback only words the dialog. The entry that
                        // gets cleared is the one FindConflict returned.
                        var replace = await ConfirmReplaceAsync(entry, chord, conflictLabel ?? conflict.Name);
                        if (!replace)
                        {
                            StatusText.Text = "Shortcut unchanged.";
                            return;
                        }
                    }

                    break;
            }

            // Outcomes the switch does not name fall through to here, and they bind only if
            // Classify supplied a chord.
            if (chord == null)
            {
                CancelCapture();
                return;
            }

            // The other row is cleared and reported first, so the apply callback never sees two
            // buttons holding the same chord. Only its shortcut goes; its board keys stay.
            if (conflict != null)
            {
                conflict.Chord = null;
                if (_chordTexts.TryGetValue(conflict, out var conflictText))
                    conflictText.Text = conflict.Describe(KeyChordInput.DescribeChord);
                _apply(conflict.Id, null);
            }

            entry.Chord = chord;
            chordText.Text = entry.Describe(KeyChordInput.DescribeChord);
            StatusText.Text = $"{entry.Name} set to {KeyChordInput.DescribeChord(chord)}.";
            CancelCapture();

            _apply(entry.Id, chord);
        };

        clearButton.Click += (_, _) =>
        {
            CancelCapture();
            // With nothing to clear, there is no apply call and no status change. Board keys are
            // never cleared here.
            if (entry.Chord == null)
                return;
            entry.Chord = null;
            chordText.Text = entry.Describe(KeyChordInput.DescribeChord);
            StatusText.Text = $"{entry.Name} shortcut cleared.";
            _apply(entry.Id, null);
        };
    }

    private async Task<bool> ConfirmReplaceAsync(KeyMapEntry entry, KeyChord chord, string conflictName)
    {
        // A ContentDialog in WinUI 3 needs a XamlRoot to show. The row host's XamlRoot places the
        // dialog in this window.
        var dialog = new ContentDialog
        {
            XamlRoot = RowHost.XamlRoot,
            Title = "Replace existing shortcut?",
            Content = $"{KeyChordInput.DescribeChord(chord)} is already used by {conflictName}. " +
                      $"Assigning it to {entry.Name} will clear the other binding.",
            PrimaryButtonText = "Replace",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Only assigned shortcuts are matched, on the exact key and modifier mask, so Ctrl+Q and
    /// Ctrl+Shift+Q differ. Board keys are not checked here.
    /// </summary>
    private KeyMapEntry? FindConflict(KeyMapEntry self, int rawKey, int rawMods)
    {
        foreach (var candidate in _entries)
        {
            // The row being captured is skipped, so capturing its current chord again is not a
            // conflict.
            if (ReferenceEquals(candidate, self))
                continue;
            var ch = candidate.Chord;
            if (ch != null && ch.Key == rawKey && ch.Modifiers == rawMods)
                return candidate;
        }

        return null;
    }
}
