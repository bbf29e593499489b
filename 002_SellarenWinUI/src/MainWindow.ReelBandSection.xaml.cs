using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;
using Microsoft.UI;
using Windows.UI;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.ReelSymbols;
using Sellaren.WinUI.Interop;
using Sellaren.WinUI.Rendering;
namespace Sellaren.WinUI
{
    // The editor window: the whole-band section of the reel editor, and
    // picking, naming and applying the reel symbol sheet's artwork.

    public sealed partial class MainWindow : Window, ILayoutDesignerHost
    {
        /// <summary>
        /// The reels a band choice may fill: each reel once, in
        /// board-and-reel order, represented by its first element. Every
        /// element of a reel shares the reel's band, so the first element
        /// is as good a representative as any and its values carry the
        /// choice when the reel is shown.
        /// </summary>
        List<((int Board, int Reel) Key, ReelElement Shown)> ReelBandTargets()
        {
            // GroupBy keeps elements in their original order, so First is the reel's earliest
            // element in _editorElements.
            return _editorElements.Select(vm => vm.Source)
                .OfType<ReelElement>()
                .GroupBy(reel => (reel.BoardIndex, reel.ReelIndex))
                .OrderBy(group => group.Key.BoardIndex)
                .ThenBy(group => group.Key.ReelIndex)
                .Select(group => ((group.Key.BoardIndex, group.Key.ReelIndex), group.First()))
                .ToList();
        }

        /// <summary>
        /// The editor's whole-reel-band section: each reel's band picture,
        /// its drawing choice spoken out in full rather than offered as a
        /// toggle nobody can tell apart, the stop the band starts on, and
        /// opaque ink. Null when the loaded layout has no reels.
        /// </summary>
        FrameworkElement BuildReelBandSection()
        {
            var targets = ReelBandTargets();
            if (targets.Count == 0)
            {
                // Null tells the caller there is no band section to show.
                return null;
            }
            // Boards are the only thing telling reel one of this cabinet
            // from reel one of the next: every choice below has to name
            // the machine it is offering to fill.
            bool boarded = targets.Select(t => t.Key.Board).Distinct().Count() > 1;
            var stack = new StackPanel { Spacing = 8 };
            stack.Children.Add(new TextBlock
            {
                Text = "WHOLE BAND",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                CharacterSpacing = 60,
                Foreground = (Brush)Application.Current.Resources["AccentBrush"],
            });
            foreach (var (key, shown) in targets)
            {
                // Board and reel indexes are zero-based and are shown one-based.
                string title = boarded ? $"Machine {key.Board + 1}, reel {key.Reel + 1}" : $"Reel {key.Reel + 1}";
                stack.Children.Add(BuildReelBandRow(key, title, shown));
            }
            return stack;
        }

