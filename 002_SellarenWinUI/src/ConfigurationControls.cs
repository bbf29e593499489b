/*
 * Builds the WinUI controls and layout panels that configuration forms are assembled from. Each
 * input control takes a callback that runs on every change but receives no value. Callers
 * therefore keep the returned control and read it back later: number boxes through Read, and DIP
 * banks through the switch array handed out by DipBank and decoded by Bits.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UColor = Microsoft.UI.ColorHelper;

namespace Sellaren.WinUI;

internal static class ConfigurationControls
{
    public static TextBlock Header(string text) => new()
    {
        Text = text,
        FontSize = 14,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        Margin = new Thickness(0, 8, 0, 0),
    };

    public static TextBlock Caption(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Opacity = 0.75,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Starts collapsed and without text, so the caller must set Text and make it visible before
    /// anything shows.
    /// </summary>
    public static TextBlock Error() => new()
    {
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(UColor.FromArgb(255, 255, 107, 107)),
        Visibility = Visibility.Collapsed,
    };

    public static NumberBox Number(string header, int value, int minimum, int maximum, Action changed)
    {
        var box = new NumberBox
        {
            Header = header,
            Minimum = minimum,
            Maximum = maximum,
            Value = value,
            SmallChange = 1,
            LargeChange = 4,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 160,
        };
        // Event arguments are discarded; the callback only signals that something changed, and the
        // current value must be read from the box.
        box.ValueChanged += (_, _) => changed();
        return box;
    }

    public static NumberBox OptionalNumber(string header, int? value, int minimum, int maximum, Action changed)
    {
        // A missing value is first passed in as 0 to satisfy Number, then replaced with NaN, which
        // the box shows as empty with the "not set" placeholder.
        var box = Number(header, value ?? 0, minimum, maximum, changed);
        box.PlaceholderText = "not set";
        if (value is null)
            box.Value = double.NaN;
        return box;
    }

    /// <summary>
    /// NaN (an empty box) reads back as null. Other values are rounded with Math.Round's default
    /// to-even rule, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    public static int? Read(NumberBox box)
        => double.IsNaN(box.Value) ? null : (int)Math.Round(box.Value);

    public static ToggleSwitch Toggle(string header, bool on, Action changed)
    {
        var toggle = new ToggleSwitch
        {
            Header = header,
            IsOn = on,
        };
        toggle.Toggled += (_, _) => changed();
        return toggle;
    }

    /// <summary>
    /// Switch at index i shows bit i of value and is labelled firstSwitch + i. For example,
    /// firstSwitch 1 with value 5 (binary 101) turns on the switches labelled 1 and 3. Bits above
    /// the eighth are ignored, and the out array is what Bits later reads back.
    /// </summary>
    public static FrameworkElement DipBank(string header, int value, int firstSwitch, Action changed, out ToggleSwitch[] switches)
    {
        var bank = new Grid { ColumnSpacing = 4 };
        switches = new ToggleSwitch[8];
        for (var index = 0; index < 8; index++)
        {
            bank.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var switched = new ToggleSwitch
            {
                Header = (firstSwitch + index).ToString(CultureInfo.InvariantCulture),
                IsOn = (value & (1 << index)) != 0,
                OnContent = string.Empty,
                OffContent = string.Empty,
                MinWidth = 0,
                Width = 52,
            };
            switched.Toggled += (_, _) => changed();
            Grid.SetColumn(switched, index);
            bank.Children.Add(switched);
            switches[index] = switched;
        }
        // A bank that doesn't fit says so with a scrollbar rather than cutting the
        // far end of switch 8 off at whatever width this form happens to be wearing.
        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(new TextBlock { Text = header });
        stack.Children.Add(new ScrollViewer
        {
            Content = bank,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollMode = ScrollMode.Disabled,
        });
        return stack;
    }

    /// <summary>
    /// Inverse of DipBank: each switch that is on sets the bit at its index, so the switches at
    /// indexes 0 and 2 give 5. An empty list gives 0.
    /// </summary>
    public static int Bits(IReadOnlyList<ToggleSwitch> switches)
    {
        var bits = 0;
        for (var index = 0; index < switches.Count; index++)
            if (switches[index].IsOn)
                bits |= 1 << index;
        return bits;
    }

    public static StackPanel Stack(params UIElement[] children)
    {
        var stack = new StackPanel { Spacing = 10 };
        foreach (var child in children)
            stack.Children.Add(child);
        return stack;
    }

    /// <summary>
    /// Each child gets a 176-wide cell and the row wraps when space runs out; a 160-wide NumberBox
    /// fits inside one cell.
    /// </summary>
    public static FrameworkElement Row(params UIElement[] children)
    {
        var panel = new VariableSizedWrapGrid
        {
            Orientation = Orientation.Horizontal,
            ItemWidth = 176,
        };
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }

    public static Button ActionButton(string text, Action click)
    {
        var button = new Button { Content = text };
        button.Click += (_, _) => click();
        return button;
    }
}
