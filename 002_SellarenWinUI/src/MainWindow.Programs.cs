using Microsoft.UI.Xaml;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Layout;
using Sellaren.Core.Boards.Electrocoin.Harness.Profiler;
using Sellaren.Layout.Bundles;
using Sellaren.WinUI.Interop;

namespace Sellaren.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// What a board is given to build a layout from a program: the layouts and roms folders, the
    /// files located for the program before and now, and, when <paramref name="askForProfile"/>,
    /// a way to settle a ROM's settings profile by profiling it.
    /// </summary>
    private ProgramLayoutContext ProgramContext(string? programPath, IReadOnlyDictionary<string, string>? located = null, bool askForProfile = false)
    {
        var supplied = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (programPath is not null)
            foreach (var (name, file) in LocatedProgramFiles.For(programPath)) supplied[name] = file;
        if (located is not null)
            foreach (var (name, file) in located) supplied[name] = file;
        return new ProgramLayoutContext(
            LayoutsFolder() ?? SellarenStorage.DataDirectory,
            RomsFolder() ?? LayoutsFolder() ?? SellarenStorage.DataDirectory,
            askForProfile ? (name, rom) => OnUiThreadAsync(() => ResolveStarterProfileAsync(programPath, name, rom)) : null,
            SuppliedFiles: supplied);
    }

    /// <summary>A ROM's settings profile for a starter and its JSON, found by profiling it against the installed ones and remembered for the program; null when none is settled.</summary>
    private async Task<(RomProfile Profile, string Name)?> ResolveStarterProfileAsync(string? programPath, string fileName, byte[] rom)
    {
        var references = await Task.Run(() => ProfilerReferences.Load(LayoutsFolder(), RomsFolder()));
        if (await ResolveProfileForRomAsync(fileName, rom, references) is not { } resolved) return null;
        if (programPath is not null) ProgramChoices.RememberProfile(programPath, resolved.RawJson);
        return (resolved.Profile, resolved.RawJson);
    }

    /// <summary>The profile settled for a program when its layout was made, for a build that cannot profile it again; null when none is remembered.</summary>
    internal static Func<string, byte[], Task<(RomProfile Profile, string Name)?>>? RememberedProfile(string programPath, string? storePath = null)
        => ProgramChoices.ProfileJson(programPath, storePath) is { } json
            ? (_, _) => Task.FromResult<(RomProfile Profile, string Name)?>((RomProfileJson.Deserialize(json)!, json))
            : null;

    /// <summary>
    /// Saves a copy of the open layout bound to another program of its board: the board rebinds the
    /// layout, and the copy is written where the person chooses.
    /// </summary>
    private async Task DuplicateWithRomAsync()
    {
        if (!_layoutOpen || ProgramLayouts.For(_document.Manifest.Board) is not { RebindsPrograms: true } layouts) return;
        var program = FileDialog.PickSingleFile(_hwnd, RomsFolder() ?? LayoutsFolder(), ProgramPickerFilters(), "Choose the program for the copy", null, 0);
        if (program is null) return;
        if (layouts.ProgramMismatch(program) is { } mismatch)
        {
            await ShowErrorDialogAsync("Cannot use this program", mismatch);
            return;
        }
        var destination = FileDialog.PickSaveFile(_hwnd, LayoutsFolder(),
            SafeFileName(Path.GetFileNameWithoutExtension(program)) + ".sellaren", [("SELLAREN layout", "*.sellaren")],
            "sellaren", "Save the copy");
        if (destination is null) return;
        var source = LayoutBundle.Rebuild(BuildCurrentManifest(), _document.Assets, _document.Roms, _document.ProfileJson,
            _document.VariantProfiles, _document.OtherEntries);
        try
        {
            var rebind = await layouts.RebindProgramAsync(source, _currentFilePath ?? destination, program, destination,
                ProgramContext(program, null, true));
            LayoutBundleWriter.WriteFile(rebind.Bundle, destination);
            AddRecentFile(destination, false);
            StatusText.Text = rebind.Warnings.Count == 0
                ? rebind.Summary
                : rebind.Summary + " " + string.Join(" ", rebind.Warnings);
        }
        catch (Exception ex) when (ex is ProgramLayoutException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            await ShowErrorDialogAsync("Could not duplicate the layout", ex.Message);
        }
    }
}
