using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Sellaren.Cabinet;
using Sellaren.Layout;
using Sellaren.Layout.Editing;

namespace Sellaren.WinUI;

/// <summary>
/// What the window answers for the layout designer beyond its own fields: the running board's
/// lamps, inputs and frame, and the key row of a button's inspector.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>In edit mode an element hidden in play stays on screen at this opacity.</summary>
    private const double HiddenInPlayOpacity = 0.4;

    /// <summary>The id of the drawn base face, whose elements live on the manifest itself.</summary>
    private const string DrawnSkinId = SkinSelection.DrawnSkinId;
    private const string DrawnSkinName = SkinSelection.DrawnSkinName;

    /// <summary>The title's edition tag: a tester or private build says so; a public build says nothing.</summary>
    private static string BuildTagPrefix =>
        AppVersionInfo.IsTester ? "[tester] " : AppVersionInfo.IsPrivateRelease ? "[private] " : string.Empty;

    /// <summary>A debug build says so before the title.</summary>
#if DEBUG
    private const string DebugTagPrefix = "[debug] ";
#else
    private const string DebugTagPrefix = "";
#endif

    MainWindow ILayoutDesignerHost.OwnerWindow => this;

    Func<string, string?, string, bool, Task<bool>> ILayoutDesignerHost.OfferManual => OfferManualAsync;

    /// <summary>Where the notes imported with layouts are kept.</summary>
    internal ManualStorage Storage { get; } = new();

    /// <summary>The open layout's id, which its imported notes are recorded under; null with none open.</summary>
    internal string? CurrentReferenceId => _layoutOpen && !string.IsNullOrEmpty(_workingManifest?.Id) ? _workingManifest.Id : null;

    /// <summary>Shows the note that came with an import and asks whether to keep its notes.</summary>
    private async Task<bool> OfferManualAsync(string note, string? title, string manual, bool offerCopy)
    {
        var dialog = new ContentDialog
        {
            Title = title ?? "Notes came with this layout",
            Content = new TextBlock { Text = note + (offerCopy ? $"\n\nKeep \"{manual}\" with this layout's notes?" : ""), TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = offerCopy ? "Keep the notes" : "",
            CloseButtonText = offerCopy ? "Not now" : "OK",
            DefaultButton = offerCopy ? ContentDialogButton.Primary : ContentDialogButton.Close,
        };
        return await ShowDialogAsync(dialog) == ContentDialogResult.Primary;
    }

    /// <summary><b>Cabinet style ▸ Import from a layout...</b></summary>
    private void OnMenuImportSkin(object sender, RoutedEventArgs e) => _designer.OnMenuImportSkin(sender, e);

    private void DeleteAutosaveSidecar() => _designer.DeleteAutosaveSidecar();

    private void ClearGroups() => _designer.ClearGroups();

    private void GroupSelected() => _designer.GroupSelected();

    private void UngroupSelected() => _designer.UngroupSelected();

    private void UpdateGroupingMenuState() => _designer.UpdateGroupingMenuState();

    private void ResetGuideLines() => _designer.ResetGuideLines();

    /// <summary>Picks a picture into the layout's assets the way the designer's image rows do; the asset path goes to <paramref name="commit"/>.</summary>
    private Task BrowseForImageAsync(TextBlock nameLabel, Action<string> commit) => _designer.ImportBackgroundAsync(nameLabel, commit);

    CabinetFrame? ILayoutDesignerHost.BoardFrame(int board) => BoardFrame(board);

    IReadOnlyDictionary<string, bool> ILayoutDesignerHost.BoardNamedInputs(int board) => BoardNamedInputs(board);

    IReadOnlyList<string> ILayoutDesignerHost.BoardNamedInputs(int board, string text) =>
        BoardNamedInputs(board).Keys.Where(name => NamedLampList.Matches(text, name)).ToList();

    /// <summary>A board whose wiring names the coins it takes counts them through its own channels.</summary>
    bool ILayoutDesignerHost.BoardTakesMoneyItself => _host?.TakenCoins is { Count: > 0 };

    /// <summary>No board of this build hands its digit stream out, so the stream row waits.</summary>
    Func<(int Channel, Func<int, int> Digits)>? ILayoutDesignerHost.SegmentDigitStreamFor => null;

    /// <summary>The board's own view of the latest frame, or null while nothing has run.</summary>
    private CabinetFrame? BoardFrame(int board) =>
        _host is { } host && _currSnapshot is { } frame ? host.Platform.FrameFor(frame, board) : null;

    /// <summary>The board's lamps by their own names, at their levels now; empty while nothing runs.</summary>
    private IReadOnlyDictionary<string, double> BoardNamedLamps(int board) =>
        _host is { } host && _currSnapshot is { } frame
            ? host.Platform.NamedLampsFor(frame, board)
            : new Dictionary<string, double>(0);

    /// <summary>The lamp reference the board binds for the text, or null when it binds none.</summary>
    private string? BoardBindableLamp(int board, string text) =>
        _host is { } host && _currSnapshot is { } frame ? host.Platform.BindableLamp(frame, board, text) : null;

    private IReadOnlyDictionary<string, bool> BoardNamedInputs(int board) =>
        _host is { } host && _currSnapshot is { } frame
            ? host.Platform.NamedInputsFor(frame, board)
            : new Dictionary<string, bool>(0);

    /// <summary>Closes the key mapping window, whose rows would go stale under an edited layout.</summary>
    private void CloseKeyMappingWindow()
    {
        _keyMappingWindow?.Close();
        _keyMappingWindow = null;
    }

    /// <summary>
    /// A button's key row: Capture takes the next chord pressed, Clear removes it. A chord the
    /// program keeps, or another button of the same board holds, is refused and said so.
    /// </summary>
    private void AddKeyCaptureRow(EditorElement vm, KeyChord? current, Action<KeyChord?> commit)
    {
        var capture = new Button
        {
            Content = KeyChordInput.DescribeChord(current),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        var clear = new Button { Content = "Clear" };
        void StopListening()
        {
            if (ReferenceEquals(_listeningKeyCapture, capture)) _listeningKeyCapture = null;
            capture.Content = KeyChordInput.DescribeChord(current);
        }
        capture.Click += (_, _) =>
        {
            // While listening the button counts as text entry, so the chord is not played too.
            _listeningKeyCapture = capture;
            capture.Content = "Press a key (Esc to cancel)...";
            capture.Focus(FocusState.Programmatic);
        };
        capture.LostFocus += (_, _) => StopListening();
        capture.PreviewKeyDown += (_, args) =>
        {
            if (!ReferenceEquals(_listeningKeyCapture, capture)) return;
            var outcome = KeyChordInput.Classify(args.Key, out var mods, out var chord, out var holder,
                (key, modifiers) => ChordHolder(vm, (int)key, (int)modifiers));
            // A modifier alone waits for the key it goes with.
            if (outcome == KeyChordCaptureOutcome.Pending) return;
            args.Handled = true;
            switch (outcome)
            {
                case KeyChordCaptureOutcome.Reserved:
                    StatusText.Text = $"{KeyChordInput.DescribeChord(args.Key, mods)} is reserved by SELLAREN.";
                    break;
                case KeyChordCaptureOutcome.Conflict:
                    StatusText.Text = $"{KeyChordInput.DescribeChord(args.Key, mods)} is already used by {holder}.";
                    break;
                case KeyChordCaptureOutcome.Accepted when chord is not null:
                    current = chord;
                    commit(chord);
                    StatusText.Text = $"Key set to {KeyChordInput.DescribeChord(chord)}.";
                    break;
            }
            StopListening();
        };
        clear.Click += (_, _) =>
        {
            if (current is null) return;
            current = null;
            commit(null);
            StopListening();
        };
        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(clear, 1);
        row.Children.Add(capture);
        row.Children.Add(clear);
        AddRow("Key", row);
    }

    /// <summary>The name of another button of the element's board that holds the chord, or null.</summary>
    private string? ChordHolder(EditorElement vm, int key, int modifiers) =>
        _editorElements
            .Where(other => !ReferenceEquals(other, vm))
            .Select(other => other.Source)
            .OfType<ButtonElement>()
            .FirstOrDefault(b => b.BoardIndex == vm.Source.BoardIndex && b.Key is { } k && k.Key == key && k.Modifiers == modifiers)
            is { } holder ? holder.Name ?? holder.Id : null;
}
