/*
 * Shows a formatted video survey report as read-only, unwrapped monospace text in a scrolling
 * dialog, with a button that copies the whole text to the clipboard.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Cabinet;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Harness.Soak;
using Sellaren.Core.Devices;
using Sellaren.Layout;
using Sellaren.WinUI.Rendering;
namespace Sellaren.WinUI;
public sealed partial class MainWindow
{
    private async Task ShowTouchSurveyReportAsync(VideoSurveyReport report)
    {
        // The report is formatted once; the same string feeds both the text box and the copy
        // button.
        string text = VideoSurvey.Format(report);
        var textbox = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = MonoFont,
            FontSize = ScaleFontSize(12),
            MinWidth = ScaleMetric(620),
            MinHeight = ScaleMetric(360),
            Text = text,
        };
        // The text does not wrap, so long lines are reached through the scroller's horizontal bar.
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = textbox,
        };
        var copyButton = new Button { Content = "Copy all" };
        // The button reads "Copied" and is disabled for 1.2 seconds, then restored, so repeated
        // clicks cannot overlap while the delay runs.
        copyButton.Click += async (_, _) =>
        {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(text);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            copyButton.Content = "Copied";
            copyButton.IsEnabled = false;
            await Task.Delay(1200);
            copyButton.Content = "Copy all";
            copyButton.IsEnabled = true;
        };
        var dialog = new ContentDialog
        {
            XamlRoot = this.Content.XamlRoot,
            Title = F("touch_survey_result_title"),
            CloseButtonText = F("touch_survey_done"),
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    scroller,
                    copyButton,
                },
            },
            DefaultButton = ContentDialogButton.Close,
        };
        // The dialog has only a close button, so its result is not examined.
        await dialog.ShowAsync();
    }
}
