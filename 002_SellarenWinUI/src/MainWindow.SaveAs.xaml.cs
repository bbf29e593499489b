/*
 * Saves a copy of the open club under a file the user picks, then reopens the app on that copy. It
 * saves the club, reads the saved bundle back from disk, clones it through its linked layouts,
 * writes the clone and records it as a recent file.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Sellaren.Layout;
using Sellaren.Layout.Linked;

namespace Sellaren.WinUI;

public sealed partial class MainWindow : Window, ILayoutDesignerHost
{
    private async System.Threading.Tasks.Task SaveAs()
    {
        var path = _masterContext.CurrentFilePath;
        // Without a saved path there is nothing to read back, so the method stops here.
        if (path is null)
        {
            StatusText.Text = "This club has no saved file to copy.";
            return;
        }
        SaveClub();
        LayoutBundle bundle;
        try { bundle = LayoutBundleReader.ReadFile(path); }
        catch (Exception ex) { await ShowErrorDialogAsync("Could not read club", ex.Message); return; }
        var picker = new Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
            SuggestedFileName = bundle.Manifest.Name + ".sellaren",
        };
        picker.FileTypeChoices.Add("SELLAREN layout", new List<string> { ".sellaren" });
        // A desktop WinUI picker must be tied to the window handle before it is shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, _hwnd);
        var file = await picker.PickSaveFileAsync();
        // If the user cancels the picker, the result is null and nothing is written.
        if (file is null) return;
        // If there are no linked layouts, this throws; the throw is not caught in this method.
        var copy = LinkedLayouts.For(bundle)?.CloneForSaveAs(bundle)
            ?? throw new InvalidOperationException("A club's board has no linked layouts.");
        try { LayoutBundleWriter.WriteFile(copy, file.Path); }
        catch (Exception ex) { await ShowErrorDialogAsync("Could not save copy", ex.Message); return; }
        AddRecentFile(file.Path, false);
        RelaunchWith(file.Path);
    }
}
