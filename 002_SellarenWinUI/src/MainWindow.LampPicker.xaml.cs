/*
 * Builds the lamp picker flyout that binds a layout element to one lamp bit, given as a port and a
 * bit number, plus a few property-panel helpers and the prompt that packs a layout's program into
 * its bundle. When the board has named lamps, OpenLampPicker hands off to the named-lamp picker;
 * otherwise it builds a searchable Named list and an All grid with one button per port and bit.
 * FilterNamedList rebuilds the Named list and refills the shared namedDots list. While the flyout
 * is open, a 150 ms dispatcher timer retints every dot from fresh snapshots. Choosing a lamp
 * reports it through the pick callback and hides the flyout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sellaren.Cabinet;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Editing;
using Sellaren.Layout.Import;
using Sellaren.WinUI.Rendering;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using Shapes = Microsoft.UI.Xaml.Shapes;

namespace Sellaren.WinUI
{
    public sealed partial class MainWindow : Window, ILayoutDesignerHost
    {
        /// <summary>
        /// Returns as soon as the flyout is shown; the choice arrives later through pick, which
        /// receives a new LampBinding for a lamp or null for the "none" button. elementId and
        /// whether a binding already exists are passed on to the identify switch.
        /// </summary>
        private void OpenLampPicker(
            Button anchor,
            LampBinding? current,
            bool allowNone,
            Action<LampBinding?> pick,
            int board = 0,
            string? elementId = null)
        {
            // A board with named lamps uses the other picker entirely, so nothing below runs for
            // it.
            if (BoardNamedLamps(board).Count > 0)
            {
                OpenNamedLampPicker(anchor, current, allowNone, pick, board, elementId);
                return;
            }

            // Live lamp state so lit lamps look lit while the user hunts. A fast UI-thread timer
            // re-reads the live bytes while the flyout is open and tints the dots; it stops itself
            // on close.
            byte[] lampBytes = _host.TryCaptureSnapshot(out CabinetFrame snapshot) ? snapshot.Lamps : Array.Empty<byte>();
            // dotsByAddress holds one dot per cell of the All grid and is filled once, while
            // namedDots is cleared and refilled on every filter pass; the timer reads both.
            var dotsByAddress = new Dictionary<(int, int), Shapes.Ellipse>();
            var namedDots = new List<(int, int, Shapes.Ellipse)>();

            // Which lamps the layout uses, so the ones it doesn't can be marked.
            LayoutLampUsage usage = ReadLampUsage();

            // With ShouldConstrainToRootBounds off, the flyout may extend past the window's edges
            // instead of being clipped or shifted inside it.
            var flyout = new Flyout
            {
                Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedLeft,
                ShouldConstrainToRootBounds = false,
                AllowFocusOnInteraction = true,
            };
            var content = new StackPanel { Spacing = 8, Width = 320 };

            // The search box must be found without tabbing into the grid, so it is an
            // ordinary, immediately focusable TextBox.
            var searchBox = new TextBox
            {
                PlaceholderText = "Search name or 0xPP.b",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                AllowFocusOnInteraction = true,
                IsTabStop = true,
            };
            // The lit-only filter checks the lamp bytes captured when the picker opened, not the
            // bytes the timer reads later.
            var showLitCheck = new CheckBox
            {
                Content = "Show only lit",
                IsChecked = false,
            };
            var searchRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
            };
            searchRow.Children.Add(searchBox);
            searchRow.Children.Add(showLitCheck);
            content.Children.Add(searchRow);

            // Tabs size to their headers and the add-tab button is hidden, so the picker has
            // exactly two fixed tabs.
            var tabs = new TabView
            {
                IsAddTabButtonVisible = false,
                TabWidthMode = TabViewWidthMode.SizeToContent,
            };

            // Named tab: a lit dot, the name, the 0xPP.b address and a colour swatch per lamp.
            var namedScroll = new ScrollViewer
            {
                MaxHeight = 360,
                HorizontalScrollMode = ScrollMode.Disabled,
            };
            var namedPanel = new StackPanel { Spacing = 2 };
            namedScroll.Content = namedPanel;
            var namedTab = new TabViewItem
            {
                Header = "Named",
                Content = namedScroll,
                IsClosable = false,
            };
            tabs.TabItems.Add(namedTab);

            // All tab: a 32-wide column per bit with a bit header across the top, one row per
            // lamp port; at least 24 ports, more when the catalogue has them.
            int bank = System.Math.Max(24, _document.Catalogue.LampPorts);
            var scroll = new ScrollViewer
            {
                MaxHeight = 360,
                HorizontalScrollMode = ScrollMode.Disabled,
            };
            // Counts the grid cells marked unused, for the legend shown above the grid.
            int unusedCount = 0;
            var grid = new Grid { ColumnSpacing = 4, RowSpacing = 4 };
            // Nine columns: column 0 is sized to the port labels and columns 1 to 8 are 32 px
            // wide, so bit b sits in column b + 1.
            for (int column = 0; column <= 8; column++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = column == 0 ? GridLength.Auto : new GridLength(32),
                });
            }
            // Row 0 holds the bit headers and port p sits in row p + 1, so a 24-port bank needs 25
            // rows.
            for (int row = 0; row <= bank; row++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            // Column headers.
            for (int bit = 0; bit < 8; bit++)
            {
                // Header text is just the bit number, 0 to 7, and it is the only bit label in the
                // grid.
                var lbl = new TextBlock
                {
                    Text = $"{bit}",
                    FontSize = 10,
                    TextAlignment = TextAlignment.Center,
                    Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondaryBrush"],
                };
                Grid.SetColumn(lbl, bit + 1);
                Grid.SetRow(lbl, 0);
                grid.Children.Add(lbl);
            }

            // One row per lampport.
            for (int port = 0; port < bank; port++)
            {
                // Ports print as two uppercase hex digits, so port 10 shows as "0x0A".
                var portLabel = new TextBlock
                {
                    Text = $"0x{port:X2}",
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 10,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondaryBrush"],
                };
                Grid.SetColumn(portLabel, 0);
                Grid.SetRow(portLabel, port + 1);
                grid.Children.Add(portLabel);

                for (int bit = 0; bit < 8; bit++)
                {
                    // Initial state comes from the snapshot taken at open; without a snapshot the
                    // bytes are empty and IsLatchLit decides how that reads.
                    bool lit = IsLampBitLit(lampBytes, port, bit);
                    Shapes.Ellipse dot = MakeDot(lit);
                    // Registers the dot so the timer can retint it by address.
                    dotsByAddress[(port, bit)] = dot;

                    // The tooltip names the lamp when the catalogue knows it, for example "0x0A.3
                    // - name", and otherwise shows the bare address.
                    string? name = _document.Catalogue.FindLamp(port, bit)?.Name;
                    string address = name is null ? $"0x{port:X2}.{bit}" : $"0x{port:X2}.{bit} - {name}";
                    // Lamps the layout doesn't use are kept but marked, with a tooltip stating why.
                    bool unused = !usage.UsesAddress(board, port, bit);
                    ToolTipService.SetToolTip(dot,
                        unused ? UnusedLampTip(address) : address);

                    // A for-loop variable is one shared variable, so the click lambda needs
                    // per-iteration copies; without them every button would report the loop's
                    // final port and bit.
                    int capturedPort = port;
                    int capturedBit = bit;
                    // No redundant TextBlock label per lamp: with an opaque button over a dark flyout
                    // the text was unreadable, and the column header plus the tooltip already carry
                    // the bit number. Keyboard reach lives in the Named tab's list instead.
                    var button = new Button
                    {
                        Content = dot,
                        Width = 30,
                        Height = 26,
                        Padding = new Thickness(0),
                        MinWidth = 0,
                        Style = HighlightIfCurrent(current, port, bit),
                    };
                    // Unused lamps stay pickable; they are only styled differently and counted.
                    if (unused)
                    {
                        MarkUnusedLamp(button);
                        unusedCount++;
                    }
                    // Picking reports the address and closes the flyout, which also stops the
                    // timer through the Closed handler.
                    button.Click += (_, _) =>
                    {
                        pick(new LampBinding(capturedPort, capturedBit));
                        flyout.Hide();
                    };
                    Grid.SetColumn(button, bit + 1);
                    Grid.SetRow(button, port + 1);
                    grid.Children.Add(button);
                }
            }

            // The legend gets the unused count and the total number of cells, bank * 8, which is
            // 192 for 24 ports.
            scroll.Content = new StackPanel
            {
                Spacing = 2,
                Children = { UnusedLampLegend(unusedCount, bank * 8), grid },
            };
            var allTab = new TabViewItem
            {
                Header = "All",
                Content = scroll,
                IsClosable = false,
            };
            tabs.TabItems.Add(allTab);

            content.Children.Add(tabs);

            // The clear-binding button appears only when the caller allows an empty binding, and
            // it calls pick with null.
            if (allowNone)
            {
                var noneBtn = new Button
                {
                    Content = "(none) - remove lamp binding",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                noneBtn.Click += (_, _) => { pick(null); flyout.Hide(); };
                content.Children.Add(noneBtn);
            }

            // bound is true whenever a current binding exists.
            AddLampIdentifySwitch(content, flyout, elementId, bound: current is not null);

            flyout.Content = content;

            // Populate the named list and wire search, now that it exists in the flyout.
            PopulateNamedList(namedPanel, namedDots, lampBytes, current, searchBox, showLitCheck, pick, flyout, usage, board);
            // Typing refilters while keeping the checkbox state, read here because TextChanged
            // carries no checked value.
            searchBox.TextChanged += (_, _) => FilterNamedList(
                namedPanel, namedDots, lampBytes, current, searchBox.Text, showLitCheck.IsChecked == true, pick, flyout, usage, board);
            // The checkbox handlers pass true or false directly, since each event already fixes
            // the state.
            showLitCheck.Checked += (_, _) => FilterNamedList(
                namedPanel, namedDots, lampBytes, current, searchBox.Text, true, pick, flyout, usage, board);
            showLitCheck.Unchecked += (_, _) => FilterNamedList(
                namedPanel, namedDots, lampBytes, current, searchBox.Text, false, pick, flyout, usage, board);

            // Live refresh: dots track the live lamp bytes while the flyout is open.
            var timer = DispatcherQueue!.CreateTimer();
            // About seven refreshes per second while the flyout is open.
            timer.Interval = TimeSpan.FromMilliseconds(150);
            // When no snapshot is available, the tick returns early and every dot keeps its
            // previous colour.
            timer.Tick += (_, _) =>
            {
                if (!_host.TryCaptureSnapshot(out CabinetFrame? f)) return;
                byte[] lamps = f.Lamps;
                foreach ((var key, Shapes.Ellipse dot) in dotsByAddress)
                {
                    (int p, int b) = key;
                    dot.Fill = IsLampBitLit(lamps, p, b) ? _pickerLitFill : _pickerDimFill;
                }
                // namedDots only holds the rows built by the latest filter pass, so dots dropped
                // by filtering are not touched.
                foreach ((int p, int b, Shapes.Ellipse dot) in namedDots)
                {
                    dot.Fill = IsLampBitLit(lamps, p, b) ? _pickerLitFill : _pickerDimFill;
                }
            };
            // The timer runs only between Opening and Closed, so a hidden flyout does no periodic
            // work.
            flyout.Opening += (_, _) => timer.Start();
            flyout.Closed += (_, _) => timer.Stop();

            flyout.ShowAt(anchor);
        }

        /// <summary>
        /// Does the first fill of the Named list using the search text and checkbox state at the
        /// moment of the call.
        /// </summary>
        private void PopulateNamedList(
            StackPanel panel,
            List<(int port, int bit, Shapes.Ellipse dot)> namedDots,
            byte[] lampBytes,
            LampBinding? current,
            TextBox searchBox,
            CheckBox showLitCheck,
            Action<LampBinding?> pick,
            Flyout flyout,
            LayoutLampUsage usage,
            int board)
        {
            FilterNamedList(
                panel, namedDots, lampBytes, current, searchBox.Text, showLitCheck.IsChecked == true, pick, flyout, usage, board);
        }

        /// <summary>
        /// Rebuilds the whole Named list on each call instead of hiding rows, re-evaluating the lit
        /// and unused state and the selection highlight each time.
        /// </summary>
        private void FilterNamedList(
            StackPanel panel,
            List<(int port, int bit, Shapes.Ellipse dot)> namedDots,
            byte[] lampBytes,
            LampBinding? current,
            string filter,
            bool litOnly,
            Action<LampBinding?> pick,
            Flyout flyout,
            LayoutLampUsage usage,
            int board)
        {
            // Clearing namedDots together with the panel keeps the timer from tinting dots that
            // are no longer shown.
            panel.Children.Clear();
            namedDots.Clear();

            // A filter that is only whitespace trims to empty, so it matches every lamp.
            string q = filter.Trim().ToLowerInvariant();
            // Lists every catalogue lamp, sorted by name ignoring case; board only affects the
            // unused marking below.
            var lamps = _document!.Catalogue.Lamps
                .OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase);

            foreach (var lamp in lamps)
            {
                bool lit = IsLampBitLit(lampBytes, lamp.Port, lamp.Bit);
                if (litOnly && !lit) continue;

                // Uses lowercase hex such as "0x0a.3", unlike the uppercase grid labels; the match
                // ignores case, so typing "0x0A.3" still matches. Because it is a substring test,
                // "0x0a" matches every bit of that port.
                string coord = $"0x{lamp.Port:x2}.{lamp.Bit}";
                if (q.Length > 0
                    && !lamp.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                    && !coord.Contains(q, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The current binding is matched by port and bit alone.
                bool selected = current is not null
                    && current.Port == lamp.Port && current.Bit == lamp.Bit;

                // Live lit state.
                var dot = MakeDot(lit);
                // Each row's dot is recorded with its address so the timer can retint it.
                namedDots.Add((lamp.Port, lamp.Bit, dot));

                // Colour swatch in its own fixed slot at the end of the row, so "looks like" is
                // answered at a glance.
                var swatch = new Shapes.Rectangle
                {
                    Width = 14,
                    Height = 14,
                    Fill = MakeSwatchBrush(lamp.DefaultColour),
                    Stroke = _pickerSwatchBorder,
                    StrokeThickness = 1,
                    RadiusX = 2,
                    RadiusY = 2,
                    VerticalAlignment = VerticalAlignment.Center,
                };

                var nameBlock = new TextBlock
                {
                    Text = lamp.Name,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                var addr = new TextBlock
                {
                    Text = coord,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 10,
                    Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondaryBrush"],
                    VerticalAlignment = VerticalAlignment.Center,
                    MinWidth = 54,
                    TextAlignment = TextAlignment.Right,
                };

                // Four columns: dot, a star-sized name that trims with an ellipsis, the address
                // with a 54 px minimum width, and the swatch last.
                var grid = new Grid { ColumnSpacing = 6 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(dot, 0);
                Grid.SetColumn(nameBlock, 1);
                Grid.SetColumn(addr, 2);
                Grid.SetColumn(swatch, 3);
                grid.Children.Add(dot);
                grid.Children.Add(nameBlock);
                grid.Children.Add(addr);
                grid.Children.Add(swatch);

                // Copied into locals so the click handler keeps this lamp's address.
                int capturedPort = lamp.Port;
                int capturedBit = lamp.Bit;

                var row = new Button
                {
                    Content = grid,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(8, 4, 8, 4),
                };
                // The row holding the current binding gets the accent style, matching how
                // HighlightIfCurrent marks grid buttons.
                if (selected)
                {
                    row.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
                }
                // Unused rows stay in the list but are styled and given a tooltip that explains
                // why they are marked.
                bool unusedRow = !usage.UsesAddress(board, lamp.Port, lamp.Bit);
                if (unusedRow)
                {
                    MarkUnusedLamp(row);
                    ToolTipService.SetToolTip(row, UnusedLampTip($"{coord} - {lamp.Name}"));
                }
                row.Click += (_, _) =>
                {
                    pick(new LampBinding(capturedPort, capturedBit));
                    flyout.Hide();
                };
                panel.Children.Add(row);
            }

            // With no rows, a caption says nothing matched, worded for whichever filter is on.
            if (panel.Children.Count == 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = litOnly ? "No lit lamps match." : "No named lamps match.",
                    Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionStyle"],
                    Margin = new Thickness(4),
                });
            }
        }

        /// <summary>
        /// Bits outside 0 to 7 count as unlit before any shift; a valid bit becomes a one-byte
        /// mask, for example bit 3 gives 0x08, and IsLatchLit tests that mask at the port.
        /// </summary>
        private static bool IsLampBitLit(byte[] lamps, int port, int bit)
            => bit >= 0 && bit < 8 && CabinetRenderHelpers.IsLatchLit(lamps, port, (byte)(1 << bit));

        /// <summary>
        /// Shared by the grid and the Named list so both start with the same size and the same lit
        /// and dim brushes the timer uses.
        /// </summary>
        private static Shapes.Ellipse MakeDot(bool lit)
        {
            var dot = new Shapes.Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = lit ? _pickerLitFill : _pickerDimFill,
                VerticalAlignment = VerticalAlignment.Center,
            };
            return dot;
        }

        /// <summary>
        /// Precedence: an LED index wins, then the binding's own non-empty name, then the hex
        /// address joined to the catalogue name, then the address alone. For port 5, bit 2 with no
        /// names anywhere, the label is "0x05.2".
        /// </summary>
        private string LampLabel(LampBinding binding)
        {
            // The binding's name may be empty, and the active catalogue may not know the lamp
            // if the layout references one it doesn't have. Fall back to the raw hex address.
            if (binding.Led is int led)
            {
                return $"LED {led}";
            }

            string address = $"0x{binding.Port:X2}.{binding.Bit}";

            if (!string.IsNullOrEmpty(binding.Name))
            {
                return binding.Name;
            }

            string? catalogName = _document!.Catalogue.FindLamp(binding.Port, binding.Bit)?.Name;
            return catalogName is null ? address : $"{address} - {catalogName}";
        }

        /// <summary>
        /// Returns the accent style only when both port and bit match the current binding; null
        /// leaves the button's default style.
        /// </summary>
        private Style? HighlightIfCurrent(LampBinding? current, int port, int bit)
        {
            if (current is null) return null;
            if (current.Port != port || current.Bit != bit) return null;
            return (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
        }

        /// <summary>
        /// Passes a fixed fallback colour along with the lamp's hex colour.
        /// </summary>
        private static SolidColorBrush MakeSwatchBrush(string? hex)
            => HexColor.Brush(hex, Windows.UI.Color.FromArgb(0xff, 0xf0, 0xb4, 0x29));

        /// <summary>
        /// Accepts a dragged lamp where a lamp-bind row sits, binding the dropped lamp
        /// to <paramref name="bind"/>.
        /// </summary>
        private void AcceptLampDrops(Grid row, int board, Action<LampBinding?> bind)
            => _designer.AcceptLampDrops(row, board, bind);

        /// <summary>
        /// Puts the label in an auto-width column and the control in the remaining width, appends
        /// the row to PropertyHost, and returns the row grid so the caller can keep working with
        /// it.
        /// </summary>
        private Grid AddRow(string label, FrameworkElement control)
        {
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var lbl = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
            };
            Grid.SetColumn(lbl, 0);
            Grid.SetColumn(control, 1);
            grid.Children.Add(lbl);
            grid.Children.Add(control);
            PropertyHost.Children.Add(grid);
            return grid;
        }

        /// <summary>
        /// Prompt for a layout whose program/card still point at where they sit on this machine.
        /// Returns the bundle to open: itself when already self-contained or declined, its
        /// self-contained copy when packed, null when packing or saving fails. No-op for a
        /// multi-node bundle or a board without program layouts.
        /// </summary>
        private async Task<LayoutBundle?> OfferSelfContainAsync(LayoutBundle bundle, string path)
        {
            // Multi-node bundles and boards without program layouts are returned untouched, with
            // no prompt.
            if (bundle.IsMultiNode || ProgramLayouts.For(bundle.Manifest.Board) is not { } programLayouts)
            {
                return bundle;
            }

            // Resolving referenced files can touch a drive or the network; keep it off the UI thread.
            BundleContainment containment = await Task.Run(() => programLayouts.Containment(bundle, path));
            // A bundle that is already self-contained opens as it is.
            if (containment == BundleContainment.AlreadyContained)
            {
                return bundle;
            }

            // Only the CanRepack outcome asks the user; for any other outcome declined stays false
            // and packing goes ahead without asking.
            bool declined = containment == BundleContainment.CanRepack
                && !await ConfirmDialogAsync(
                    "Pack the program into this layout?",
                    "\"" + bundle.Manifest.Name + "\" names its program and card by where they sit on this PC, " +
                        "so it stops working if they move or the layout is copied to another PC." +
                        "\n\nSELLAREN can pack them into the layout file now and save it over " + Path.GetFileName(path) + ". " +
                        "The layout grows by the size of the card; nothing else in it changes.",
                    "Pack in and save",
                    "Open as it is");
            if (declined)
            {
                return bundle;
            }

            // Packing and writing share one try, so a failure in either returns null and the
            // caller gets no bundle to open.
            try
            {
                // The locator is given this window and the layout path, for use by
                // SelfContainAsync.
                var locator = new DialogFileLocator(this, path);
                var packed = await programLayouts.SelfContainAsync(bundle, path, locator);
                // Writing the file back over the same name is intentional: the point of the
                // repack is that the layout is then entirely self-sufficient.
                await Task.Run(() => LayoutBundleWriter.WriteFile(packed, path));
                // The status text is only updated after the packed bundle has been written back to
                // the same path.
                StatusText.Text = $"Packed the program and card into {Path.GetFileName(path)}.";
                return packed;
            }
            catch (ImportIncompleteException error)
            {
                // For an incomplete import, the error message goes both to the status bar and to
                // an error dialog.
                StatusText.Text = error.Message;
                await ShowErrorDialogAsync("Could not open layout", error.Message);
                return null;
            }
            catch (Exception ex)
            {
                // Other failures are logged with the exception's type name and message before the
                // error dialog names the file.
                OpenLog.Write($"pack: \"{path}\" failed: {ex.GetType().Name}: {ex.Message}");
                await ShowErrorDialogAsync(
                    "Could not save layout",
                    Path.GetFileName(path) + " could not be packed and written:\n\n" + ex.Message);
                return null;
            }
        }
    }
}
