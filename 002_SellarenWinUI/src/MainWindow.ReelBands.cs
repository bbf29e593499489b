using Microsoft.UI.Xaml.Controls;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Sellaren.Layout.ReelSymbols;

namespace Sellaren.WinUI;

public sealed partial class MainWindow
{
    /// <summary>A change of the reel symbol state, undone by applying the state it replaced.</summary>
    private sealed class ReelSymbolsAction(MainWindow window, ReelSymbolState before, ReelSymbolState after) : IEditAction
    {
        public void Undo() => window.ApplyReelSymbolState(after, before);

        public void Redo() => window.ApplyReelSymbolState(before, after);
    }

    /// <summary>A change to the windows of one reel, each element put back to its record before or after.</summary>
    private sealed class ReelBandAction(MainWindow window, IReadOnlyList<(EditorElement Element, LayoutElement Before, LayoutElement After)> steps)
        : IEditAction
    {
        public void Undo() => window.ApplyReelBandSources(steps.Select(step => (step.Element, step.Before)));

        public void Redo() => window.ApplyReelBandSources(steps.Select(step => (step.Element, step.After)));
    }

    /// <summary>A band cut's steps undone and redone as one: the last first on undo.</summary>
    private sealed class ReelBandCutAction(IReadOnlyList<IEditAction> actions) : IEditAction
    {
        public void Undo()
        {
            for (int i = actions.Count - 1; i >= 0; i--) actions[i].Undo();
        }

        public void Redo()
        {
            foreach (var action in actions) action.Redo();
        }
    }

    /// <summary>Whether a band picture may rebuild the reel symbol page; asked once a session.</summary>
    private bool _assetPanelRebuildConfirmed;

    /// <summary>The reels already advised about their band's stops this session.</summary>
    private readonly HashSet<(int Board, int Reel)> _bandStopsAdvised = [];

    /// <summary>Asks, the first time in a session, before the reel symbol page is rebuilt to <paramref name="action"/>.</summary>
    private async Task<bool> ConfirmAssetPanelRebuildAsync(string action)
    {
        if (_assetPanelRebuildConfirmed) return true;
        var dialog = new ContentDialog
        {
            Title = "Rebuild the reel symbol page?",
            Content = $"To {action}, the reel symbol page is built again; the pictures on it are read afresh.",
            PrimaryButtonText = "Continue",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        _assetPanelRebuildConfirmed = await ShowDialogAsync(dialog) == ContentDialogResult.Primary;
        return _assetPanelRebuildConfirmed;
    }

    /// <summary>Redraws the elements that show <paramref name="assetPath"/> when its picture changed from <paramref name="old"/>.</summary>
    private void ArtworkChanged(string assetPath, byte[]? old)
    {
        if (old is not null && _document.Assets.TryGetValue(assetPath, out var now) && now.AsSpan().SequenceEqual(old)) return;
        foreach (var vm in _editorElements.ToList())
        {
            var shows = false;
            ElementAssets.Remap(vm.Source, path =>
            {
                shows |= string.Equals(path, assetPath, StringComparison.OrdinalIgnoreCase);
                return path;
            });
            if (shows || vm.Source is ReelElement { BandImage: var band } && string.Equals(band, assetPath, StringComparison.OrdinalIgnoreCase))
                RebuildElementControl(vm);
        }
    }

    /// <summary>Says once a session, per reel, how many stops its band picture is read as: the reel's own.</summary>
    private void AdviseBandStops(string title, string fileName, (int Board, int Reel) key)
    {
        if (!_bandStopsAdvised.Add(key) || _host?.ReelBandsFor(key.Reel) is not { SymbolsPerReel: > 0 } bands) return;
        StatusText.Text += $" {fileName} is read as {bands.SymbolsPerReel} stops, {title}'s own; a band with another number of stops will not line up with its symbols.";
    }
}