        /// <summary>
        /// One reel's row of the band section: the file it takes its band
        /// from, whether it draws with the band or with the symbols, the
        /// stop the band starts on, and the opaque-ink switch where the
        /// reel dims unlit rows at all. The shown element carries the
        /// values; a commit changes every element of the reel.
        /// </summary>
        FrameworkElement BuildReelBandRow((int Board, int Reel) key, string title, ReelElement shown)
        {
            bool hasBand = shown.BandImage is not null;
            var who = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            who.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
            who.Children.Add(new TextBlock
            {
                Text = hasBand ? Path.GetFileName(shown.BandImage) : "No band picture stored",
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            });
            // The group name is unique per board and reel, so checking one reel's choice never
            // unchecks another reel's.
            string group = $"reel-artwork-{key.Board}-{key.Reel}";
            var symbols = new RadioButton
            {
                Content = "Symbols", GroupName = group,
                IsChecked = shown.Artwork != ReelArtwork.Band || !hasBand,
                MinWidth = 0,
            };
            var band = new RadioButton
            {
                Content = "Band", GroupName = group, IsEnabled = hasBand,
                IsChecked = shown.Artwork == ReelArtwork.Band && hasBand,
                MinWidth = 0,
            };
            // Checked fires only when a button becomes checked. IsChecked was set in the
            // initializers above, before these handlers were attached, so building the row never
            // commits anything.
            symbols.Checked += (_, _) => CommitReelBand(key, reel => reel with { Artwork = ReelArtwork.Symbols },
                $"{title} now draws with its symbols. The band picture is still stored.");
            band.Checked += (_, _) => CommitReelBand(key, reel => reel with { Artwork = ReelArtwork.Band },
                $"{title} now draws with its band picture.");
            var choice = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            choice.Children.Add(new TextBlock { Text = "Draw with:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            choice.Children.Add(symbols);
            choice.Children.Add(band);
            var browse = new Button { Content = hasBand ? "Change band..." : "Load band..." };
            ToolTipService.SetToolTip(browse, "Pick one picture of this reel's whole band, top stop at the top. It is stored as it is and wrapped round the reel, and the reel switches to drawing with it.");
            browse.Click += async (_, _) => await LoadReelBandAsync(key, title);
            var remove = new Button { Content = "Remove", IsEnabled = hasBand };
            ToolTipService.SetToolTip(remove, "Take the band picture out of this reel and draw it with its symbols again.");
            remove.Click += (_, _) => CommitReelBand(key,
                reel => reel with { BandImage = null, Artwork = ReelArtwork.Symbols },
                $"{title}'s band picture removed; it draws with its symbols.");
            var start = new NumberBox
            {
                Value = shown.BandStart, Minimum = 0, Maximum = 47,
                SmallChange = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                IsEnabled = hasBand, Width = 96, VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTipService.SetToolTip(start, "Band start: which stop the top of the picture is, 0 for the stop on the win line at home. Use it when the scan begins somewhere other than that stop; it turns the picture only.");
            start.ValueChanged += (_, e) =>
            {
                // A cleared box reports NaN, which has no meaningful int value, so it commits
                // nothing. A value equal to the one the row was built with also commits nothing,
                // so no empty undo step is pushed.
                if (double.IsNaN(e.NewValue) || (int)e.NewValue == shown.BandStart)
                {
                    return;
                }
                int wanted = (int)e.NewValue;
                // The commit is queued to run after this handler returns, not inside the
                // NumberBox's own change notification. The value is copied into wanted first, so
                // the queued edit does not read the event args later.
                DispatcherQueue.TryEnqueue(() => CommitReelBand(key, reel => reel with
                {
                    BandStart = wanted,
                }, $"{title}'s band picture now begins on stop {wanted + 1}."));
            };
            var opaque = new CheckBox
            {
                Content = "Opaque", IsChecked = shown.OpaqueBand, IsEnabled = hasBand,
                MinWidth = 0, VerticalAlignment = VerticalAlignment.Center,
                Visibility = shown.UnlitDim is null ? Visibility.Collapsed : Visibility.Visible,
            };
            ToolTipService.SetToolTip(opaque, "Opaque band: the band's solid colour (the colour of its bottom-right corner) is printed ink that stops the lamp light, so it stays as dark as an unlit row and a lit row lights only the symbols.");
            opaque.Checked += (_, _) => CommitReelBand(key, reel => reel with { OpaqueBand = true },
                $"{title}'s band is opaque: its lamps light only the symbols.");
            opaque.Unchecked += (_, _) => CommitReelBand(key, reel => reel with { OpaqueBand = false },
                $"{title}'s band is no longer opaque: its lamps light the whole band.");
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            buttons.Children.Add(choice);
            buttons.Children.Add(opaque);
            buttons.Children.Add(start);
            buttons.Children.Add(browse);
            buttons.Children.Add(remove);
            buttons.Children.Add(BuildCutBandButton(key, title, hasBand));
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(who, 0);
            Grid.SetColumn(buttons, 1);
            row.Children.Add(who);
            row.Children.Add(buttons);
            return new Border
            {
                Background = (Brush)Application.Current.Resources["PanelBackgroundBrush"],
                BorderBrush = (Brush)Application.Current.Resources["PanelBorderBrush"],
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12), Child = row,
            };
        }

        /// <summary>
        /// Loads one file as a reel's <see cref="ReelElement.BandImage"/>:
        /// confirm once, save it beside the layout, point the reel at it
        /// and switch the reel to drawing with it, and advise once about
        /// stops in the band that are the reel's own. One undo step.
        /// </summary>
        async Task LoadReelBandAsync((int Board, int Reel) key, string title)
        {
            if (!await ConfirmAssetPanelRebuildAsync("show a new band picture"))
            {
                return;
            }
            string picked = await PickArtworkFileAsync();
            if (picked is null)
            {
                return;
            }
            string fileName = Path.GetFileName(picked);
            string dot = Path.GetExtension(fileName);
            // Kept extensions are matched case-sensitively. Anything else gains ".png": "band.gif"
            // becomes "assets/band.gif.png", and "band.PNG" becomes "assets/band.PNG.png".
            string assetPath = (dot is ".png" or ".jpg" or ".jpeg" or ".bmp") ? "assets/" + fileName : "assets/" + fileName + ".png";
            try
            {
                // The previous entry is captured before LoadArtworkFile replaces it, so
                // ArtworkChanged receives both the old and the new asset.
                var old = _document.Assets.TryGetValue(assetPath, out var existing) ? existing : null;
                _document.LoadArtworkFile(picked);
                ArtworkChanged(assetPath, old);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // A failed load returns before CommitReelBand, so the reel is never pointed at a
                // file that did not load.
                StatusText.Text = "Could not load " + fileName + ": " + exception.Message;
                return;
            }
            CommitReelBand(key, reel => reel with { BandImage = assetPath, Artwork = ReelArtwork.Band },
                $"{title} now draws with its band picture ({assetPath}).");
            AdviseBandStops(title, fileName, key);
        }

        /// <summary>
        /// Applies one change to every element of a reel as one undo step;
        /// elements the change leaves equal are not part of it.
        /// </summary>
        void CommitReelBand((int Board, int Reel) key, Func<ReelElement, ReelElement> change, string done)
        {
            var changes = new List<(EditorElement Element, LayoutElement Before, LayoutElement After)>();
            foreach (var vm in _editorElements)
            {
                if (vm.Source is ReelElement reel && reel.BoardIndex == key.Board && reel.ReelIndex == key.Reel)
                {
                    var next = change(reel);
                    // Record equality: a reel the change leaves member-for-member equal is left
                    // out of the undo step.
                    if (next != reel)
                    {
                        changes.Add((vm, reel, next));
                    }
                }
            }
            // If no element changed, no undo step is pushed and the status line keeps its old
            // text.
            if (changes.Count == 0)
            {
                return;
            }
            var action = new ReelBandAction(this, changes);
            // The action applies itself, so the first application and every later redo run the
            // same code.
            action.Redo();
            PushAction(action);
            StatusText.Text = done;
        }

        void ApplyReelBandSources(IEnumerable<(EditorElement Element, LayoutElement Source)> sources)
        {
            foreach (var (element, source) in sources)
            {
                element.Source = source;
                RebuildElementControl(element);
            }
            // The symbol window is refreshed once, queued after every element control has been
            // rebuilt.
            DispatcherQueue.TryEnqueue(RefreshReelSymbolWindow);
        }

        void RefreshPrizeCards()
        {
            foreach (var vm in _editorElements)
            {
                if (vm.Source is PrizeCardElement)
                {
                    RebuildElementControl(vm);
                }
            }
        }

        /// <summary>
        /// Rebuilds the reel symbol window's page from the current symbol
        /// state, when that window is open.
        /// </summary>
        void RefreshReelSymbolWindow()
        {
            if (_reelSymbolWindow is null)
            {
                return;
            }
            var catalogue = BoardSets.ReelSymbols(_workingManifest.Board);
            // A board with no symbol catalogue gets a page built from no groups.
            IReadOnlyList<ReelSymbolGroup> groups = catalogue?.Groups(CurrentReelSymbolState()) ?? Array.Empty<ReelSymbolGroup>();
            _reelSymbolWindow.Content = BuildReelSymbolPage(catalogue, groups);
        }

        /// <summary>
        /// Picks one artwork file for the reel symbol sheet and adds it to
        /// the document's assets.
        /// </summary>
        async Task<string> PickSymbolArtworkAsync()
        {
            var picked = await PickArtworkFileAsync();
            if (picked is null)
            {
                return null;
            }

            var fileName = Path.GetFileName(picked);
            try
            {
                // An import failure is reported and returns null, the same result as cancelling
                // the picker.
                return _document.AddAsset(await File.ReadAllBytesAsync(picked), fileName);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                StatusText.Text = "Could not import " + fileName + ": " + exception.Message;
                return null;
            }
        }

        /// <summary>
        /// Gives the commit one home: it builds the next state from the
        /// current one, refuses an edit the core rejects or one that
        /// changes nothing, and puts that refusal somewhere a person can
        /// read it. The rest is applied and recorded as one undo step.
        /// </summary>
        bool CommitReelSymbols(Func<ReelSymbolState, ReelSymbolState> edit, string done)
        {
            var before = CurrentReelSymbolState();
            ReelSymbolState after;
            try
            {
                after = edit(before);
            }
            catch (InvalidOperationException exception)
            {
                StatusText.Text = "That symbol could not be changed: " + exception.Message;
                return false;
            }
            // Only the same instance counts as "nothing changed". An edit that returns an equal
            // but new state is applied and recorded as a change.
            if (ReferenceEquals(before, after))
            {
                StatusText.Text = "That symbol artwork is unchanged.";
                return false;
            }
            ApplyReelSymbolState(before, after);
            PushAction(new ReelSymbolsAction(this, before, after));
            StatusText.Text = done;
            return true;
        }

        /// <summary>
        /// Publishes one symbol state through the editor's normal state owners:
        /// the manifest's reel theme and extension data, the profile, the
        /// emulator, and the reels, prize cards and symbol window on show.
        /// </summary>
        void ApplyReelSymbolState(ReelSymbolState from, ReelSymbolState to)
        {
            // This starts from a copy of the working theme, so states that appear in neither from
            // nor to are kept as they are.
            var reelTheme = new Dictionary<int, string>(_workingManifest.ReelTheme);
            // The union visits states that were added as well as states that were removed. A
            // removal reaches SetReelTheme with a null path.
            foreach (int state in from.Manifest.ReelTheme.Keys.Union(to.Manifest.ReelTheme.Keys))
            {
                from.Manifest.ReelTheme.TryGetValue(state, out var oldPath);
                to.Manifest.ReelTheme.TryGetValue(state, out var newPath);
                if (!string.Equals(oldPath, newPath, StringComparison.Ordinal))
                {
                    _document.SetReelTheme(state, newPath);
                    // A state that just lost its picture leaves the theme.
                    if (newPath is null)
                    {
                        reelTheme.Remove(state);
                    }
                    else
                    {
                        reelTheme[state] = newPath;
                    }
                }
            }

            // Only an extension that moved gets written, by its own key:
            // swapping the whole bag would re-serialise every key another
            // build wrote beside ours.
            var oldExtension = from.Manifest.ExtensionData
                               ?? new Dictionary<string, JsonElement>();
            var newExtension = to.Manifest.ExtensionData
                               ?? new Dictionary<string, JsonElement>();
            var extension = _workingManifest.ExtensionData != null
                ? new Dictionary<string, JsonElement>(_workingManifest.ExtensionData, StringComparer.Ordinal)
                : new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var key in oldExtension.Keys.Union(newExtension.Keys))
            {
                var hadIt = oldExtension.TryGetValue(key, out var oldValue);
                var hasIt = newExtension.TryGetValue(key, out var newValue);
                // Values are compared by raw JSON text. The same value written with different
                // spacing or key order counts as moved and is rewritten.
                if (hadIt != hasIt || (hasIt && oldValue.GetRawText() != newValue.GetRawText()))
                {
                    if (hasIt)
                    {
                        extension[key] = newValue;
                    }
                    else
                    {
                        extension.Remove(key);
                    }
                }
            }
            // An empty bag is stored as null rather than as an empty dictionary.
            var extensionData = extension.Count > 0 ? extension : null;
            _workingManifest = _workingManifest with { ReelTheme = reelTheme, ExtensionData = extensionData };
            _baselineManifest = _baselineManifest with { ReelTheme = reelTheme, ExtensionData = extensionData };
            // The profile is only touched when its text actually differs. The host gets both
            // versions.
            if (!string.Equals(from.ProfileJson, to.ProfileJson, StringComparison.Ordinal))
            {
                _document.ProfileJson = to.ProfileJson;
                _host?.AdoptEditedProfile(from.ProfileJson, to.ProfileJson);
            }
            MarkDirty();
            RefreshReels();
            RefreshPrizeCards();
            RefreshReelSymbolWindow();
        }

        Task<string> PickArtworkFileAsync()
        {
            // The dialog is owned by the symbol window when it is open, otherwise by the main
            // window.
            return Task.FromResult(FileDialog.PickSingleFile(_reelSymbolWindow?.Handle ?? _hwnd,
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                new[] { ("Pictures", "*.png;*.jpg;*.jpeg;*.bmp") }, "Pick a picture"));
        }

        BitmapImage ReelSymbolImage(IReelSymbolCatalogue catalogue, ReelSymbolRow symbol)
        {
            string path = catalogue.ReplacementPath(CurrentReelSymbolState(), symbol) ?? BuiltInSymbolAsset(symbol.Asset);
            // There is no image unless the path is a known asset and its file exists in the
            // working directory.
            if (path is null || !_document.Assets.ContainsKey(path))
            {
                return null;
            }
            // Asset keys use '/'; they are converted to the platform separator for the file path.
            var stored = Path.Combine(_document.WorkingDirectory, path.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(stored))
            {
                return null;
            }
            // The image is decoded at a fixed small width, so large artwork is not held in memory
            // at full size.
            return new BitmapImage { DecodePixelWidth = 116, UriSource = new Uri(stored) };
        }

        /// <summary>
        /// Resolves a symbol-state artwork name to the path the cabinet
        /// already carries, if any: a set picture may name its art just
        /// <c>fruit1.png</c> when the file ships under <c>assets/</c>.
        /// </summary>
        string BuiltInSymbolAsset(string asset)
        {
            if (string.IsNullOrEmpty(asset))
            {
                return null;
            }
            // The match is case-insensitive and only covers keys under "assets/". If several keys
            // share the file name, the first one in the dictionary's enumeration order wins.
            foreach (var key in _document.Assets.Keys)
            {
                if (key.StartsWith("assets/", StringComparison.OrdinalIgnoreCase) && string.Equals(Path.GetFileName(key), asset, StringComparison.OrdinalIgnoreCase))
                {
                    return key;
                }
            }
            return null;
        }

        string ReelSymbolAssignment(IReelSymbolCatalogue catalogue, ReelSymbolRow symbol)
        {
            string path = catalogue.ReplacementPath(CurrentReelSymbolState(), symbol);
            // A replacement shows its file name, a built-in asset shows "Built in:", and anything
            // else shows "No picture set".
            return path is null ? symbol.Asset.Length > 0 ? "Built in: " + symbol.Asset : "No picture set" : Path.GetFileName(path);
        }

        /// <summary>
        /// Display-only spelling of a symbol tag: the profile layer keeps
        /// the camelCase tag as the canonical wire name, but a designer is
        /// reading "Bar blank", not "barBlank".
        /// </summary>
        static string DisplaySymbolName(string name)
        {
            var spaced = new StringBuilder(name.Length + 4);
            foreach (char c in name)
            {
                // A capital after a lowercase letter becomes a space plus its lowercase:
                // "barBlank" becomes "bar blank". The first character is never changed. Capitals
                // after a capital stay, so "ABC" stays "ABC". Because the inserted letter is
                // lowered, "fruitXL" becomes "fruit x l".
                if (char.IsUpper(c) && spaced.Length > 0 && !char.IsUpper(spaced[^1]) && spaced[^1] != ' ')
                {
                    spaced.Append(' ');
                    spaced.Append(char.ToLowerInvariant(c));
                }
                else
                {
                    spaced.Append(c);
                }
            }
            return spaced.ToString();
        }
    }
}
