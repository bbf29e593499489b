using System.Text;
using System.Text.Json;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Bundles;

/// <summary>
/// Moving a saved layout from the board it was authored for to another one.
///
/// A layout is pinned to a board id. The pin is not a detail: the lamp, button,
/// reel and display numbers in the profile are what the board's wiring sends
/// them to, so the very same numbers mean something different on another
/// board. Re-authoring on the new board cannot be the answer either, because
/// the author's work -- the faceplate art, the coordinates drawn over it, the
/// name, the metadata -- is the part worth keeping. The one thing that is
/// wrong is the profile of settings the board interprets.
///
/// So the change keeps every authored part and replaces that one. A profile
/// the bundle already carries for the new board comes back untouched.
/// Otherwise the starter is run on the bundle's own game image to build the
/// new board's profile. Every change is reported as a warning, so nothing is
/// silently lost.
///
/// One other thing on the page is keyed to the board and is not kept: cabinet
/// devices fitted to the old board's slots. They are moved to an entry the
/// editor cannot attach, and come back when the author switches home.
///
/// This is deliberately distinct from a board reset: nothing authored is
/// removed or changed, only the interpretation of that authored data.
/// </summary>
public static class BoardChange
{
    /// <summary>
    /// The bundle entry that holds a board's own copy of the profile while the
    /// layout is authored for another one.
    /// </summary>
    public static string ProfileEntryName(string board) => "profile." + board + ".json";

    /// <summary>
    /// The bundle entry that holds a board's cabinet devices while the layout
    /// is authored for another one.
    /// </summary>
    public static string DevicesEntryName(string board) => "devices." + board + ".json";

    /// <summary>
    /// Changes <paramref name="current"/> from its board to
    /// <paramref name="newBoard"/>, refusing with a reason when the result
    /// would be incomplete or the change is not exact.
    /// </summary>
    /// <param name="starter">
    /// Builds a bundle for a program image, and is only consulted when the
    /// bundle has no profile of its own for <paramref name="newBoard"/>. The
    /// default is the board's catalogue loader, so the method is usable on its own.
    /// </param>
    public static BoardChangeResult Apply(
        LayoutBundle current,
        string newBoard,
        Func<string, string, LayoutBundle>? starter = null,
        Func<string, string>? boardName = null)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentException.ThrowIfNullOrWhiteSpace(newBoard);
        starter ??= DefaultStarter;
        // Without a name lookup, board ids are shown as they are.
        boardName ??= static key => key;

        LayoutManifest manifest = current.Manifest;
        string oldBoard = manifest.Board;
        string oldName = boardName(oldBoard);
        string newName = boardName(newBoard);

        // This is a working copy. A refusal hands back current.OtherEntries, so nothing removed or
        // kept here survives a refused change.
        var others = new Dictionary<string, byte[]>(current.OtherEntries, StringComparer.OrdinalIgnoreCase);
        var added = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var warnings = new List<string>();

        if (string.Equals(oldBoard, newBoard, StringComparison.Ordinal))
        {
            return Refuse(current, "The layout is already on " + newName + ".");
        }

        // The profile. Carrying one the author saved before for this board is
        // exact: it is the board's own settings with their own keys, DIP
        // switches and reels. Anything else is built from the program image.
        string profileJson;
        // Removing the entry, not just reading it, makes the restored profile the live one again,
        // so no side copy of the new board lingers next to it. The lookup ignores case, as every
        // entry name here does.
        bool restored = others.Remove(ProfileEntryName(newBoard), out byte[]? kept);
        if (restored)
        {
            profileJson = Encoding.UTF8.GetString(kept!);
            warnings.Add("The " + newName + " settings this layout had before come back as they were.");
        }
        else
        {
            LayoutBundle? built = StarterFrom(current, newBoard, starter, newName, out string? refusal);
            if (built is null)
            {
                return Refuse(current, refusal!);
            }

            profileJson = built.ProfileJson;
            // ROMs are only brought in when the profile is built. A restored profile adds none.
            AddMissingRoms(current.Roms, built.Roms, added, warnings, newName);
            warnings.Add(newName + " starts on its own defaults for this program: its keys, DIP switches and reels are the board's first guess. Machine > Configuration sets them.");
        }

        // The previous board's profile is kept under that board's own entry,
        // or its entry released when there is no profile to keep, so switching
        // back brings it home.
        Keep(others, ProfileEntryName(oldBoard), current.ProfileJson is null ? null : Encoding.UTF8.GetBytes(current.ProfileJson));

