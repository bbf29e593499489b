/*
 * Declares the main window's nested types: alignment and resize-handle enums, plus structs and
 * delegates laid out for native Win32 calls. It also has two dialog helpers. One shows a simple
 * rewind notice. The other builds the soak-test dialog entirely in code and stores its controls on
 * a SoakTestDialogState object, whose handlers carry the mode switch, run, copy and closing
 * behaviour. When that dialog closes, the host is unpaused.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;
using Windows.UI;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Text;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Windows.ApplicationModel.Resources;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Microsoft.Web.WebView2.Core;
using Sellaren.Core;

namespace Sellaren.WinUI;

/// <summary>
/// Main Sellaren window.
/// </summary>
public sealed partial class MainWindow : Window, ILayoutDesignerHost
{
    /// <summary>Edge or centre line used when aligning layout elements.</summary>
    internal enum AlignEdge
    {
        /// <summary>
        /// Values 0–2 are horizontal positions (left, centre, right) and 3–5 are vertical ones
        /// (top, centre, bottom).
        /// </summary>
        Left = 0,
        CentreX = 1,
        Right = 2,
        Top = 3,
        CentreY = 4,
        Bottom = 5,
    }

    /// <summary>Resize handle position around a selected layout element.</summary>
    internal enum Handle
    {
        /// <summary>
        /// Values run clockwise from the top-left corner, so corners get even numbers (0, 2, 4, 6)
        /// and edge midpoints get odd ones.
        /// </summary>
        NW = 0,
        N = 1,
        NE = 2,
        E = 3,
        SE = 4,
        S = 5,
        SW = 6,
        W = 7,
    }

    /// <summary>
    /// Sequential layout keeps fields in declared order, so the native side reads them at the
    /// offsets it expects; reordering or adding fields breaks the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DispatcherQueueOptions
    {
        /// <summary>
        /// By Win32 convention this holds the struct's size in bytes, set by the caller before
        /// passing it.
        /// </summary>
        public int dwSize;
        public int threadType;
        public int apartmentType;
    }

    /// <summary>
    /// Shape matches the comctl32 window-subclass callback; nint/nuint keep pointer-sized arguments
    /// correct on both 32- and 64-bit processes.
    /// </summary>
    private delegate nint SubclassProc(nint hWnd, uint uMsg, nuint wParam, nint lParam, nuint uIdSubclass, nuint dwRefData);

    /// <summary>
    /// Shape matches the EnumWindows callback, where returning true continues the enumeration.
    /// </summary>
    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DWM_BLURBEHIND
    {
        public uint dwFlags;
        /// <summary>
        /// Marshalled as a 4-byte Win32 BOOL rather than a 1-byte C# bool, keeping the struct's
        /// size and offsets right.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool fEnable;
        public nint hRgnBlur;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fTransitionOnMaximized;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MARGINS
    {
        public int cxLeftWidth;
        public int cxRightWidth;
        public int cyTopHeight;
        public int cyBottomHeight;
    }

    /// <summary>Shows a simple notice about a rewind operation.</summary>
    private async Task ShowRewindMessageAsync(string message)
    {
        // Content is plain text, so the message is shown as-is with a single OK button.
        var dialog = new ContentDialog
        {
            Title = "Rewind",
            Content = message,
            CloseButtonText = "OK",
        };
        // A ContentDialog in a desktop WinUI window needs a XamlRoot before ShowAsync, or showing
        // it fails.
        dialog.XamlRoot = RootGrid.XamlRoot;
        await dialog.ShowAsync();
    }

    /// <summary>Shows the soak test dialog for the running ROM; unpauses the emulator once it closes.</summary>
    private async Task ShowSoakTestDialogAsync()
    {
        var state = new SoakTestDialogState();
        state.owner = this;
        // With no host there is no ROM to test, so the method returns before building any UI and
        // leaves the pause state untouched.
        if (_host == null)
            return;

        // SelectedIndex 0 makes Sniff the default mode.
        state.modeChoice = new RadioButtons { MaxColumns = 2, SelectedIndex = 0 };
        state.modeChoice.Items.Add("Sniff");
        state.modeChoice.Items.Add("Accurate");

        var explainText = new TextBlock
        {
            Text = "RTP is the long-run payout %. A single run scatters by luck; Accurate averages 5 x 50k runs for a trustworthy figure.",
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var learnMore = new HyperlinkButton { Content = "Learn more" };
        learnMore.Padding = new Thickness(0);
        learnMore.Click += state.OnLearnMoreClick;

        var explainRow = new Grid { ColumnSpacing = 8 };
        // The star column lets the explanation wrap into the remaining width while the auto column
        // keeps the link at its natural size.
        explainRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        explainRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(explainText, 0);
        Grid.SetColumn(learnMore, 1);
        explainRow.Children.Add(explainText);
        explainRow.Children.Add(learnMore);

        // Spin counts are limited to 1 through 10,000,000, with 10,000 as the starting value.
        state.spinsBox = new NumberBox
        {
            Header = "Spins",
            Value = 10000,
            Minimum = 1,
            Maximum = 1e7,
            SmallChange = 1000,
            LargeChange = 5000,
            Width = 140,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden,
        };
        // Tolerance is a percentage from 0 to 100 and starts at 2.
        state.tolBox = new NumberBox
        {
            Header = "RTP tol %",
            Value = 2,
            Minimum = 0,
            Maximum = 100,
            SmallChange = 0.5,
            LargeChange = 1,
            Width = 120,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden,
        };
        state.seedCheck = new CheckBox { Content = "Fixed seed (reproducible)", IsChecked = true };

        var romInfo = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        romInfo.Children.Add(new TextBlock { Text = "ROM: " + _host.RomName, FontWeight = FontWeights.SemiBold });
        romInfo.Children.Add(new TextBlock { Text = DipSettingsLine(), Opacity = 0.7, FontSize = 12 });

        var settingsRow = new Grid { ColumnSpacing = 12 };
        settingsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        settingsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        settingsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(romInfo, 0);
        Grid.SetColumn(state.spinsBox, 1);
        Grid.SetColumn(state.tolBox, 2);
        settingsRow.Children.Add(romInfo);
        settingsRow.Children.Add(state.spinsBox);
        settingsRow.Children.Add(state.tolBox);

        state.runButton = new Button { Content = "Run", MinWidth = 96 };
        state.copyButton = new Button { Content = "Copy output", MinWidth = 96 };
        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttonRow.Children.Add(state.runButton);
        buttonRow.Children.Add(state.copyButton);

        state.progress = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0 };
        state.statusText = new TextBlock
        {
            Text = "Idle.",
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
        };
        // Collapsed until something sets its Visibility, so an empty result takes no space below
        // the status line.
        state.resultText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            IsTextSelectionEnabled = true,
        };

        var outputStack = new StackPanel { Spacing = 8 };
        outputStack.Children.Add(state.statusText);
        outputStack.Children.Add(state.resultText);
        var outputScroll = new ScrollViewer
        {
            Content = outputStack,
            MinHeight = 260,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        var content = new StackPanel { Spacing = 12, MinWidth = 520 };
        content.Children.Add(state.modeChoice);
        content.Children.Add(explainRow);
        content.Children.Add(settingsRow);
        content.Children.Add(state.seedCheck);
        content.Children.Add(buttonRow);
        content.Children.Add(state.progress);
        content.Children.Add(outputScroll);

        var dialog = new ContentDialog
        {
            Title = "Soak test",
            Content = content,
            CloseButtonText = "Close",
        };
        dialog.XamlRoot = RootGrid.XamlRoot;
        // Overrides the dialog's maximum width for this instance only, so the 520-pixel minimum
        // content width fits without clipping.
        dialog.Resources["ContentDialogMaxWidth"] = 640d;

        // The state starts as not running and receives the window's DispatcherQueue before any
        // handler is attached.
        state.running = false;
        state.dq = DispatcherQueue;
        state.modeChoice.SelectionChanged += state.OnModeSelectionChanged;
        // Called once after subscribing so the UI matches the initial Sniff selection without
        // waiting for a selection change.
        state.UpdateForMode();
        state.runButton.Click += state.OnRunClick;
        state.copyButton.Click += state.OnCopyClick;
        // The closing handler on the state object runs before the dialog is dismissed.
        dialog.Closing += state.OnDialogClosing;

        await dialog.ShowAsync();
        // Runs only after ShowAsync completes, whatever way the dialog was closed, so the emulator
        // always resumes afterwards.
        _host.Paused = false;
    }
}
