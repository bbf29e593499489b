using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Sellaren.WinUI;

/// <summary>Dialog helpers: queued ContentDialogs and the open-dialog wait.</summary>
public sealed partial class MainWindow
{
    /// <summary>Shows a dialog waiting until no other ContentDialog is open for the window, then shows
    /// it. A dialog popped up behind another must not fail the action that raised it, and must not try to
    /// share the single open-dialog slot.</summary>
    internal System.Threading.Tasks.Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog) =>
        _dialogQueue.EnqueueAsync(() => { dialog.XamlRoot ??= RootGrid.XamlRoot; return dialog.ShowAsync().AsTask(); });

    /// <summary>Completes once no ContentDialog is open for this window.</summary>
    static async System.Threading.Tasks.Task WhenNoDialogOpenAsync(XamlRoot? root)
    {
        ContentDialog? waitedFor = null;
        while (root != null)
        {
            var open = OpenDialogOn(root);
            // The same dialog still reported open after its Closed event ends the wait, rather
            // than waiting on it forever.
            if (open == null || open == waitedFor) break;
            waitedFor = open;
            var closed = new System.Threading.Tasks.TaskCompletionSource();
            open.Closed += Closed;
            try
            {
                // Checked again after subscribing: a dialog that closed in between would never
                // raise Closed, and the wait would hang.
                if (OpenDialogOn(root) == open) await closed.Task;
            }
            finally { open.Closed -= Closed; }

            void Closed(ContentDialog sender, ContentDialogClosedEventArgs args) => closed.TrySetResult();
        }
    }

    static ContentDialog? OpenDialogOn(XamlRoot root) => VisualTreeHelper.GetOpenPopupsForXamlRoot(root)
        .Select(popup => popup.Child).OfType<ContentDialog>().FirstOrDefault();
}
