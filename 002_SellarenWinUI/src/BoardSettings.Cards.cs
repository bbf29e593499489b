/*
 * Builds WinUI settings cards. Each public builder creates one input widget (toggle, combobox,
 * slider, button, number box or checkboxes), forwards its change event to a caller callback, and
 * hands it to Build. Build lays out a glyph icon, title and caption in a two-row, three-column
 * grid inside a styled Border. The widget sits at the right of the first row, and an optional body
 * fills the second row. Limit also hooks the NumberBox's inner TextBox through FollowTypedText, so
 * typed values reach the caller while the user is still typing. Build reads three keys from
 * Application.Current.Resources, so those resources must be loaded before any card is built.
 */
namespace Sellaren.WinUI;

using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

// Card widgets for the settings sections: the header/card builders and the shared plumbing they use.
internal static class BoardSettingsCards
{
    #region Sections

    /// <summary>
    /// The cast keeps only the low 16 bits, so only code points up to 0xFFFF map to themselves; for
    /// example, 0xE713 becomes a single char.
    /// </summary>
    public static string Glyph(int codePoint) => ((char)codePoint).ToString();

    public static Border Switch(string glyph, string title, string caption, bool isOn, Action<bool> onToggled)
    {
        var toggle = new ToggleSwitch { IsOn = isOn, IsTabStop = true, AllowFocusOnInteraction = true };
        // IsOn is read when the event fires, so the callback gets the new state rather than the
        // initial isOn.
        toggle.Toggled += (_, _) => onToggled(toggle.IsOn);
        return Build(glyph, title, caption, toggle, null);
    }

    public static Border Note(string glyph, string title, string caption) => Build(glyph, title, caption, null, null);

