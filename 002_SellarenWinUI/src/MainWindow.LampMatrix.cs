using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Sellaren.Cabinet;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Windows.ApplicationModel.DataTransfer;

namespace Sellaren.WinUI;

/// <summary>Who a lamp picker is choosing for: the element's board and its name.</summary>
internal sealed record LampPickerRequest(int Board, string Label)
{
    /// <summary>A request for an element, from its "board/name" key.</summary>
    public static LampPickerRequest Element(string key)
    {
        var slash = key.IndexOf('/');
        return slash > 0 && int.TryParse(key.AsSpan(0, slash), out var board)
            ? new LampPickerRequest(board, key[(slash + 1)..])
            : new LampPickerRequest(0, key);
    }
}

/// <summary>
/// The lamp matrix's named-lamp list and its board choice, and the lamp picker and drops of the
/// element inspectors that bind what the matrix shows.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>The last read of which lamps the layout uses, for the matrix's unused-only choice.</summary>
    private LayoutLampUsage? _lampUsage;

    /// <summary>
    /// Lists the seats whose lamps the matrix can show; a cabinet of one board lists none and
    /// hides the choice.
    /// </summary>
    private void RefreshLampMatrixBoards()
    {
        var seats = ((ILayoutDesignerHost)this).EditorSeats(_workingManifest)
            .Where(seat => seat.BoardIndex is not null)
            .ToList();
        _lampMatrixSeats.Clear();
        _lampMatrixSeats.AddRange(seats.Select(seat => seat.BoardIndex!.Value));
        LampMatrixBoard.ItemsSource = seats.Select(seat => seat.Label).ToList();
        // The board shown stays when it is still a seat; otherwise the first seat, or board 0.
        var at = _lampMatrixSeats.IndexOf(_lampMatrixBoard);
        if (at < 0) _lampMatrixBoard = _lampMatrixSeats.Count > 0 ? _lampMatrixSeats[0] : 0;
        LampMatrixBoard.SelectedIndex = _lampMatrixSeats.IndexOf(_lampMatrixBoard);
        LampMatrixBoard.Visibility = _lampMatrixSeats.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnLampMatrixBoardChanged(object sender, SelectionChangedEventArgs e)
    {
        var at = LampMatrixBoard.SelectedIndex;
        if (at < 0 || at >= _lampMatrixSeats.Count || _lampMatrixSeats[at] == _lampMatrixBoard) return;
        _lampMatrixBoard = _lampMatrixSeats[at];
        // Another board has another grid and other names.
        ForgetLampGrid();
        RepaintLampMatrix();
    }

    private void OnLampMatrixSearchChanged(object sender, TextChangedEventArgs e) => RepaintLampMatrix();

    private void OnLampMatrixShowUnnamedChanged(object sender, RoutedEventArgs e) => RepaintLampMatrix();

    /// <summary>Drops the listed rows and, while the matrix is up, paints it again from the last frame.</summary>
    private void RepaintLampMatrix()
    {
        _namedLampRows.Clear();
        if (_lampMatrixShown && _lampMatrixFrame is { } frame) { UpdateLampMatrix(frame); ApplyUnusedLampMarks(); }
    }

    /// <summary>
    /// Fills the named-lamp list for the matrix's board from the frame: the board's listed lamps
    /// (with its unnamed cells when asked), narrowed by the search text and the unused-only choice.
    /// False when the board lists nothing, so the grid shows instead.
    /// </summary>
    private bool UpdateNamedLampMatrix(CabinetFrame frame)
    {
        if (_host is not { } host) return false;
        var platform = host.Platform;
        var board = _lampMatrixBoard;
        var named = platform.NamedLampsFor(frame, board);
        var listed = platform.LampMatrixRowsFor(frame, board)
            ?? NamedLampList.Select(named, null, litOnly: false, platform.LampOrder);
        var unnamed = platform.LampMatrixUnnamedRowsFor(frame, board) ?? [];
        _unnamedLampCount = unnamed.Count;
        if (listed.Count == 0 && unnamed.Count == 0) return false;

        var shown = LampMatrixShowUnnamed.IsChecked == true ? listed.Concat(unnamed) : listed;
        var rows = WithoutUsedLamps(NamedLampList.Filter(shown, LampMatrixSearch.Text, reference =>
                platform.LampMatrixDetailFor(frame, board, reference) is { } detail
                    ? new LampHandles(detail.Name, detail.Address)
                    : null))
            .Select(row => new NamedLampRow(row.Key, NamedLampList.IsLit(row.Value) ? "lit" : "off"))
            .ToList();
        // An unchanged list is left as it stands, so the rows are not rebuilt every frame.
        if (!rows.SequenceEqual(_namedLampRows))
        {
            _namedLampRows.Clear();
            _namedLampRows.AddRange(rows);
            // A bank is the part of the reference before its first '/', as "MAIN" in "MAIN/1/2".
            NamedLampBanks.ItemsSource = rows
                .GroupBy(row => row.Name.Split('/')[0])
                .Select(bank => new NamedLampBank(bank.ToList()))
                .ToList();
        }
        LampMatrixShowUnnamed.Visibility = _unnamedLampCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        return true;
    }

    /// <summary>A named lamp dragged from the list binds where it is dropped, as a grid cell does.</summary>
    private void OnNamedLampDragStarting(UIElement sender, DragStartingEventArgs args)
    {
        if ((sender as FrameworkElement)?.DataContext is not NamedLampRow row) return;
        args.Data.SetText(row.Name);
        args.Data.RequestedOperation = DataPackageOperation.Copy;
        args.AllowedOperations = DataPackageOperation.Copy;
        _designer.BeginLampDrag(row.Name, _lampMatrixBoard);
    }

    private void OnNamedLampDropCompleted(UIElement sender, DropCompletedEventArgs args) => _designer.EndLampDrag();

    /// <summary>Right-clicking a named lamp offers its reference, and its address where that differs.</summary>
    private void OnNamedLampContextRequested(UIElement sender, ContextRequestedEventArgs args)
    {
        if (sender is not FrameworkElement anchor || anchor.DataContext is not NamedLampRow row) return;
        args.Handled = true;
        var flyout = new MenuFlyout();
        var copyReference = new MenuFlyoutItem { Text = $"Copy reference '{row.Name}'" };
        copyReference.Click += (_, _) => CopyLampMatrixText(row.Name,
            $"Copied lamp reference '{row.Name}'. Paste it into the lamp picker's search box.");
        flyout.Items.Add(copyReference);
        if (_host is { } host && _lampMatrixFrame is { } frame
            && host.Platform.LampMatrixDetailFor(frame, _lampMatrixBoard, row.Name) is { } detail
            && !string.Equals(detail.Address, row.Name, StringComparison.Ordinal))
        {
            var copyAddress = new MenuFlyoutItem { Text = $"Copy address '{detail.Address}'" };
            copyAddress.Click += (_, _) => CopyLampMatrixText(detail.Address, $"Copied lamp address {detail.Address}.");
            flyout.Items.Add(copyAddress);
        }
        if (args.TryGetPosition(anchor, out var point))
            flyout.ShowAt(anchor, new Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions { Position = point });
        else
            flyout.ShowAt(anchor);
    }

    /// <summary>Puts the text on the clipboard and says so in the status line.</summary>
    private void CopyLampMatrixText(string text, string status)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
        StatusText.Text = status;
    }

    /// <summary>Whether a binding is a lamp at all: none and the chaser's unbound lamp are not.</summary>
    private static bool HasLamp(LampBinding? binding) => binding is not null && binding != LampChase.Unbound;

    /// <summary>
    /// Asks which lamp to bind: the board's named lamps, narrowed as the search is typed, or a
    /// reference typed whole (an address where the board names no lamps). The pick is resolved
    /// the way a dropped lamp is.
    /// </summary>
    private async void ShowLampPicker(LampPickerRequest request, Action<LampBinding> pick)
    {
        var named = BoardNamedLamps(request.Board);
        var search = new TextBox { PlaceholderText = "Lamp name or reference, or an address such as 0x2A.3" };
        var list = new ListView { MaxHeight = 320, SelectionMode = ListViewSelectionMode.Single };
        void Fill() => list.ItemsSource = NamedLampList.Select(named, search.Text, litOnly: false, _host?.Platform.LampOrder)
            .Select(lamp => lamp.Key).ToList();
        search.TextChanged += (_, _) => Fill();
        Fill();
        var panel = new StackPanel { Spacing = 8, MinWidth = 320 };
        panel.Children.Add(search);
        panel.Children.Add(list);
        var dialog = new ContentDialog
        {
            Title = $"Lamp for {request.Label}",
            Content = panel,
            PrimaryButtonText = "Bind",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await ShowDialogAsync(dialog) != ContentDialogResult.Primary) return;
        var reference = list.SelectedItem as string ?? search.Text;
        var binding = LampDrop.Resolve(reference, named, text => BoardBindableLamp(request.Board, text));
        if (binding is null)
        {
            StatusText.Text = $"'{reference}' is not a lamp the machine can bind.";
            return;
        }
        pick(binding);
    }

    /// <summary>
    /// Binds a lamp dropped on an inspector row in place of the lamp the row shows, as one
    /// undoable edit of the element.
    /// </summary>
    private void CommitLampBinding(EditorElement vm, LampBinding? current, LampBinding? binding)
    {
        if (binding is null || binding == current) return;
        switch (vm.Source)
        {
            case ButtonElement { Lamp: var lamp } when lamp == current:
                CommitIf<ButtonElement>(vm, s => s with { Lamp = binding });
                break;
            case LampElement { Lamp: var lamp } when lamp == current:
                CommitIf<LampElement>(vm, s => s with { Lamp = binding });
                break;
            default:
                StatusText.Text = "This row binds through its own lamp picker.";
                return;
        }
        UpdatePropertyPanel();
        StatusText.Text = $"Bound the element to {LampLabel(binding)}.";
    }
}
