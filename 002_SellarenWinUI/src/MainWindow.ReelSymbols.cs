using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.ReelSymbols;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;
using Ellipse = Microsoft.UI.Xaml.Shapes.Ellipse;
using Path = System.IO.Path;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using StackPanel = Microsoft.UI.Xaml.Controls.StackPanel;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using Line = Microsoft.UI.Xaml.Shapes.Line;
using CanvasClip = Microsoft.UI.Xaml.Media.RectangleGeometry;

namespace Sellaren.WinUI;

// Cutting a reel's band into the symbols its windows draw, and the reel strips the
// picker shows.
//
// Indices in the picker are one-based where they are shown: a reel is labelled with
// its index plus one.
partial class MainWindow
{
  // The file filters a program picker offers: every kind of game ROM together first,
  // then each kind on its own, then every file.
  static (string, string)[] ProgramPickerFilters()
  {
    // A pattern offered by both lists keeps its first entry, ignoring case, so program filters win
    // over image filters.
    List<(string, string)> kinds = ProgramLayouts.AllProgramFilters()
      .Concat(ProgramLayouts.AllImageFilters())
      .DistinctBy(filter => filter.Item2, StringComparer.OrdinalIgnoreCase)
      .ToList();

    List<(string, string)> filters =
    [
      ("Game ROM (all kinds)", string.Join(";", kinds.Select(filter => filter.Item2).Distinct()))
    ];

    filters.AddRange(kinds);
    filters.Add(("All files", "*.*"));

    return filters.ToArray();
  }

  // Runs the work on the window's thread, from whichever thread asks.
  Task<T> OnUiThreadAsync<T>(Func<Task<T>> work)
  {
    if (DispatcherQueue.HasThreadAccess)
      return work();

    // RunContinuationsAsynchronously keeps awaiters from resuming inline inside SetResult on the
    // window's thread, where they would run before the queued callback returns.
    TaskCompletionSource<T> done = new(TaskCreationOptions.RunContinuationsAsynchronously);

    if (!DispatcherQueue.TryEnqueue(async () =>
        {
          try
          {
            done.SetResult(await work());
          }
          catch (Exception error)
          {
            done.SetException(error);
          }
        }))
    {
      // TryEnqueue fails once the queue is shutting down. Faulting the task here means callers
      // fail instead of waiting forever.
      done.SetException(new InvalidOperationException("The window is closing."));
    }

    return done.Task;
  }

  // Builds a starter layout from a program, asking for each file the program needs
  // and cannot find, until the build succeeds or a file is not located.
  async Task<T?> BuildStarterLocatingAsync<T>(string programPath, Func<ProgramLayoutContext, T> build)
    where T : struct
  {
    Dictionary<string, string> located = new(StringComparer.OrdinalIgnoreCase);

    while (true)
    {
      // The context is rebuilt on every pass, so each attempt sees every file located so far.
      ProgramLayoutContext context = ProgramContext(programPath, located, true);

      try
      {
        T built = await Task.Run(() => build(context));

        // Located files are remembered only after a build succeeds, never for an attempt that was
        // given up.
        LocatedProgramFiles.Remember(programPath, located, null);

        return built;
      }
      catch (ProgramFileMissingException missing) when (!located.ContainsKey(missing.FileName))
      {
        string? path = await LocateMissingProgramFileAsync(missing);

        if (path is null)
        {
          StatusText.Text = $"{missing.FileName} was not located, so " +
                            $"{Path.GetFileName(programPath)} was not opened.";
          return null;
        }

        located[missing.FileName] = path;
      }
    }
  }

  void OnMenuFileDuplicateWithRom(object sender, RoutedEventArgs e)
  {
    // The command is started and not awaited, so the click handler returns at once.
    _ = DuplicateWithRomAsync();
  }

  // The duplicate command is only offered where the board's program layouts can be
  // rebound to another program.
  void UpdateProgramMenuState()
  {
    IProgramLayouts? layouts = ProgramLayouts.For(_document.Manifest.Board);

    // A board with no program layouts, or layouts that cannot rebind, hides the command.
    MenuFileDuplicateWithRom.Visibility = layouts is { RebindsPrograms: true }
      ? Visibility.Visible
      : Visibility.Collapsed;
  }

  // The name with every character a file name cannot hold replaced by a dash.
  static string SafeFileName(string name)
  {
    string safe = new(name.Select(character =>
      Path.GetInvalidFileNameChars().Contains(character) ? '-' : character).ToArray());

    // A name that is blank or only whitespace falls back to "Layout". Trimming comes after
    // replacement, so "a/b " gives "a-b".
    return string.IsNullOrWhiteSpace(safe) ? "Layout" : safe.Trim();
  }