        // Cabinet devices. The profile's lamp, reel, button and display
        // numbers are the old board's wiring, so a slot map aimed at that
        // board would drive the wrong element on the new one. The fitments
        // are kept where they still fit, the old board's list is saved to a
        // side entry the editor ignores, and it is given back when the author
        // switches home.
        IReadOnlyList<DeviceFitment>? movedFitments = MoveDevices(manifest, oldBoard, newBoard, others, warnings, oldName, newName);
        // This goes in front, after the other warnings exist, so the wiring caveat reads first
        // whichever path built the profile.
        warnings.Insert(0, $"Lamp, reel, button and display numbers were wired for {oldName} and may mean different things on {newName}; elements wired to something {newName} does not drive stay on the layout but do nothing.");
        warnings.Add("The change takes effect after the layout is saved and reloaded.");
        // The manifest is copied, so current.Manifest stays as it was for the caller.
        LayoutManifest updated = manifest with { Board = newBoard, DevicesForJson = movedFitments };
        return new BoardChangeResult(true, updated, profileJson, others, added, warnings, restored);
    }

    private static LayoutBundle? StarterFrom(LayoutBundle current, string newBoard, Func<string, string, LayoutBundle> starter,
        string newName, out string? refusal)
    {
        refusal = null;
        byte[]? image = current.GameRom(variantId: null);
        if (image is null)
        {
            refusal = "The layout carries no program ROM for " + newName + " to start from, so the board was not changed.";
            return null;
        }

        // The starter is run on a decoded copy of the program the layout
        // already carries rather than on the bundle's own bytes.
        string name = Path.GetFileNameWithoutExtension(current.ScanRoms().GameFile ?? "program");
        // Each call gets its own folder, named by a 32-hex-digit Guid, so concurrent changes never
        // share a program file.
        string directory = Path.Combine(Path.GetTempPath(), "sellaren-board-change", Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(directory);
            string programPath = Path.Combine(directory, name + ".bin");
            // The starter is given the decoded image under the layout's own program name. If the
            // layout has no game file name, "program.bin" is used.
            File.WriteAllBytes(programPath, RomImage.Decode(image));

            LayoutBundle built = starter(newBoard, programPath);
            // A starter that answers for a different board would pin the layout to the wrong
            // wiring, so it is refused.
            if (!string.Equals(built.Manifest.Board, newBoard, StringComparison.Ordinal))
            {
                refusal = newName + " built a layout for another board ('" + built.Manifest.Board + "'), so the board was not changed.";
                return null;
            }
            return built;
        }
        catch (Exception ex) when (ex is ProgramLayoutException or IOException or InvalidDataException
            or FormatException or InvalidOperationException or NotSupportedException
            or ArgumentException or UnauthorizedAccessException)
        {
            // Only the listed exception types become a refusal. Any other propagates to the
            // caller.
            refusal = newName + " could not start from this layout's program: " + ex.Message + " The board was not changed.";
            return null;
        }
        finally
        {
            // Cleanup failures are swallowed so they cannot replace the result or the exception
            // already in flight.
            try { Directory.Delete(directory, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Brings in the program ROM files the new board needs and the layout does
    /// not carry, by content.
    /// </summary>
    private static void AddMissingRoms(IReadOnlyDictionary<string, byte[]> roms,
        IReadOnlyDictionary<string, byte[]> starterRoms, Dictionary<string, byte[]> added,
        List<string> warnings, string newName)
    {
        var have = new HashSet<string>(StringComparer.Ordinal);
        foreach (byte[] rom in roms.Values)
        {
            have.Add(AssetHash.Sha256Hex(rom));
            // Both the stored and the decoded form are recorded. A starter ROM equal to either
            // form of a carried file then counts as already present.
            have.Add(AssetHash.Sha256Hex(RomImage.Decode(rom)));
        }

        // Ordinal key order keeps the added names and their warnings in the same order on every
        // run.
        foreach ((string name, byte[] bytes) in starterRoms.OrderBy(static r => r.Key, StringComparer.Ordinal))
        {
            if (have.Contains(AssetHash.Sha256Hex(bytes)))
            {
                continue;
            }
            // A carried file is never replaced. A clash of names only produces a warning.
            if (roms.ContainsKey(name))
            {
                // Wants a different file under a name the layout already uses.
                warnings.Add(newName + " wants its own '" + name + "'; the layout's file of that name is kept.");
                continue;
            }
            added[name] = bytes;
        }

        if (added.Count > 0)
        {
            warnings.Add(newName + " adds " + string.Join(", ", added.Keys) + " to the layout's ROM files.");
        }
    }

    private static IReadOnlyList<DeviceFitment>? MoveDevices(LayoutManifest manifest, string oldBoard,
        string newBoard, Dictionary<string, byte[]> entries, List<string> warnings, string oldName, string newName)
    {
        IReadOnlyList<DeviceFitment>? fitments = manifest.DevicesForJson;
        // The old board's list is saved before the new board's copy is looked up. With no devices,
        // any stale copy for the old board is released instead.
        Keep(entries, DevicesEntryName(oldBoard), fitments is null
            ? null
            : JsonSerializer.SerializeToUtf8Bytes(fitments, LayoutJson.Options));

        // Devices kept for the new board from an earlier switch come back as
        // the layout's own.
        if (entries.TryGetValue(DevicesEntryName(newBoard), out byte[]? kept))
        {
            try
            {
                // The entry is dropped only after it reads back. A copy that fails to parse stays
                // in the bundle, and the current fitments are then sorted as if no copy existed.
                var back = JsonSerializer.Deserialize<List<DeviceFitment>>(kept, LayoutJson.Options)!;
                entries.Remove(DevicesEntryName(newBoard));
                warnings.Add("The cabinet devices this layout had on " + newName + " come back as they were.");
                return back;
            }
            catch (JsonException ex)
            {
                warnings.Add("The devices kept for " + newName + " could not be read (" + ex.Message + "); they stay in the layout unused.");
            }
        }

        if (fitments is null)
        {
            return null;
        }

        // With no catalogue for the new board, every fitment is set aside.
        IDeviceCatalogue? catalogue = DeviceCatalogues.For(newBoard);
        var fits = new List<DeviceFitment>();
        var sidelined = new List<DeviceFitment>();
        foreach (DeviceFitment fitment in fitments)
        {
            (catalogue is not null && catalogue.Validate(fitment) is null ? fits : sidelined).Add(fitment);
        }

        if (catalogue is not null && fits.Count > 0)
        {
            // This is a second pass over the survivors taken together. A device can pass on its
            // own and still clash with another fitted one. Every device whose id is reported is
            // set aside, including both of a clashing pair.
            HashSet<string> clashing = new CabinetFitment(fits).Validate(catalogue).Select(static i => i.DeviceId).ToHashSet(StringComparer.Ordinal);
            sidelined.AddRange(fits.Where(d => clashing.Contains(d.Id)));
            fits.RemoveAll(d => clashing.Contains(d.Id));
        }

        if (sidelined.Count > 0)
        {
            string listing = string.Join(", ", sidelined.Select(static d => $"'{d.Id}' ({d.Kind})"));
            warnings.Add($"{newName} does not drive these cabinet devices, so they are set aside and come back if the layout returns to {oldName}: {listing}.");
        }
        // Null rather than an empty list lets the new board fit its own default devices. The note
        // is only given when the layout had devices to lose.
        if (fits.Count == 0)
        {
            if (fitments.Count > 0)
            {
                warnings.Add(newName + " builds its own default cabinet devices; Machine > Devices changes them.");
            }
            return null;
        }
        if (sidelined.Count > 0)
        {
            warnings.Add("Only the devices that carried over are fitted on " + newName + "; Machine > Devices adds the rest.");
        }
        return fits;
    }

    /// <summary>
    /// Keeps <paramref name="bytes"/> under <paramref name="name"/>, or releases
    /// the name when there is nothing to keep at it.
    /// </summary>
    private static void Keep(Dictionary<string, byte[]> entries, string name, byte[]? bytes)
    {
        // Releasing the name keeps a stale copy from an earlier switch from coming back later.
        if (bytes is null)
        {
            entries.Remove(name);
        }
        else
        {
            entries[name] = bytes;
        }
    }

    /// <summary>
    /// The reason is the only warning. No ROMs are added, and RestoredProfile is false even if a
    /// copy for the board exists.
    /// </summary>
    private static BoardChangeResult Refuse(LayoutBundle current, string reason) => new(
        Applied: false,
        Manifest: current.Manifest,
        ProfileJson: current.ProfileJson,
        OtherEntries: current.OtherEntries,
        AddedRoms: new Dictionary<string, byte[]>(),
        Warnings: new[] { reason },
        RestoredProfile: false);

    /// <summary>The default starter: the catalogue loader for the board, run on the image at hand.</summary>
    private static LayoutBundle DefaultStarter(string board, string programPath) =>
        (ProgramLayouts.For(board)
            ?? throw new ProgramLayoutException("This build has no board '" + board + "' that builds layouts."))
            .StarterFor(programPath, new ProgramLayoutContext(null, null, null, null, null)).Item1;
}

/// <summary>
/// The outcome of <see cref="BoardChange.Apply"/>.
///
/// An <see cref="Applied"/> result carries the bundle-shaped parts that should
/// replace the current ones: the manifest with its new board, the profile, any
/// board copies still wanted in <see cref="OtherEntries"/>, and the
/// program ROM files the new board brought with it in
/// <see cref="AddedRoms"/>. The caller keeps the program image the layout
/// already has. A refused result carries the current bundle back untouched,
/// so it is always safe to persist.
/// </summary>
/// <param name="RestoredProfile">
/// True when the change reinstated a profile the bundle already carried for
/// the target board rather than deriving one.
/// </param>
public sealed record BoardChangeResult(
    bool Applied,
    LayoutManifest Manifest,
    string ProfileJson,
    IReadOnlyDictionary<string, byte[]> OtherEntries,
    IReadOnlyDictionary<string, byte[]> AddedRoms,
    IReadOnlyList<string> Warnings,
    bool RestoredProfile);
