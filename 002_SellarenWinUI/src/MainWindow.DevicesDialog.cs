/*
 * Opens a modal dialog around a FitmentEditor. The editor is seeded with the current manifest and,
 * when the active node's bundle has a runnable program, its loaded board set. The dialog has a
 * device list on the left, add and remove buttons and an issues line below it, and a page on the
 * right for one device. All of these share one captured selected id. Every edit goes through the
 * editor and then calls Rebuild, which refills the list, redraws the page and re-runs validation.
 * After Done, a DevicesAction built from the old and new device JSON is applied and pushed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sellaren.Core.Devices;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.WinUI;

// The game's device table, GUI side: one combo per point-role family and one
// setting editor per field, both through the fitment facade, never a byte offset.
// Done puts the edited fitment into the layout, as one undo step.

public sealed partial class MainWindow
{
    /// <summary>
    /// Edits a copy of the layout's device fitment. The layout changes only on Done; Revert and
    /// Cancel change nothing.
    /// </summary>
    private async Task ShowDevicesAsync()
    {
        // With no catalogue for the board the method only sets a status message and returns, so no
        // dialog is opened.
        if (DeviceCatalogues.For(_workingManifest.Board) is not { } catalogue)
        {
            StatusText.Text = "This board has no device catalogue, so there are no devices to fit.";
            return;
        }
        LayoutBundle loaded = NodeBundle(_active, null);
        // The board set is loaded only when HasRunnableProgram reports one in the bundle;
        // otherwise the editor is given null.
        FitmentEditor editor = new(catalogue, BuildCurrentManifest(), BoardSets.HasRunnableProgram(loaded) ? BoardSets.Load(loaded) : null);
        // Selection starts on the first device, or null when the fitment is empty, in which case
        // the page shows the prompt text.
        string? selected = editor.Devices.FirstOrDefault()?.Id;

        ListBox list = new();
        StackPanel page = new();
        TextBlock issues = new() { Foreground = new SolidColorBrush(Colors.OrangeRed), TextWrapping = TextWrapping.Wrap };

        // Refills the list, marking the item whose id equals selected, redraws the page, then
        // replaces the issues text with one "id: message" line per issue, or clears it when
        // validation finds none.
        void Rebuild()
        {
            list.Items.Clear();
            foreach (DeviceFitment d in editor.Devices)
            {
                list.Items.Add(new ListBoxItem { Content = $"{d.Id} ({d.Kind})", Tag = d.Id, IsSelected = d.Id == selected });
            }
            ShowSelectedDevice();
            IReadOnlyList<FitmentIssue> found = editor.Validate();
            issues.Text = found.Count == 0 ? string.Empty : string.Join("\n", found.Select(i => i.DeviceId + ": " + i.Message));
        }

        void ShowSelectedDevice()
        {
            PanelFocus.MoveOutOf(page, list, null, "DevicePageFocus");
            page.Children.Clear();
            // Null when nothing is selected or the selected id no longer exists, for example just
            // after a failed add or a removal.
            DeviceFitment? device = editor.Devices.FirstOrDefault(d => d.Id == selected);
            if (device is null)
            {
                page.Children.Add(new TextBlock { Text = "Add a device, or pick one to edit." });
                return;
            }

            TextBox idBox = new() { Header = "Id", Text = device.Id };
            // Rename runs when the box loses focus. The trimmed text becomes the selection so
            // Rebuild can re-mark the renamed item. If Rename throws InvalidOperationException,
            // the message is shown and Rebuild is skipped: selected keeps the old id and the box
            // keeps the rejected text.
            idBox.LostFocus += (_, _) =>
            {
                try
                {
                    editor.Rename(device.Id, idBox.Text);
                    selected = idBox.Text.Trim();
                }
                catch (InvalidOperationException e)
                {
                    issues.Text = e.Message;
                    return;
                }
                Rebuild();
            };
            page.Children.Add(idBox);

            ComboBox iface = new() { Header = "Interface", HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (string i in editor.Interfaces(device.Kind))
            {
                iface.Items.Add(i);
            }
            iface.SelectedItem = device.Interface;
            iface.SelectionChanged += (_, _) =>
            {
                // The handler is attached after the initial SelectedItem is set, and picking the
                // current interface again is ignored, so only a real change reaches SetInterface.
                if (iface.SelectedItem is string name && name != device.Interface)
                {
                    editor.SetInterface(device.Id, name);
                    Rebuild();
                }
            };
            page.Children.Add(iface);

            IReadOnlyList<ConnectionPoint> family = editor.Points(device);
            // Each role is matched to candidate points by its text before the first '.', so a role
            // "a.b" lists the points whose Role is "a". A role with no candidates gets no combo
            // and cannot be changed here.
            foreach ((string role, string point) in device.ToConnection().Points)
            {
                string prefix = role.Split('.')[0];
                List<ConnectionPoint> options = family.Where(p => p.Role == prefix).ToList();
                if (options.Count == 0)
                {
                    continue;
                }
                ComboBox combo = new() { Header = role, HorizontalAlignment = HorizontalAlignment.Stretch, IsEditable = false };
                foreach (ConnectionPoint o in options)
                {
                    combo.Items.Add(o.Name);
                }
                combo.SelectedItem = point;
                combo.SelectionChanged += (_, _) =>
                {
                    if (combo.SelectedItem is string name && name != point)
                    {
                        editor.SetPoint(device.Id, role, name);
                        Rebuild();
                    }
                };
                // The tooltip describes the point fitted when the page was built, or is empty if
                // that point is not among the options. Every change rebuilds the page, which
                // refreshes it.
                string tip = options.FirstOrDefault(o => o.Name == point)?.Description ?? string.Empty;
                ToolTipService.SetToolTip(combo, tip);
                page.Children.Add(combo);
            }

            // One text box per setting; settings whose JSON kind is an object or array accept
            // multi-line input.
            foreach (SettingField f in editor.Fields(device.Id))
            {
                TextBox box = new()
                {
                    Header = f.Name,
                    Text = f.Text,
                    AcceptsReturn = f.Kind is JsonValueKind.Object or JsonValueKind.Array,
                };
                box.LostFocus += (_, _) =>
                {
                    // Leaving the box with its text unchanged skips SetSetting and the rebuild, so
                    // tabbing through the fields costs nothing.
                    if (box.Text == f.Text)
                    {
                        return;
                    }
                    try
                    {
                        editor.SetSetting(device.Id, f.Name, box.Text);
                    }
                    catch (Exception e) when (e is FormatException or System.Text.Json.JsonException)
                    {
                        issues.Text = e.Message;
                        return;
                    }
                    Rebuild();
                };
                page.Children.Add(box);
            }
        }

        list.SelectionChanged += (_, _) =>
        {
            // Rebuild sets IsSelected on the matching item, which can raise this event; the id !=
            // selected check stops that from redrawing the page a second time.
            if (list.SelectedItem is ListBoxItem { Tag: string id } && id != selected)
            {
                selected = id;
                ShowSelectedDevice();
            }
        };

        StackPanel add = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Offers add buttons only for the four listed kinds that have at least one interface in
        // the catalogue. A click adds the device, selects it and rebuilds.
        foreach (DeviceKind picked in new[] { DeviceKind.Reel, DeviceKind.Hopper, DeviceKind.CoinMech, DeviceKind.Lamps }.Where(k => editor.Interfaces(k).Count > 0))
        {
            Button b = new() { Content = F("devices_add", picked) };
            b.Click += (_, _) =>
            {
                selected = editor.Add(picked).Id;
                Rebuild();
            };
            add.Children.Add(b);
        }
        Button remove = new() { Content = "Remove" };
        remove.Click += (_, _) =>
        {
            // After a removal the selection falls back to the first remaining device, or to null
            // when none are left.
            if (selected != null && editor.Remove(selected))
            {
                selected = editor.Devices.FirstOrDefault()?.Id;
                Rebuild();
            }
        };
        add.Children.Add(remove);

        ContentDialog dialog = new()
        {
            XamlRoot = this.Content.XamlRoot,
            Title = F("devices_title"),
            Width = ScaleMetric(LayoutProfile.Current.DialogW),
            Height = ScaleMetric(LayoutProfile.Current.DialogH),
            PrimaryButtonText = F("done"),
            SecondaryButtonText = F("revert"),
            CloseButtonText = F("cancel"),
            DefaultButton = ContentDialogButton.Primary,
            Content = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(ScaleMetric(LayoutProfile.Current.PickerW)) },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(ScaleMetric(10)) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                },
                Children =
                {
                    list,
                    add,
                    issues,
                },
            },
        };
        ((Grid)dialog.Content).Children[0].SetValue(Grid.ColumnProperty, 0);
        ((Grid)dialog.Content).Children[0].SetValue(Grid.RowSpanProperty, 3);
        // Column 0 holds the list across all three rows. Column 1 holds the buttons in row 1.
        // Column 2 is a fixed 10-unit gap. The issues text sits in row 2 spanning columns 1 to 3,
        // and the page sits in column 3 across all rows.
        add.SetValue(Grid.ColumnProperty, 1);
        add.SetValue(Grid.RowProperty, 1);
        issues.SetValue(Grid.ColumnProperty, 1);
        issues.SetValue(Grid.ColumnSpanProperty, 3);
        issues.SetValue(Grid.RowProperty, 2);
        page.SetValue(Grid.ColumnProperty, 3);
        page.SetValue(Grid.RowSpanProperty, 3);
        ((Grid)dialog.Content).Children.Add(page);

        // The dialog stays open while the fitment is invalid.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Cancelling the click keeps the dialog open; the reasons are already on the issues
            // line because every edit re-runs validation.
            if (editor.Validate().Count > 0)
            {
                args.Cancel = true;
            }
        };
        // Fills the list and page before the dialog is first shown.
        Rebuild();
        ContentDialogResult result = await dialog.ShowAsync();
        // Done puts the edited fitment into the layout as one undo step; Revert and Cancel leave
        // the layout's fitment as it was.
        if (result == ContentDialogResult.Primary && editor.Changed)
        {
            // The new device JSON comes from applying the edits to a manifest built at this point.
            // Redo is called before PushAction so the change takes effect now, with the old JSON
            // kept for undo. When editor.Changed is false, Done records nothing.
            var action = new DevicesAction(this, _workingManifest.DevicesForJson, editor.Apply(BuildCurrentManifest()).DevicesForJson);
            action.Redo();
            PushAction(action);
        }
    }
}