  Button BuildCutBandButton((int Board, int Reel) key, string title, bool stored)
  {
    Button button = new() { Content = "Cut into symbols..." };

    ToolTipService.SetToolTip(button,
      "Cut the band picture into one picture per stop and fit them to the reel's " +
      "symbols. The reel then draws with its symbols; the band picture stays stored.");

    button.IsEnabled = stored;

    button.Click += async (_, _) => await PrepareReelSymbolsAsync(key, title);

    return button;
  }

  // Cut the band through the catalogue, as one step that undoes and redoes together.
  void CutWithCatalogue(IReelSymbolCatalogue catalogue, ReelSymbolGroup group,
                        (int Board, int Reel) key, ReelBandCutRequest request, string title)
  {
    ReelSymbolState current = CurrentReelSymbolState();

    ReelSymbolState cut = catalogue.CutBand(current, group, key.Reel, request);

    // A cut that found nothing to take: every symbol already has a picture, or the
    // band has nothing to cut from. Saying so is better than saying Done.
    if (ReferenceEquals(cut, current))
    {
      StatusText.Text = "Nothing was cut: every symbol already has a picture.";
      return;
    }

    // The state is applied before the action is pushed, so the pushed action's Redo matches what
    // is already shown.
    ApplyReelSymbolState(current, cut);

    List<IEditAction> actions = [new ReelSymbolsAction(this, current, cut)];

    // Cutting also takes the artwork off the reel's windows, so they draw their
    // symbols instead of the band picture. The step undoes and redoes with the cut.
    // It is only added when a window actually carried one.
    List<(EditorElement Element, LayoutElement Before, LayoutElement After)> offSteps =
      BandOffSteps(key, window => window with { Artwork = ReelArtwork.None });

    if (offSteps is { Count: > 0 })
    {
      ReelBandAction offStep = new(this, offSteps);

      // Redo applies the window change now. The step is only pushed afterwards.
      offStep.Redo();

      actions.Add(offStep);
    }

    // A lone symbol step is pushed as it is. Otherwise both steps are wrapped so one undo reverts
    // them together.
    PushAction(actions.Count == 1 ? actions[0] : new ReelBandCutAction(actions));

    StatusText.Text = $"{title}'s band picture was cut into symbol pictures. " +
                      "Ctrl+Z puts it back. Save the layout to keep it.";
  }

  // The windows that will now draw their symbols instead of the band picture,
  // each with the window as it stands and as it will stand.
  List<(EditorElement Element, LayoutElement Before, LayoutElement After)> BandOffSteps(
    (int Board, int Reel) key, Func<ReelElement, ReelElement> change)
  {
    List<(EditorElement, LayoutElement, LayoutElement)> steps = [];

    foreach (EditorElement vm in _editorElements)
    {
      if (vm.Source is not ReelElement reel ||
          reel.BoardIndex != key.Board ||
          reel.ReelIndex != key.Reel)
      {
        continue;
      }

      ReelElement changed = change(reel);

      // Windows the change leaves equal are skipped, so no empty undo step is recorded.
      if (changed != reel)
        steps.Add((vm, reel, changed));
    }

    return steps;
  }

  // Cut the band directly on the reel's windows, against the bands the emulator
  // reports for the reel.
  void CutOnWindows((int Board, int Reel) key, ReelBandCutRequest request, string title)
  {
    List<EditorElement>  members = _editorElements.Where(vm => vm.Source is ReelElement reel &&
      reel.BoardIndex == key.Board && reel.ReelIndex == key.Reel).ToList();
    List<ReelElement> windows = members.Select(vm => (ReelElement)vm.Source).ToList();

    (IReadOnlyList<ReelElement> Windows, int Cut) result = ReelWindowBandCut.Cut(windows,
      _host!.ReelBandsFor(key.Reel), key.Reel, _workingManifest!.ReelTheme, request);

    IReadOnlyList<ReelElement> cuts = result.Windows;
    int           cut  = result.Cut;

    if (cut == 0)
    {
      StatusText.Text = "Nothing was cut: every symbol already has a picture.";
      return;
    }

    List<(EditorElement Element, LayoutElement Before, LayoutElement After)> steps = [];

    // This relies on the cut returning one window per member, in the same order as members.
    for (int index = 0; index < members.Count; index++)
      steps.Add((members[index], windows[index], cuts[index]));

    ReelBandAction action = new(this, steps);

    // The change is applied here and then pushed, so undo reverts exactly what was applied.
    action.Redo();

    PushAction(action);

    StatusText.Text = $"{title}'s band picture was cut into {cut} symbol pictures. " +
                      "Ctrl+Z puts it back. Save the layout to keep it.";
  }

