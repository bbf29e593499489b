/*
 * Fills the library detail panel for one card by clearing LibraryDetail and rebuilding it from the
 * card's resolved fields. It shows the title, availability, facts, the ROM-match judgement, action
 * buttons, a link to similar machines and one block per version. Editing works through
 * _libraryEditing: "Is this wrong?" stores the field and redraws the whole panel, and the redraw
 * shows a text box for that field. Save or Enter clears the field and passes the text to
 * _library.SetEdit, while Cancel clears it and redraws. Controls that change the library are
 * disabled when _library is null or read-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LibraryCard = Sellaren.Layout.Library.LibraryCard;
using LibraryEditField = Sellaren.Layout.Library.LibraryEditField;
using LibraryEntry = Sellaren.Layout.Library.LibraryEntry;
using LibraryFieldSource = Sellaren.Layout.Library.LibraryFieldSource;
using LibraryPlayStatus = Sellaren.Layout.Library.LibraryPlayStatus;
using LibraryPlayability = Sellaren.Layout.Library.LibraryPlayability;
using LibraryText = Sellaren.WinUI.Library.LibraryText;
using LibraryVersion = Sellaren.Layout.Library.LibraryVersion;
using ResolvedFields = Sellaren.Layout.Library.ResolvedFields;
using FieldConfidence = Sellaren.Layout.Library.FieldConfidence;
using DatMatch = Sellaren.Layout.Library.Catalogue.DatMatch;
using DatVerdict = Sellaren.Layout.Library.Catalogue.DatVerdict;
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.Win32;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Point = Windows.Foundation.Point;
using Rect = Windows.Graphics.RectInt32;
using Sellaren.Layout;
using Sellaren.Layout.Library.Query;
using Sellaren.WinUI.Library;
using Sellaren.WinUI.Migration;
using LegacyApp = Sellaren.WinUI.Migration.LegacyApp;
using LegacyLayoutFolders = Sellaren.WinUI.Migration.LegacyLayoutFolders;
using static Sellaren.WinUI.Library.LibraryText;

namespace Sellaren.WinUI;

public sealed partial class MainWindow : Window, ILayoutDesignerHost
{
    // Everything we think about one thing, in a panel.
    private void ShowLibraryDetail(LibraryCard card)
    {
        // The default layout is the one the Open and Show in folder buttons act on, and its cloud
        // size is the one reported. Favourite, by contrast, applies to every layout on the card.
        LibraryEntry entry = card.Default;
        ResolvedFields f = card.Fields;
        // False both when there is no library and when it is read-only. Only the buttons that
        // write to the library check this; Open and Show in folder do not.
        bool writable = _library is { IsReadOnly: false };
        // Each call rebuilds the panel from scratch, and entering or leaving edit mode calls this
        // method again. Without the clear, the controls would pile up.
        LibraryDetail.Children.Clear();

        var title = new TextBlock
        {
            Text = card.Title,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        };
        // The title is wrapped in a mark, with a tooltip explaining the source, only when its
        // confidence counts as marked.
        LibraryDetail.Children.Add(ResolvedFields.IsMarked(f.TitleConfidence) ? Marked(title, MarkTip(f.TitleSource, f)) : title);

        // Builds one sentence from whether a board exists and the play-check result. For example,
        // Opens true, PlayStatus Boots and InCloud true gives "Boots in SELLAREN, but the
        // play-check saw no game. Its files are in the cloud (size)."
        string availability = !card.Opens
            ? $"Catalogued only: no board for {TechText(card)} in SELLAREN yet"
            : card.PlayStatus switch
            {
                LibraryPlayStatus.Plays => "Plays in SELLAREN (play-check: a coin credited and Start turned the reels)",
                LibraryPlayStatus.Boots => "Boots in SELLAREN, but the play-check saw no game",
                LibraryPlayStatus.NoBoot => "Opens in SELLAREN, but the play-check found it does not boot",
                _ => "Opens in SELLAREN; not play-checked yet",
            };
        LibraryDetail.Children.Add(
            Caption(
                availability
                    + (card.InCloud ? $". Its files are in the cloud ({SizeText(entry.CloudBytes)})" : string.Empty)
                    + "."));
        // The versions chip is added only when it has text.
        string chip = VersionsChip(card);
        if (!string.IsNullOrEmpty(chip))
        {
            LibraryDetail.Children.Add(Caption(chip));
        }

        // The title already heads the panel, so only a user correction (source Wrong) is passed
        // in. AddEditableFact shows that correction as a "(your correction)" line.
        AddEditableFact(card, LibraryEditField.Title, "Title", f.TitleSource == LibraryFieldSource.Wrong ? f.Title : null, f.TitleConfidence, f.TitleSource, writable, showValue: false);
        AddEditableFact(card, LibraryEditField.Maker, "Maker", f.Maker, f.MakerConfidence, f.MakerSource, writable, showValue: true);
        // "Filed under" appears only when a value exists and the maker came from some source.
        if (f.FiledUnder is { } under && f.MakerSource != LibraryFieldSource.None)
        {
            AddFact("Filed under", under);
        }

        AddFact("Catalogue name", f.CatalogueName);
        AddMatchFacts(card, f, writable);
        AddFact("Board", TechText(card));
        // The jackpot is passed with confidence Known instead of a resolved confidence. Its text
        // joins the distinct labels across versions.
        AddEditableFact(card, LibraryEditField.Jackpot, "Jackpot", JackpotsText(card), FieldConfidence.Known, f.JackpotSource, writable, showValue: true);
        AddFact("Stake", card.StakePence is { } stake ? StakeText(stake) : null);

        // Joins only the flags that are set. Both set gives "DX, Classic"; neither gives an empty
        // string.
        AddFact("Type", string.Join(", ", new[] { card.IsDx ? "DX" : null, card.IsClassic ? "Classic" : null }.OfType<string>()));
        AddEditableFact(card, LibraryEditField.Club, "Club", f.IsClub ? "Yes" : "No", f.ClubConfidence, f.ClubSource, writable, showValue: true);
        // Takes the first non-null credit in the order of the card's layouts.
        AddFact("Credit", card.Layouts.Select(e => e.Credit).FirstOrDefault(c => c != null));
        string observedTime = card.SecondsPlayed > 0 ? $", {LibraryText.PlayTime(card.SecondsPlayed)}" : string.Empty;
        // Reads "Not yet in SELLAREN" only when both counters are zero. For example, 3 opens and
        // 90 seconds gives "3 in SELLAREN, (play time of 90 s), last (date)".
        AddFact(
            "Played",
            card.TimesOpened == 0 && card.SecondsPlayed == 0
                ? "Not yet in SELLAREN"
                : $"{card.TimesOpened:N0} in SELLAREN{observedTime}, last {LocalDate(card.LastOpenedUtc)}");
        // The MFME count gets an empty label so that it reads as a continuation of the Played
        // fact.
        if (card.MfmePlayed is { } mfmeTimes)
        {
            string place = LegacyLayoutFolders.Label(LegacyApp.Mfme);
            string saved = card.MfmeSavedUtc is null ? string.Empty : $", last saved {LocalDate(card.MfmeSavedUtc)}";
            AddFact(string.Empty, $"{mfmeTimes:N0} times in {place}{saved}");
        }

        AddTagFacts(card, writable);
        AddShelfFacts(card, writable);

        var actions = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6, Margin = new Microsoft.UI.Xaml.Thickness(0, 6, 0, 0) };
        // Enablement comes from the default layout's playability, not from card.Opens. A
        // cloud-held default offers to download first.
        var open = new Button
        {
            Content = entry.InCloud ? "Download and open" : "Open",
            IsEnabled = LibraryPlayability.Opens(entry),
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"],
        };
        if (!open.IsEnabled)
        {
            ToolTipService.SetToolTip(open, $"No board for {TechText(card)} in SELLAREN yet");
        }

        // The returned task is discarded, so the click handler returns at once while the open
        // carries on.
        open.Click += (_, _) => _ = OpenLibraryLayoutAsync(entry, card);
        actions.Children.Add(open);
        var favourite = new Button { Content = card.IsFavourite ? "Unfavourite" : "Favourite", IsEnabled = writable };
        // Every layout is set to the opposite of the card's current flag. Layouts that differed
        // all end up with the same value.
        favourite.Click += (_, _) =>
        {
            foreach (LibraryEntry layout in card.Layouts)
            {
                _library?.SetFavourite(layout.Path, !card.IsFavourite);
            }
        };
        actions.Children.Add(favourite);
        var show = new Button { Content = "Show in folder" };
        show.Click += (_, _) => ShowInFolder(entry.Path);
        actions.Children.Add(show);
        LibraryDetail.Children.Add(actions);

        // Everything like this one, to search for by hand.
        string like = LibrarySimilar.Query(card);
        var similar = new HyperlinkButton
        {
            Content = "Machines like this",
            Padding = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0),
            IsEnabled = like.Length > 0,
        };
        ToolTipService.SetToolTip(
            similar,
            like.Length > 0 ? $"Search for: {like}" : "Nothing to go on: no maker, technology or jackpot");
        similar.Click += (_, _) => ShowSimilar(card);
        LibraryDetail.Children.Add(similar);

        LibraryDetail.Children.Add(new TextBlock
        {
            Text = $"Versions ({card.Versions.Count:N0})",
            FontWeight = FontWeights.SemiBold,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 10, 0, 0),
        });
        // The default layout goes to each block so that the row holding it can be picked out by
        // reference.
        foreach (LibraryVersion version in card.Versions)
        {
            LibraryDetail.Children.Add(VersionBlock(card, version, entry, writable));
        }

    }

    /// <summary>
    /// Say what the ROMs are and offer to put it right when the match is wrong or
    /// cannot tell.
    /// </summary>
    private void AddMatchFacts(LibraryCard card, ResolvedFields fields, bool writable)
    {
        DatMatch? match = fields.Match;
        // No row is shown when there is no match, when the ROMs match, or when there are no ROMs
        // to judge.
        if (match is null or { Verdict: DatVerdict.Matches or DatVerdict.NoRoms })
        {
            return;
        }

        // A known set name is shown with its verdict. Right and Wrong buttons remain until the
        // user confirms it. The early return keeps the candidate list out of this case.
        if (fields.SetName is { } set)
        {
            var stack = new StackPanel { Spacing = 4 };
            stack.Children.Add(new TextBlock { Text = set, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap });
            stack.Children.Add(Caption(fields.SetConfirmed ? "You confirmed this match." : VerdictText(match.Verdict)));
            if (!fields.SetConfirmed)
            {
                var judge = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
                var yes = new Button { Content = "Right", IsEnabled = writable, Padding = new Microsoft.UI.Xaml.Thickness(10, 2, 10, 3) };
                yes.Click += (_, _) => _library?.ConfirmMatch(card.Default, set);
                var no = new Button { Content = "Wrong", IsEnabled = writable, Padding = new Microsoft.UI.Xaml.Thickness(10, 2, 10, 3) };
                no.Click += (_, _) => _library?.RejectMatch(card.Default, set);
                judge.Children.Add(yes);
                judge.Children.Add(no);
                stack.Children.Add(judge);
            }

            AddFactElement("Catalogue", stack);
            return;
        }

        // It cannot tell, even though we know its ROMs: offer the sets it would fit.
        string? catalogueSet = match.SetName;
        // The catalogue's own set comes first, then the candidates, with exact duplicates removed.
        // For example, SetName "a" with Candidates ["b","a"] gives ["a","b"].
        List<string> choices = (catalogueSet is null ? match.Candidates : match.Candidates.Prepend(catalogueSet))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // With no set to offer, the row is left out altogether.
        if (choices.Count == 0)
        {
            return;
        }

        var panel = new StackPanel { Spacing = 2 };
        // Ambiguous is one verdict that reaches here. Any other verdict that reaches this point is
        // worded as the user having rejected the set.
        panel.Children.Add(
            Caption(
                match.Verdict == DatVerdict.Ambiguous
                    ? "The game ROMs match several catalogue sets, none of them most."
                    : "You said the catalogue's set was wrong. Is it one of these?"));
        foreach (string candidate in choices)
        {
            var button = new HyperlinkButton
            {
                Content = candidate,
                IsEnabled = writable,
                Padding = new Microsoft.UI.Xaml.Thickness(0, 1, 0, 1),
            };
            // Each button captures its own loop variable, so it picks the candidate it displays.
            button.Click += (_, _) => _library?.PickCandidate(card.Default, candidate);
            panel.Children.Add(button);
        }

        AddFactElement("Which is it?", panel);
    }

    /// <summary>A value with "wrong?" against it, and an editing box when that is what you clicked.</summary>
    private void AddEditableFact(
        LibraryCard card,
        LibraryEditField field,
        string label,
        string? value,
        FieldConfidence confidence,
        LibraryFieldSource source,
        bool writable,
        bool showValue = true)
    {
        var stack = new StackPanel { Spacing = 4 };
        // showValue false is used for the title. Then only a non-null value, meaning a correction,
        // is displayed, and an empty found value is shown as nothing rather than "-".
        if (showValue)
        {
            // The found value can be marked and carry an argument behind it.
            var text = new TextBlock { Text = string.IsNullOrWhiteSpace(value) ? "-" : value, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap };
            stack.Children.Add(ResolvedFields.IsMarked(confidence) ? Marked(text, MarkTip(source, card.Fields)) : text);
        }
        else if (value is not null)
        {
            // A value you entered, flagged as such.
            stack.Children.Add(new TextBlock { Text = value + " (your correction)", TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap });
        }

        // Only one field at a time can be in edit mode, the one stored in _libraryEditing. Every
        // other field shows its "Is this wrong?" link instead.
        if (_libraryEditing == field)
        {
            // The box starts with the current value only when it is already a user correction
            // (source Wrong); otherwise it starts empty. The placeholder hints at the format each
            // field accepts.
            var box = new TextBox
            {
                Text = source == Sellaren.Layout.Library.LibraryFieldSource.Wrong ? value ?? string.Empty : string.Empty,
                PlaceholderText = field switch
                {
                    LibraryEditField.Jackpot => "£250, or £6 token",
                    LibraryEditField.Club => "yes or no",
                    _ => "Leave empty to go back to the found value",
                },
            };
            var save = new Button { Content = "Save", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"], Padding = new Microsoft.UI.Xaml.Thickness(10, 2, 10, 3) };
            // The edit state is cleared before SetEdit so that the next rebuild shows the field
            // normally. Save and Enter follow the same path.
            save.Click += (_, _) =>
            {
                _libraryEditing = null;
                _library?.SetEdit(card.Default, field, box.Text);
            };
            var cancel = new Button { Content = "Cancel", Padding = new Microsoft.UI.Xaml.Thickness(10, 2, 10, 3) };
            cancel.Click += (_, _) =>
            {
                _libraryEditing = null;
                // Cancel changes nothing in the library, so it redraws the panel itself to drop
                // the box.
                ShowLibraryDetail(card);
            };
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Windows.System.VirtualKey.Enter)
                {
                    _libraryEditing = null;
                    _library?.SetEdit(card.Default, field, box.Text);
                }
            };
            var row = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
            row.Children.Add(box);
            row.Children.Add(save);
            row.Children.Add(cancel);
            stack.Children.Add(row);
            // Focus is set on Loaded because the box is not yet in the visual tree while it is
            // being built here.
            box.Loaded += (_, _) => box.Focus(FocusState.Programmatic);
        }
        else if (writable)
        {
            var wrong = new HyperlinkButton
            {
                Content = "Is this wrong?",
                Padding = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 0),
                FontSize = 12,
            };
            // Choosing another field replaces whichever field was in edit mode; its unsaved text
            // is dropped when the panel is rebuilt.
            wrong.Click += (_, _) =>
            {
                _libraryEditing = field;
                ShowLibraryDetail(card);
            };
            stack.Children.Add(wrong);
        }

        AddFactElement(label, stack);
    }

    /// <summary>One version of the game and the layouts that run it.</summary>
    private FrameworkElement VersionBlock(LibraryCard card, LibraryVersion version, LibraryEntry defaultLayout, bool writable)
    {
        var block = new StackPanel { Spacing = 2, Margin = new Microsoft.UI.Xaml.Thickness(0, 6, 0, 2) };
        // For example, the label "£250" gives "£250 jackpot".
        string jackpot = version.JackpotLabel is { } j ? $"{j} jackpot" : "Jackpot not known";
        // The wording follows the identity state. A verdict with a set name reads like "(verdict
        // text): setname"; a verdict with no set means the ROMs were identified but are not in the
        // catalogue.
        string identity = version.IdentityState switch
        {
            Sellaren.Layout.Library.Identity.IdentityState.Verdict
                when version.Fields.SetName is { } set => $"{VerdictText(version.Fields.Match?.Verdict)}: {set}",
            Sellaren.Layout.Library.Identity.IdentityState.Verdict => "Identified; not in your ROM catalogue",
            Sellaren.Layout.Library.Identity.IdentityState.NeedsDownload => "Not identified: its game ROMs are in the cloud",
            Sellaren.Layout.Library.Identity.IdentityState.MissingRoms => "Not identified: game ROMs missing",
            Sellaren.Layout.Library.Identity.IdentityState.NoRoms => "Not identified: it names no game ROM",
            _ => "Not identified yet",
        };
        block.Children.Add(new TextBlock
        {
            Text = $"{jackpot}. {identity}",
            FontWeight = FontWeights.SemiBold,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        });
        if (version.MissingRoms.Count > 0)
        {
            block.Children.Add(Caption("ROMs not found: " + string.Join(", ", version.MissingRoms)));
        }

        // The fetch offer appears only when the ROMs are in the cloud and their size is known to
        // be above zero.
        if (version.IdentityState == Sellaren.Layout.Library.Identity.IdentityState.NeedsDownload && version.CloudRomBytes > 0)
        {
            // Its game ROMs are in the cloud: fetch them here to name the game.
            var fetch = new Button
            {
                Content = $"Download and identify ({SizeText(version.CloudRomBytes)})",
                IsEnabled = writable,
                Padding = new Microsoft.UI.Xaml.Thickness(10, 2, 10, 3),
            };
            // The task is not awaited; the download and any redraw happen after the handler
            // returns.
            fetch.Click += (_, _) => DownloadAndIdentifyAsync(version);
            block.Children.Add(fetch);
        }

        foreach (LibraryEntry entry in version.Layouts)
        {
            // Reference equality picks out the exact default layout object, even if other entries
            // compare as equal.
            block.Children.Add(LayoutRow(card, entry, ReferenceEquals(entry, defaultLayout)));
        }

        return block;
    }

    /// <summary>
    /// Fetch a game's own ROM files and name it from them.
    /// </summary>
    private async Task DownloadAndIdentifyAsync(LibraryVersion version)
    {
        // Nothing is redrawn when the download yields no result or fetches no files.
        Sellaren.Layout.Library.Cloud.AssetSync.FetchResult? fetched = await _library!.DownloadGameRomsAsync(version);
        if (fetched is null || fetched.Fetched == 0)
        {
            return;
        }

        DatMatch? match = _library.IdentifyAfterDownload(version);
        // When the ROMs now match, or there are none, this method stops without refreshing fields
        // or redrawing.
        if (match is { Verdict: DatVerdict.Matches or DatVerdict.NoRoms })
        {
            return;
        }

        // Still not its set: offer the sets it would fit, rather than leaving it at
        // "not identified yet" for a choice the catalogue already narrowed down.
        foreach (LibraryEntry entry in version.Layouts)
        {
            // Each layout's fields are re-resolved so that the candidate sets from the new match
            // reach the panel.
            _library?.RefreshFields(entry);
        }

        // The panel is rebuilt for the card that Opened returns for the version's default layout.
        ShowLibraryDetail(Opened(version.Default));
    }

    private static string JackpotsText(LibraryCard card)
    {
        // Labels are made distinct ignoring case, keeping the first spelling. For example, "£250",
        // "£250", "£500" gives "£250, £500".
        List<string> labels = card.Versions
            .Select(v => v.JackpotLabel)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // When no version has a label, the card's own label is used, or an empty string.
        return labels.Count > 0 ? string.Join(", ", labels) : (card.JackpotLabel ?? string.Empty);
    }
}