    /// <summary>A settings card with a combobox.</summary>
    public static Border Choice(string glyph, string title, string caption, IReadOnlyList<string> choices,
        int selected, Action<int> onChanged)
    {
        var box = new ComboBox { MinWidth = 170, IsTabStop = true, AllowFocusOnInteraction = true };
        foreach (var choice in choices)
        {
            box.Items.Add(new ComboBoxItem { Content = choice });
        }

        // Out-of-range input is pulled into range: selected 5 with 3 choices gives 2, and -1 gives
        // 0. With no choices the range collapses to 0..0. The index is set before SelectionChanged
        // is subscribed, so the initial selection never reaches onChanged.
        box.SelectedIndex = Math.Clamp(selected, 0, Math.Max(0, choices.Count - 1));
        box.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected, and that case is filtered out so the
            // callback only receives real item indexes.
            if (box.SelectedIndex >= 0)
            {
                onChanged(box.SelectedIndex);
            }
        };
        return Build(glyph, title, caption, box, null);
    }

    /// <summary>A settings card with a 0-100 slider and a live readout.</summary>
    public static Border Percentage(string glyph, string title, string caption, int value, Action<int> onChanged)
    {
        var readout = new TextBlock { Text = $"{value}%", MinWidth = 44, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        var slider = new Slider { Minimum = 0, Maximum = 100, StepFrequency = 1, Value = value, MinWidth = 220, IsTabStop = true };
        // Value is set in the initializer, before this handler exists, so the initial value is not
        // reported.
        slider.ValueChanged += (_, args) =>
        {
            // The slider reports a double, so it is rounded before use: 42.6 becomes 43, and that
            // number is shown in the readout and passed on.
            var percent = (int)Math.Round(args.NewValue);
            readout.Text = $"{percent}%";
            onChanged(percent);
        };
        var control = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        control.Children.Add(slider);
        control.Children.Add(readout);
        return Build(glyph, title, caption, control, null);
    }

    /// <summary>A settings card whose right side is one action button.</summary>
    public static Border ButtonCard(string glyph, string title, string caption, string label, Action onClick)
    {
        var button = new Button { Content = label, IsTabStop = true };
        button.Click += (_, _) => onClick();
        return Build(glyph, title, caption, button, null);
    }

    /// <summary>
    /// An on-off switch combined with a number box in a row below, with a prefix and a suffix
    /// around the number.
    /// </summary>
    public static Border Limit(string glyph, string title, string caption, bool isOn, Action<bool> onToggled,
        string prefix, int value, int minimum, int maximum, string suffix, Action<int> onValue)
    {
        var toggle = new ToggleSwitch { IsOn = isOn, IsTabStop = true, AllowFocusOnInteraction = true };
        toggle.Toggled += (_, _) => onToggled(toggle.IsOn);
        var number = new NumberBox
        {
            Minimum = minimum,
            Maximum = maximum,
            Value = value,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            SmallChange = Math.Max(1, (maximum - minimum) / 1000),
            LargeChange = Math.Max(1, (maximum - minimum) / 200),
            MinWidth = 190,
            IsTabStop = true,
            AllowFocusOnInteraction = true
        };
        number.ValueChanged += (_, args) =>
        {
            // NumberBox reports NaN when its text is cleared, and skipping it leaves the caller's
            // last value in place.
            if (!double.IsNaN(args.NewValue))
            {
                // Clamping after rounding keeps every reported value inside minimum..maximum.
                onValue(Math.Clamp((int)Math.Round(args.NewValue), minimum, maximum));
            }
        };
        // Values now arrive by two paths, typed text and committed Value, so onValue can fire
        // several times for one edit and must tolerate repeats.
        FollowTypedText(number, minimum, maximum, onValue);
        var control = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        control.Children.Add(new TextBlock { Text = prefix, VerticalAlignment = VerticalAlignment.Center });
        control.Children.Add(number);
        control.Children.Add(new TextBlock { Text = suffix, VerticalAlignment = VerticalAlignment.Center });
        // The toggle takes the control slot, and the number row goes in the body slot, placing it
        // below the title and switch.
        return Build(glyph, title, caption, toggle, control);
    }

    /// <summary>A stack of on-off boxes with captions.</summary>
    public static Border Checklist(string glyph, string title, string caption,
        IReadOnlyList<(string Caption, bool IsChecked)> items, Action<int, bool> onChanged)
    {
        var list = new StackPanel { Spacing = 2 };
        for (var i = 0; i < items.Count; i++)
        {
            // A per-iteration copy is needed because the for variable is shared; capturing i
            // directly would pass items.Count to every handler.
            var index = i;
            var box = new CheckBox { Content = items[i].Caption, IsChecked = items[i].IsChecked };
            // Click is raised by user interaction and not by setting IsChecked in code.
            // GetValueOrDefault maps the indeterminate null state to false.
            box.Click += (_, _) => onChanged(index, box.IsChecked.GetValueOrDefault());
            list.Children.Add(box);
        }
        return Build(glyph, title, caption, null, list);
    }

    #endregion

    #region Shared plumbing

    /// <summary>
    /// Settles a typed <see cref="NumberBox"/>'s value from its edit box on the edit box's own
    /// <c>TextChanged</c> event, which carries the complete typed text. The inner TextBox may not
    /// exist yet when <c>Loaded</c> fires, so the one-shot hook is retried on every
    /// <c>LayoutUpdated</c> until it attaches.
    /// </summary>
    private static void FollowTypedText(NumberBox number, int minimum, int maximum, Action<int> onValue)
    {
        // The local function captures this flag, so the Loaded and LayoutUpdated handlers share it
        // and TextChanged is attached at most once.
        var hooked = false;
        void TryHook()
        {
            if (hooked)
            {
                return;
            }

            // No TextBox exists until the template has been applied, so this returns and waits for
            // a later event.
            if (FindDescendant<TextBox>(number) is not { } inner)
            {
                return;
            }

            hooked = true;
            inner.TextChanged += (_, _) =>
            {
                // Current-culture parsing with NumberStyles.Number accepts the user's group and
                // decimal separators, so en-US "1,234" gives 1234. Partial text such as "-" fails
                // to parse and is ignored.
                if (double.TryParse(inner.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var value))
                {
                    onValue(Math.Clamp((int)Math.Round(value), minimum, maximum));
                }
            };
        }

        number.Loaded += (_, _) => TryHook();
        // LayoutUpdated keeps firing for as long as the control lives, and the hooked check makes
        // every call after the first return at once.
        number.LayoutUpdated += (_, _) => TryHook();
    }

    /// <summary>
    /// Depth-first pre-order search that returns the first match, descending into each child before
    /// moving to its next sibling; it returns null when nothing matches.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T found)
            {
                return found;
            }

            if (FindDescendant<T>(child) is { } match)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// A settings card whose main control is the caller's own widget. The glyph, title and caption
    /// layout is the same as <see cref="Switch"/>'s, only the control widget differs.
    /// </summary>
    public static Border Custom(string glyph, string title, string caption, UIElement control, UIElement? body)
        => Build(glyph, title, caption, control, body);

    /// <summary>The shared card shell: glyph, title and caption, an optional widget, an optional body row.</summary>
    private static Border Build(string glyph, string title, string caption, UIElement? control, UIElement? body)
    {
        // The columns are the icon (auto), the text (fills the rest) and the widget (auto). The
        // rows are the header and the optional body.
        var grid = new Grid { ColumnSpacing = 14, RowSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var icon = new FontIcon
        {
            Glyph = glyph,
            FontSize = 20,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"]
        };
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var text = new StackPanel { Spacing = 1 };
        text.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock
        {
            Text = caption,
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["ChromeCaptionStyle"]
        });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        if (control != null)
        {
            // The cast requires control to be a FrameworkElement, which every builder here passes
            // in.
            Grid.SetColumn((FrameworkElement)control, 2);
            grid.Children.Add(control);
        }

        if (body != null)
        {
            // The body starts in column 1 and spans two columns, so it lines up under the title
            // rather than the icon.
            Grid.SetRow((FrameworkElement)body, 1);
            Grid.SetColumn((FrameworkElement)body, 1);
            Grid.SetColumnSpan((FrameworkElement)body, 2);
            grid.Children.Add(body);
        }

        return new Border
        {
            Style = (Style)Application.Current.Resources["ChromeCardStyle"],
            Child = grid
        };
    }

    #endregion
}