  // The reels section: a heading, a note, and a card per reel strip the catalogue
  // offers. Nothing when it offers none.
  FrameworkElement? BuildReelStripSection(IReelSymbolCatalogue catalogue, ReelSymbolGroup group)
  {
    IReadOnlyList<ReelStripCard> cards = catalogue.Strips(CurrentReelSymbolState(), group);

    if (cards.Count == 0)
      return null;

    StackPanel panel = new() { Spacing = 8 };

    panel.Children.Add(new TextBlock
    {
      Text       = "REELS",
      FontSize   = 13,
      FontWeight = FontWeights.SemiBold,
      CharacterSpacing = 60,
      Foreground = (Brush)Application.Current.Resources["AccentBrush"]
    });

    panel.Children.Add(new TextBlock
    {
      Text = "Where the machine's band could not be read, or reads coarser than " +
             "the glass prints, enter what is printed slot by slot. The band you " +
             "enter is kept in this layout and is only what the glass draws: the " +
             "machine still pays on its own band.",
      TextWrapping = TextWrapping.Wrap,
      Foreground   = (Brush)Application.Current.Resources["TextSecondaryBrush"]
    });

    foreach (ReelStripCard card in cards)
      panel.Children.Add(BuildReelStripCard(catalogue, group, card));

    return panel;
  }

  // The reel's strip and its entry boxes, open when its button was asked. Closed it is
  // a summary line and a button.
  FrameworkElement BuildReelStripCard(IReelSymbolCatalogue catalogue, ReelSymbolGroup group, ReelStripCard card)
  {
    (string GroupId, int Reel)? open = _openReelStrip;
    // shut is true when this card is the strip that is open, and false otherwise.
    bool                        shut = open is { } key && key.GroupId == group.Id && key.Reel == card.Reel;

    StackPanel inner = new() { Spacing = 6 };

    string where = card.Origin switch
    {
      ReelStripOrigin.Detected  => $"Detected from the machine, {card.Slots.Count} symbols.",
      ReelStripOrigin.HandEntered   => $"Entered by hand, {card.Slots.Count} symbols.",
      _                         => "Not detected: the machine's band could not be read."
    };

    StackPanel summary = new() { Spacing = 2 };

    summary.Children.Add(new TextBlock
    {
      Text       = $"Reel {card.Reel + 1}",
      FontWeight = FontWeights.SemiBold
    });

    summary.Children.Add(new TextBlock
    {
      Text = where,
      Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"]
    });

    if (card.Slots.Count > 0)
    {
      summary.Children.Add(new TextBlock
      {
        Text       = string.Join("  ", card.Slots),
        TextWrapping = TextWrapping.Wrap,
        Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"]
      });
    }

    Button edit = new()
    {
      Content = shut
        ? "Close"
        : card.Origin == ReelStripOrigin.NotDetected ? "Enter strip..." : "Edit strip...",
      VerticalAlignment = VerticalAlignment.Top
    };

    edit.Click += (_, _) =>
    {
      if (shut)
      {
        _openReelStrip = null;

        // The rebuild is queued rather than run inline, so the panel holding this button is
        // replaced only after the click handler returns.
        DispatcherQueue.TryEnqueue(RefreshReelSymbolWindow);

        return;
      }

      _openReelStrip = (group.Id, card.Reel);

      // A strip with no slots yet starts as a strip of blanks on the reel's own
      // length, so there are boxes to fill in.
      if (card.Slots.Count == 0)
      {
        // EditReelStrip is given the message. This branch returns without queuing its own refresh.
        EditReelStrip(catalogue, group, card.Reel, new ReelStripChange.Start(),
          $"Reel {card.Reel + 1} now has a strip of {card.MachineStops} blanks to fill in.");

        return;
      }

      DispatcherQueue.TryEnqueue(RefreshReelSymbolWindow);
    };

    Grid head = new() { ColumnSpacing = 12 };

    // The summary takes the spare width; the button keeps its natural width.
    head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

    Grid.SetColumn(summary, 0);
    Grid.SetColumn(edit,    1);

    head.Children.Add(summary);
    head.Children.Add(edit);

    inner.Children.Add(head);

    // This warns when the strip's slot count differs from the machine's stop count, for example 20
    // slots against 22 stops.
    if (card.LengthDisagrees)
    {
      inner.Children.Add(new InfoBar
      {
        IsOpen   = true,
        IsClosable = false,
        Severity = InfoBarSeverity.Warning,
        Title    = "Strip length",
        Message  = $"The machine's reel has {card.MachineStops} stops. A strip of " +
                   $"{card.Slots.Count} is drawn stretched round the drum, so the " +
                   "symbol on the win line may not be the one the machine is paying on."
      });
    }

    // The entry panel under the strip's own heading, while the card is open and the
    // strip has slots.
    if (shut && card.Slots.Count > 0)
    {
      inner.Children.Add(BuildReelStripEditor(catalogue, group, card));
    }

    return new Border
    {
      Background   = (Brush)Application.Current.Resources["PanelBackgroundBrush"],
      BorderBrush  = (Brush)Application.Current.Resources["PanelBorderBrush"],
      BorderThickness = new Thickness(1),
      CornerRadius = new CornerRadius(8),
      Padding      = new Thickness(12),
      Child        = inner
    };
  }
}
