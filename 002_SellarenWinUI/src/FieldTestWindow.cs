/*
 * Shows two NumberBoxes of different widths and a plain TextBox, then walks through them once when
 * the window loads. For each field in turn it gives keyboard focus, waits, renders the whole panel
 * to a PNG in the temp folder and appends the composition geometry of the field's inner text parts
 * to a shared log. It writes the log, or the exception text if any step throws, to a temp file. It
 * then closes the application. Each field follows the same order: focus, delay, capture, dump.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Sellaren.WinUI;

/// <summary>
/// Diagnostic for the field triage: renders a narrow (130) and a wide (190)
/// NumberBox plus a control TextBox, captures each field while focused, and
/// reports the composition-visual geometry of the inner TextBox. Nothing is
/// written under the user data roots.
/// </summary>
internal sealed class FieldTestWindow : Window
{
    /// <summary>
    /// The render target for every capture, so each PNG shows all three fields side by side.
    /// </summary>
    private readonly StackPanel _root;
    private readonly NumberBox _narrow;
    private readonly NumberBox _wide;
    private readonly TextBox _textBox;

    public static bool IsRequested() => CommandLineArgs.HasFlag("--fieldtest");

    /// <summary>
    /// For example, "narrow-focused" becomes sellaren-fieldtest-narrow-focused.png in the temp
    /// folder, overwritten on each run.
    /// </summary>
    private static string OutPath(string name) =>
        Path.Combine(Path.GetTempPath(), $"sellaren-fieldtest-{name}.png");

    public FieldTestWindow()
    {
        _narrow = MakeBox("Narrow (130)", 4, 130);
        _wide = MakeBox("Wide (190)", 4, 190);
        _textBox = new TextBox { Header = "TextBox", Text = "hello", Width = 130 };

        _root = new StackPanel
        {
            Spacing = 12,
            Padding = new Thickness(24),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 33, 27, 18)),
        };
        _root.Children.Add(_narrow);
        _root.Children.Add(_wide);
        _root.Children.Add(_textBox);
        Content = _root;
        // The walk waits for Loaded because focusing, rendering and searching template children
        // all need the tree realized first.
        _root.Loaded += OnLoaded;
    }

    /// <summary>
    /// Both boxes start at 4 inside the 1 to 12 range, with inline spin buttons, so only the width
    /// differs between them.
    /// </summary>
    private static NumberBox MakeBox(string header, double value, double width)
    {
        return new NumberBox
        {
            Header = header,
            Minimum = 1,
            Maximum = 12,
            Value = value,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            Width = width,
        };
    }

    /// <summary>
    /// An async void handler, so every failure is caught here rather than escaping to the
    /// dispatcher.
    /// </summary>
    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            var log = new StringBuilder();

            _narrow.Focus(FocusState.Keyboard);
            // Gives focus and its visual changes 800 ms to settle before the frame is captured.
            await Task.Delay(800);
            await CaptureAsync(_root, "narrow-focused");
            DumpComposition(_narrow, "narrow (130) focused", log);

            _wide.Focus(FocusState.Keyboard);
            await Task.Delay(800);
            await CaptureAsync(_root, "wide-focused");
            DumpComposition(_wide, "wide (190) focused", log);

            _textBox.Focus(FocusState.Keyboard);
            await Task.Delay(800);
            await CaptureAsync(_root, "textbox-focused");
            DumpComposition(_textBox, "TextBox focused", log);

            // Reached only when all three steps succeed; any throw skips this and writes the error
            // file instead.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "sellaren-fieldtest-state.txt"), log.ToString());
        }
        catch (Exception ex)
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "sellaren-fieldtest-error.txt"), ex.ToString());
        }
        finally
        {
            // Runs on success and on failure alike, so the window never stays open after one pass.
            Application.Current.Exit();
        }
    }

    /// <summary>
    /// RenderTargetBitmap capture, written under the system temp folder only.
    /// </summary>
    private static async Task CaptureAsync(UIElement element, string name)
    {
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(element);
        // RenderTargetBitmap yields BGRA8 premultiplied pixels, which is why the encoder below is
        // given that format.
        var pixels = (await bitmap.GetPixelsAsync()).ToArray();
        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            (uint)bitmap.PixelWidth,
            (uint)bitmap.PixelHeight,
            96,
            96,
            pixels);
        await encoder.FlushAsync();
        // Rewinds after encoding; without it the copy would start at the end and write an empty
        // file.
        stream.Seek(0);
        using var file = File.Create(OutPath(name));
        await stream.AsStreamForRead().CopyToAsync(file);
    }

    private static void DumpComposition(Control field, string label, StringBuilder log)
    {
        log.AppendLine($"---- {label} ----");
        // A TextBox is measured directly; a NumberBox is searched for the first TextBox in its
        // template.
        var input = field as TextBox ?? FindDescendant<TextBox>(field);
        if (input is null)
        {
            log.AppendLine("  inner TextBox NOT FOUND");
            return;
        }

        DumpVisual(input, "InputBox", log);
        // These are template part names looked up by Name, so a template without them just ends
        // the dump early.
        var contentElement = FindDescendantByName(input, "ContentElement");
        if (contentElement is not null)
        {
            DumpVisual(contentElement, "ContentElement", log);
            var presenter = FindDescendantByName(contentElement, "ScrollContentPresenter");
            if (presenter is not null)
            {
                DumpVisual(presenter, "ScrollContentPresenter", log);
                var count = VisualTreeHelper.GetChildrenCount(presenter);
                for (var i = 0; i < count; i++)
                {
                    // Every UIElement child of the presenter is logged, labelled with its runtime
                    // type.
                    if (VisualTreeHelper.GetChild(presenter, i) is UIElement child)
                    {
                        DumpVisual(child, $"text view ({child.GetType().Name})", log);
                    }
                }
            }
        }
    }

    private static void DumpVisual(UIElement element, string label, StringBuilder log)
    {
        var visual = ElementCompositionPreview.GetElementVisual(element);
        // Puts layout size beside the composition visual's size, so a visual that is hidden or
        // sized differently from its layout size shows up in the log.
        var actual = element is FrameworkElement fe ? $"actual={fe.ActualWidth:0.##}x{fe.ActualHeight:0.##}" : "actual=n/a";
        log.AppendLine($"  {label}: {actual} visualSize={visual.Size.X:0.##}x{visual.Size.Y:0.##} " +
                       $"opacity={visual.Opacity:0.##} isVisible={visual.IsVisible}");
    }

    /// <summary>
    /// Depth-first search that returns the first match, or null when there is none; the root itself
    /// is never tested.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root)
        where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T found)
            {
                return found;
            }

            var nested = FindDescendant<T>(child);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Same depth-first, first-match walk as FindDescendant, matching on the exact Name instead of
    /// on type.
    /// </summary>
    private static FrameworkElement? FindDescendantByName(DependencyObject root, string name)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement fe && fe.Name == name)
            {
                return fe;
            }

            var nested = FindDescendantByName(child, name);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }
}
