/*
 * Holds the main window's shared static brushes and colours, a few small helpers, and the undoable
 * edit actions. The helpers build text runs, test keys, lamps and seats, and report update
 * progress. Each action keeps a before and an after state and writes one of them back into the
 * window's document or working manifest, then calls MarkDirty so the change registers.
 * ConfigurationSnapshot takes the manifest, profile JSON and both entry dictionaries as one value,
 * so a configuration edit can be undone in a single step. DialogFileLocator asks the user to
 * confirm before opening a file picker, and WallCardFactory builds the cards for the library wall.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Sellaren.Layout;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Editing;
using Sellaren.Layout.Import;
using Sellaren.Layout.Library;
using Sellaren.Layout.Linked;
using Windows.UI;

namespace Sellaren.WinUI;

public sealed partial class MainWindow : Window, ILayoutDesignerHost
{
    private static readonly Brush NodeAccentBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xF0, 0xB4, 0x29));
    /// <summary>
    /// Same RGB as NodeAccentBrush but with alpha 0x55, so the border is a translucent version of
    /// the accent.
    /// </summary>
    private static readonly Brush NodeBorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x55, 0xF0, 0xB4, 0x29));

    /// <summary>
    /// Static readonly fields are resolved once, when the class is first initialised, and then
    /// shared by every window instance.
    /// </summary>
    private static readonly DirectoryInfo _checkoutRoot = ResolveCheckoutRoot();
    private static readonly bool _debuggerAttached = ResolveDebuggerAttached();

    private static readonly Windows.UI.Color SecondaryText = Color.FromArgb(0xFF, 0xA8, 0x9A, 0x78);
    private static readonly Windows.UI.Color DefaultLampOn = Color.FromArgb(0xFF, 0xF0, 0xB4, 0x29);
    private static readonly Windows.UI.Color DefaultLampOff = Color.FromArgb(0x55, 0x3A, 0x2A, 0x0F);

    private static readonly Windows.UI.Color GalleryFamilyDefault = Hex(90, 97, 112);
    private static readonly Windows.UI.Color GalleryGold = Hex(245, 196, 81);

    // How long an identified lamp stays visible before the run returns it to rest.
    private static readonly TimeSpan LampIdentifyBlink = TimeSpan.FromMilliseconds(300);

    private static readonly SolidColorBrush _pickerLitFill = new(Color.FromArgb(0xFF, 0xFF, 0xC2, 0x3B));
    private static readonly SolidColorBrush _pickerDimFill = new(Color.FromArgb(0xFF, 0x2A, 0x26, 0x20));
    private static readonly SolidColorBrush _pickerSwatchBorder = new(Color.FromArgb(0xFF, 0x55, 0x50, 0x48));
    private static readonly string[] LibraryTryWords = { "dx", "club", "£250", "plays", "boots", "unplayed", "cloud" };
    /// <summary>
    /// The three seat brushes share one RGB and differ only in alpha: 0x55 for a frame, 0xAA for
    /// the active seat's frame, and opaque for the marker.
    /// </summary>
    private static readonly SolidColorBrush SeatFrameBrush = new(Color.FromArgb(0x55, 0xF0, 0xB4, 0x29));
    private static readonly SolidColorBrush SeatFrameActiveBrush = new(Color.FromArgb(0xAA, 0xF0, 0xB4, 0x29));
    private static readonly SolidColorBrush SeatMarkerBrush = new(Color.FromArgb(0xFF, 0xF0, 0xB4, 0x29));
    /// <summary>
    /// Holds the same options instance as EditorSettings.JsonOptions, so settings are read and
    /// written with identical serializer rules.
    /// </summary>
    private static readonly JsonSerializerOptions SettingsJsonOptions = EditorSettings.JsonOptions;
    private static readonly SolidColorBrush _unusedLampRing = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 79, 195, 247));
    private static readonly nuint RenderGateSubclassId = 1;

    /// <summary>
    /// A key pair counts as mapped if either the button map or the coin map contains it.
    /// </summary>
    private bool IsMappedKey(System.ValueTuple<int, int> c)
    {
        return this._buttonKeyMap.ContainsKey(c) || this._coinKeyMap.ContainsKey(c);
    }

    /// <summary>
    /// Whether set RAM is reloaded on clear follows the current editor setting, read at the moment
    /// of the call.
    /// </summary>
    private void ClearMachine(EmulatorHost host)
    {
        host.ClearRamAndReset(_settings.ReloadSetRamOnClear);
    }

    /// <summary>
    /// Two line breaks go in only when there is already content, so a heading on an empty
    /// collection starts at the top with no leading gap.
    /// </summary>
    private static void AppendHeading(string text, InlineCollection inlines)
    {
        if (inlines.Count > 0)
        {
            inlines.Add(new LineBreak());
            inlines.Add(new LineBreak());
        }

        inlines.Add(new Run { Text = text, FontWeight = FontWeights.SemiBold });
        inlines.Add(new LineBreak());
    }

    /// <summary>
    /// Every line ends with its own LineBreak, so successive calls stack one per line and a
    /// following heading adds its gap after that break.
    /// </summary>
    private static void AppendLine(string text, InlineCollection inlines)
    {
        inlines.Add(new Run { Text = text });
        inlines.Add(new LineBreak());
    }

    /// <summary>
    /// False for a null binding or a Name equal to the empty string, and true otherwise.
    /// </summary>
    internal static bool LampHasName(LampBinding binding)
    {
        return binding != null && binding.Name is not "";
    }

    private bool MatchesFacets(LibraryCard c)
    {
        return this._facetSelection.Matches(c, null);
    }

    /// <summary>
    /// Each call flips the flag, so repeated clicks alternate, and the wall is rebuilt at once to
    /// show the new maker set.
    /// </summary>
    private void OnShowAllMakersToggled(object sender, RoutedEventArgs e)
    {
        this._showAllMakers = !this._showAllMakers;
        this.RefreshWall();
    }

    /// <summary>
    /// ClubActiveSeat is called on every check, so the result follows the active seat at the time
    /// of the call rather than a cached value.
    /// </summary>
    private bool IsActiveSeat(LinkedSeat seat)
    {
        return seat.Number == this.ClubActiveSeat();
    }

    private void ReportUpdateProgress(double fraction)
    {
        // The P0 format multiplies by 100 and rounds to whole percent, so 0.5 shows as 50 with the
        // culture's percent sign.
        this.UpdateBar.Message = $"Downloading update... {fraction:P0}";
    }

    // A program file's change. The byte image and the manifest's roster move together.
    private sealed class BoardProgramAction : MainWindow.IEditAction, IUndoableEdit
    {
        private MainWindow _window;
        private string _entry;
        private byte[] _programBefore;
        private byte[] _programAfter;
        private LayoutManifest _manifestBefore;
        private LayoutManifest _manifestAfter;
        private string _profileBefore;
        private string _profileAfter;

        public BoardProgramAction(
            MainWindow window,
            string entry,
            byte[] programBefore,
            byte[] programAfter,
            LayoutManifest manifestBefore,
            LayoutManifest manifestAfter,
            string profileBefore,
            string profileAfter)
        {
            this._window = window;
            this._entry = entry;
            this._programBefore = programBefore;
            this._programAfter = programAfter;
            this._manifestBefore = manifestBefore;
            this._manifestAfter = manifestAfter;
            this._profileBefore = profileBefore;
            this._profileAfter = profileAfter;
        }

        /// <summary>
        /// Undo and Redo set the same three targets (ROM entry, working manifest and profile JSON),
        /// so the program bytes and manifest roster never get out of step.
        /// </summary>
        public void Undo()
        {
            this._window._document.Roms[this._entry] = this._programBefore;
            this._window._workingManifest = this._manifestBefore;
            this._window._document.ProfileJson = this._profileBefore;
            this._window.MarkDirty();
        }

        public void Redo()
        {
            this._window._document.Roms[this._entry] = this._programAfter;
            this._window._workingManifest = this._manifestAfter;
            this._window._document.ProfileJson = this._profileAfter;
            this._window.MarkDirty();
        }
    }

    /// <summary>
    /// Keeps the document's previous profile JSON apart from the edit, so Undo restores the
    /// document text from _previous while the edit object adopts its own Before.
    /// </summary>
    private sealed class BoardProfileAction : MainWindow.IEditAction, IUndoableEdit
    {
        private MainWindow _window;
        private BoardProfileEdit _edit;
        private string _previous;

        public BoardProfileAction(MainWindow window, BoardProfileEdit edit, string previous)
        {
            this._window = window;
            this._edit = edit;
            this._previous = previous;
        }

        public void Undo()
        {
            this._window._document.ProfileJson = this._previous;
            this._edit.Adopt(this._edit.Before);
            this._window.MarkDirty();
        }

        public void Redo()
        {
            this._window._document.ProfileJson = this._edit.After;
            this._edit.Adopt(this._edit.After);
            this._window.MarkDirty();
        }
    }

    // Everything a configuration edit can reach, taken as one value.
    private sealed record ConfigurationSnapshot(
        LayoutManifest Manifest,
        string ProfileJson,
        Dictionary<string, byte[]> Roms,
        Dictionary<string, byte[]> OtherEntries)
    {
        /// <summary>
        /// The manifest and profile string are captured by reference. The two dictionaries are new
        /// copies with case-insensitive keys, so later adds or removals in the document do not
        /// change the snapshot, although the byte arrays inside are still shared.
        /// </summary>
        public static MainWindow.ConfigurationSnapshot Take(MainWindow window)
        {
            return new(
                window._workingManifest,
                window._document.ProfileJson,
                new(window._document.Roms, StringComparer.OrdinalIgnoreCase),
                new(window._document.OtherEntries, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The document's own dictionaries are handed to Replace rather than reassigned, and the
        /// title is refreshed after MarkDirty.
        /// </summary>
        public void Restore(MainWindow window)
        {
            window._workingManifest = this.Manifest;
            window._document.ProfileJson = this.ProfileJson;
            MainWindow.Replace(window._document.Roms, this.Roms);
            MainWindow.Replace(window._document.OtherEntries, this.OtherEntries);
            window.MarkDirty();
            window.UpdateTitle();
        }
    }

    /// <summary>
    /// Undo and Redo each restore a whole snapshot instead of reversing a single change.
    /// </summary>
    private sealed class ConfigurationAction : MainWindow.IEditAction, IUndoableEdit
    {
        private MainWindow _window;
        private MainWindow.ConfigurationSnapshot _before;
        private MainWindow.ConfigurationSnapshot _after;

        public ConfigurationAction(MainWindow window, MainWindow.ConfigurationSnapshot before, MainWindow.ConfigurationSnapshot after)
        {
            this._window = window;
            this._before = before;
            this._after = after;
        }

        public void Undo()
        {
            this._before.Restore(this._window);
        }

        public void Redo()
        {
            this._after.Restore(this._window);
        }
    }

    /// <summary>
    /// As a record struct, Geom compares by value across all five fields, Name included.
    /// </summary>
    internal readonly record struct Geom(double X, double Y, double Width, double Height, string Name);

    // The whole list, either side.
    private sealed class DevicesAction : MainWindow.IEditAction, IUndoableEdit
    {
        private MainWindow _window;
        private IReadOnlyList<DeviceFitment> _before;
        private IReadOnlyList<DeviceFitment> _after;

        public DevicesAction(MainWindow window, IReadOnlyList<DeviceFitment> before, IReadOnlyList<DeviceFitment> after)
        {
            this._window = window;
            this._before = before;
            this._after = after;
        }

        public void Undo()
        {
            Put(this._before);
        }

        public void Redo()
        {
            Put(this._after);
        }

        /// <summary>
        /// BuildCurrentManifest supplies every field except DevicesForJson, so only the device list
        /// differs between the undone and redone states.
        /// </summary>
        private void Put(IReadOnlyList<DeviceFitment> devices)
        {
            this._window._workingManifest = this._window.BuildCurrentManifest() with { DevicesForJson = devices };
            this._window.MarkDirty();
        }
    }

    // The dialog's view of one source: with its problem as the lead, showing the name the
    // layout gave and how it should have identified itself, and offering a file picker that
    // starts where the old file came from and names the file that was asked for.
    private sealed class DialogFileLocator : IMissingFileLocator
    {
        private MainWindow _window;
        private string _legacyPath;

        public DialogFileLocator(MainWindow window, string legacyPath)
        {
            this._window = window;
            this._legacyPath = legacyPath;
        }

        /// <summary>
        /// Returns null when the user cancels the prompt; otherwise returns whatever the file
        /// picker returns.
        /// </summary>
        public async Task<string> LocateAsync(MissingFile file, string problem)
        {
            StringBuilder stringBuilder = new();
            if (problem != null)
            {
                stringBuilder.Append(problem).Append("\n\n");
            }

            stringBuilder.Append("\"").Append(file.LayoutName).Append("\" needs ").Append(file.FileName).Append(", which is not inside the layout or in its folder.");
            stringBuilder.Append("\n\nThe layout names it as:\n").Append(file.Reference);
            // The size line is added only when Size has a value, with thousands separators.
            if (file.Size is long size)
            {
                stringBuilder.Append($"\n\nSize: {size:N0} bytes");
            }

            string sha256 = file.Sha256;
            if (!string.IsNullOrEmpty(sha256))
            {
                // With a size line already present, one newline puts the hash directly below it;
                // without one, an extra newline keeps the blank line after the reference.
                stringBuilder.Append("\n").Append(file.Size.HasValue ? string.Empty : "\n").Append("SHA-256: ").Append(sha256.ToUpperInvariant());
            }

            stringBuilder.Append("\n\nSELLAREN checks the file you choose and packs it, with the rest of its card, into the SELLAREN layout, so it is needed only this once.");

            bool confirmed = await this._window.ConfirmDialogAsync("Find " + file.FileName, stringBuilder.ToString(), "Locate...", "Cancel");
            if (!confirmed)
            {
                return null;
            }

            // Filters run from narrowest to widest. For "board.rom" they are the exact name, then
            // ".rom files" with "*.rom", then "All files". A name with no extension skips the
            // middle filter.
            string extension = Path.GetExtension(file.FileName);
            List<(string Label, string Pattern)> filters = new() { (file.FileName, file.FileName) };
            if (extension.Length > 0)
            {
                filters.Add((extension + " files", "*" + extension));
            }

            filters.Add(("All files", "*.*"));
            // The picker opens in the folder of the legacy path, where the old file came from.
            return Interop.FileDialog.PickSingleFile(this._window._hwnd, Path.GetDirectoryName(this._legacyPath),
                filters.ToArray(), "Find " + file.FileName, null, 0);
        }
    }

    private sealed class WallCardFactory : IElementFactory
    {
        private MainWindow _owner;

        public WallCardFactory(MainWindow owner)
        {
            this._owner = owner;
        }

        public UIElement GetElement(ElementFactoryGetArgs args)
        {
            // Data that is not a LibraryCard gets an empty Grid, so the repeater still receives an
            // element.
            return args.Data is not LibraryCard card ? new Grid() : this._owner.BuildWallCard(card);
        }

        /// <summary>
        /// Left empty, so nothing is pooled and each GetElement call builds a new card.
        /// </summary>
        public void RecycleElement(ElementFactoryRecycleArgs args)
        {
        }
    }
}
