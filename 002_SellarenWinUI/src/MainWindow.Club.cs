using Sellaren.Layout;
using Sellaren.Layout.Import;
using Sellaren.Layout.Linked;
using Sellaren.WinUI.Interop;

namespace Sellaren.WinUI;

/// <summary>
/// Linked cabinets and clubs: a new linked cabinet built from a master and a station, a station
/// taken off a saved one, and a one-window club written back to its file.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Asks for the master and a station, composes them into one linked layout with the seats the
    /// master's folder suggests, saves it where the user says and restarts the cabinet on it.
    /// </summary>
    private async Task NewLinkedCabinetAsync()
    {
        if (_dirty && !await ConfirmDiscardAsync()) return;
        if (await PickLinkedSourceAsync("Choose the master layout") is not { } master) return;
        if (LinkedLayouts.For(master.Layout) is not { } linked)
        {
            await ShowErrorDialogAsync("Cannot link this layout",
                $"SELLAREN cannot link {master.Layout.Manifest.Board} machines; a linked cabinet needs a board with linked layouts.");
            return;
        }
        if (await PickLinkedSourceAsync("Choose a station layout") is not { } station) return;

        var check = linked.CheckPair(master.Layout, station.Layout);
        if (check.Verdict == LinkedPairVerdict.Refused)
        {
            await ShowErrorDialogAsync("These layouts do not link", check.Message);
            return;
        }
        if (check.Verdict == LinkedPairVerdict.AllowedWithWarning
            && !await ConfirmDialogAsync("Link them anyway?", check.Message, "Link", "Cancel"))
        {
            return;
        }

        // The count includes the master, as Compose takes it.
        int stations = Math.Clamp(linked.SuggestSeating(master.Layout, master.Path).Stations, linked.MinStations, linked.MaxStations);
        LayoutBundle composed;
        try
        {
            composed = linked.Compose(master.Layout, station.Layout, stations);
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or InvalidOperationException)
        {
            await ShowErrorDialogAsync("Could not build the linked cabinet", ex.Message);
            return;
        }

        var path = FileDialog.PickSaveFile(_hwnd, LayoutsFolder(), composed.Manifest.Name + ".sellaren",
            [new("SELLAREN layout", "*.sellaren")], "sellaren", "Save the linked cabinet");
        if (path is null) return;
        WriteLinkedAndRestart(composed, path, $"made with {stations} stations");
    }

    /// <summary>Takes the last station off the saved linked cabinet, writes it and restarts on it.</summary>
    private async Task RemoveLinkedStationAsync()
    {
        var linked = RunningLinked;
        if (linked is null || !RunningLayoutIsLinked())
        {
            StatusText.Text = "Remove Station is only available for a linked cabinet.";
            return;
        }
        if (await ReadSavedLinkedCabinetAsync("Remove Station", linked) is not { } saved)
        {
            return;
        }
        var (_, savePath, bundle) = saved;
        if (!linked.CanRemoveStation(bundle))
        {
            StatusText.Text = $"A linked cabinet keeps at least {linked.MinStations} stations.";
            return;
        }
        // Seats are numbered from the master at 1, so the last one is the station added last.
        int seat = linked.Seats(bundle).Count;
        if (!await ConfirmDialogAsync(
            "Remove a station?",
            "The cabinet's last station is taken off. The change is written to "
                + $"{Path.GetFileName(savePath)} and the cabinet restarts on it, because a running machine cannot lose a seat. "
                + "It is not an editor undo step; Add Station puts one back.",
            "Remove station",
            "Cancel"))
        {
            return;
        }

        LayoutBundle updated;
        try
        {
            updated = linked.RemoveStation(bundle, seat);
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or InvalidOperationException)
        {
            await ShowErrorDialogAsync("Could not remove a station", ex.Message);
            return;
        }

        WriteLinkedAndRestart(updated, savePath, "one station smaller");
    }

    /// <summary>
    /// Writes the one-window club back to its file: the master's layout with every station's under
    /// it, each as edited. A club opened from a legacy file is saved as a .sellaren beside the
    /// conversions and carries on from that; the legacy file is never written.
    /// </summary>
    private void SaveClub()
    {
        string? opened = _masterContext.CurrentFilePath;
        if (opened is null) return;
        string? target = ImportPlatforms.IsLegacy(opened) ? LegacySaveTarget(opened) : opened;
        if (target is null || (target != opened && File.Exists(target)))
        {
            StatusText.Text = $"{Path.GetFileName(opened)} is never changed, and its SELLAREN copy could not be made.";
            return;
        }
        try
        {
            var stations = _stationContexts.Select(station => NodeBundle(station, null)).ToList();
            LayoutBundleWriter.WriteFile(NodeBundle(_masterContext, stations), target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = "Save failed: " + ex.Message;
            return;
        }
        _masterContext.CurrentFilePath = target;
        foreach (var node in _stationContexts.Prepend(_masterContext))
        {
            node.BaselineManifest = node.WorkingManifest;
            node.Dirty = false;
        }
        _autosaveDirty = false;
        AddRecentFile(target, false);
        UpdateTitle();
        StatusText.Text = $"Saved {Path.GetFileName(target)}";
    }

    /// <summary>One node as its file holds it: the manifest as edited over what the node was loaded with.</summary>
    private static LayoutBundle NodeBundle(NodeContext node, IReadOnlyList<LayoutBundle>? stations) =>
        LayoutBundle.Rebuild(node.WorkingManifest, node.Document.Assets, node.Document.Roms, node.Document.ProfileJson,
            node.Document.VariantProfiles, node.Document.OtherEntries, stations);
}
