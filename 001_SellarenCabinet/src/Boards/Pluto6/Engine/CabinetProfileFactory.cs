using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Sellaren.Core.Boards.Pluto6;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Memory;
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Core.Boards.Pluto6.Storage;
using Sellaren.Layout.Boards.Pluto6.Format;
using RomRole = Sellaren.Layout.RomRole;

namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

/// <summary>
/// Builds a <see cref="CabinetProfile"/> from either a saved layout or a loose ROM file.
/// </summary>
internal static class CabinetProfileFactory
{
    /// <summary>The base PTP ROM &#45; its metering/switch/sensor maps differ from the TRU/75% plug.</summary>
    private const string PTPRomSha256 = "7AF423E5FA1C1C0D148BC35054B5B685074739D9A6E8F5E56E760515E91EB963";

    /// <summary>The double-decker bonus-link MASTER &#45; it runs a closed "Door Rests Closed Circuit".</summary>
    private const string DoubleDeckerMasterRomSha256 = "525B7FC007B9CEEA91AC5DFC7247DF4B9D6C6059234971057CC54A6829454432";

    /// <summary>Builds a machine profile from a saved web layout's ROM binding.</summary>
    public static CabinetProfile FromLayout(
        LayoutManifest manifest,
        string bundlePath,
        string? contentRoot = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var binding = manifest.HostBoard()
            ?? throw new FileNotFoundException($"The layout '{manifest.Name}' declares no game ROM.");
        // Only a host seated as a game ROM is left out of the stations. Otherwise hostSeatBoard
        // stays null, the Board filter matches every ROM, and every game ROM becomes a station.
        var seat = binding.Role == RomRole.GameRom ? binding : null;   // the host, when it is seated as a game ROM
        var path = ResolveRom(binding.Path, bundlePath, binding.Sha256, contentRoot)
            ?? throw new FileNotFoundException($"The layout '{manifest.Name}' references a ROM that is not here.", binding.Path);
        var sha256 = Sha256(path);

        // A null or empty binding hash skips this check. Convert.ToHexString yields uppercase hex,
        // so the comparison ignores case to accept a lowercase hash in the layout.
        if (binding.Sha256 is { Length: > 0 } expected && !string.Equals(sha256, expected, StringComparison.OrdinalIgnoreCase))
            throw new FileNotFoundException(
                $"'{manifest.Name}' was designed for a different program; the ROM at " +
                $"'{path}' is not the dump it was built against. Open the original layout " +
                "and use File > Duplicate Layout with New ROM to make a layout for this one.", path);
        // The hash of the embedded card program, when there is one, scopes the saved state apart
        // from other builds of the same layout.
        var cardSha = CardProgramSha256(path);
        // Example: with a card hash starting "ABCDEF0123456789", layout "deal" gets scope
        // "deal-game-abcdef0123456789". Without a card program the scope stays "deal", and
        // adoption below returns at once.
        var scope = CabinetScope.ForLayout(manifest.Id, cardSha);
        // State saved under the plain layout scope is copied once to this scope,
        // together with the batteries of the layout's station boards.
        CabinetScope.AdoptSharedState(
            CabinetScope.ForLayout(manifest.Id), scope, StationBoards(manifest, seat?.Board));
        // Combined battery and machine-state files from older builds move to this scope before anything reads a battery.
        CabinetScope.MigrateLegacyState(scope);
        var profile = new CabinetProfile(
            path,
            ResolveCompactFlashRoot(binding.CompactFlashPath ?? manifest.CompactFlashPath, path, bundlePath, contentRoot),
            sha256,
            CabinetScope.BatteryPath(scope),
            CabinetScope.MachineStatePath(scope),
            IsPTP(sha256),
            bundlePath,
            manifest.Id,
            manifest.Name)
        {
            Stations = BuildStations(manifest, bundlePath, contentRoot, scope, seat?.Board),
            HostBoardSeat = seat is null ? null : seat.Board + 1,
            HostBoardNumber = binding.Board,
            HostFitment = binding.Fitment,
            DoorRestsClosedCircuit = IsDoubleDeckerMaster(sha256),
            CardProgramSha256 = cardSha,
        };

        return profile;
    }

    /// <summary>The boards of the game ROMs other than the host's seat, in order: those ROMs are its stations.</summary>
    private static IEnumerable<int> StationBoards(LayoutManifest manifest, int? hostSeatBoard) =>
        manifest.Roms.Where(r => r.Role == RomRole.GameRom && r.Board != hostSeatBoard)
                     .Select(r => r.Board).Order();

    /// <summary>
    /// The SHA-256 of the card program embedded in a resolved flash, or null when it carries none
    /// (the card program resolves to the flash itself) or the card cannot be read.
    /// </summary>
    internal static string? CardProgramSha256(string romPath)
    {
        var card = BootImageResolver.CardProgram(romPath);
        // If the resolved card path is the flash's own full path, there is no separate card
        // program to hash.
        if (string.Equals(card, Path.GetFullPath(romPath), StringComparison.OrdinalIgnoreCase))
            return null;
        // A card that cannot be read leaves the hash null, so the profile still loads under the
        // scope without the card program. Exceptions outside this list propagate.
        try { return S19Image.Load(card).Sha256; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or FormatException or ArgumentException) { return null; }
    }

    /// <summary>Whether a ROM is the double-decker bonus-link master, which runs its Door Rests Closed Circuit.</summary>
    private static bool IsDoubleDeckerMaster(string romSha256) =>
        string.Equals(romSha256, DoubleDeckerMasterRomSha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>Builds the member seats' ROM profiles; duplicate payloads share one hash computation.</summary>
    private static IReadOnlyList<CabinetStationProfile> BuildStations(
        LayoutManifest manifest,
        string bundlePath,
        string? contentRoot,
        string scope,
        int? hostSeatBoard = null)
    {
        var stations = new List<CabinetStationProfile>();
        // Keyed by resolved path, ignoring case. The same file seated on several boards is loaded
        // and hashed once.
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rom in manifest.Roms
            .Where(r => r.Role == RomRole.GameRom && r.Board != hostSeatBoard)
            .OrderBy(r => r.Board))
        {
            var path = ResolveRom(rom.Path, bundlePath, rom.Sha256, contentRoot)
                ?? throw new FileNotFoundException($"The layout '{manifest.Name}' references a station ROM that is not here.", rom.Path);
            if (!hashes.TryGetValue(path, out var sha256))
                hashes[path] = sha256 = S19Image.Load(path).Sha256;
            stations.Add(new CabinetStationProfile(
                rom.Board,
                path,
                ResolveCompactFlashRoot(rom.CompactFlashPath ?? manifest.CompactFlashPath, path, bundlePath, contentRoot),
                CabinetScope.StationBatteryPath(scope, rom.Board),
                PlutoFpga.PlugNibbleForTerminal(rom.Board + 1),
                CabinetPlugs.ForProgram(sha256, (ProgramRecordStore?)null)) { Fitment = rom.Fitment });
        }

        return stations;
    }

    /// <summary>Builds a machine profile from a loose MOT file or a ROM directory.</summary>
    public static CabinetProfile FromRom(string romPath)
    {
        // Null, empty and whitespace-only paths are rejected before any file access.
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);

        var chosenPath = Path.GetFullPath(romPath);
        // The boot image the chosen path resolves to.
        var path = BootImageResolver.Resolve(chosenPath);
        var sha256 = Sha256(path);
        // The embedded card program's hash, when there is one, keys the saved state.
        var cardSha = CardProgramSha256(path);
        var scope = CabinetScope.ForRom(sha256, cardSha);
        // A loose file has no stations, so only the main battery, state and lifetime counts can be
        // adopted from the hash-only scope.
        CabinetScope.AdoptSharedState(CabinetScope.ForRom(sha256), scope, []);
        var rom = path;
        var compactFlash = DeriveCompactFlashRoot(path);
        var romSha256 = sha256;
        var battery = CabinetScope.BatteryPath(scope);
        var machineState = CabinetScope.MachineStatePath(scope);
        var auto = IsPTP(sha256);
        // A loose file is named after itself; a folder resolved to its boot image is named after the folder.
        string name;
        // Only a directly chosen boot_sec.mot takes its folder's name. For example,
        // "D:\roms\Deal\boot_sec.mot" is named "Deal". A chosen folder is named by chosenPath
        // itself.
        if (!string.Equals(chosenPath, path, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFileName(path), "boot_sec.mot", StringComparison.OrdinalIgnoreCase))
        {
            name = Path.GetFileNameWithoutExtension(chosenPath);
        }
        else
        {
            name = Path.GetFileName(Path.GetDirectoryName(path)) ?? "Pluto 6";
        }

        return new CabinetProfile(rom, compactFlash, romSha256, battery, machineState, auto,
            null, null, name)
        {
            DoorRestsClosedCircuit = IsDoubleDeckerMaster(sha256),
            CardProgramSha256 = cardSha,
        };
    }

    /// <summary>Whether a ROM is the base PTP ROM (its methods and coin settings differ).</summary>
    public static bool IsPTP(string romSha256) =>
        string.Equals(romSha256, PTPRomSha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>Resolve a ROM pointer (relative to the bundle or absolute). Null when nothing is there.</summary>
    public static string? ResolveRom(string reference, string bundlePath, string? sha256 = null, string? contentRoot = null) =>
        RomResolver.ResolveFile(reference, bundlePath, sha256, contentRoot);

    /// <summary>The library root a checkout's repository-relative pointers resolve against.</summary>
    public static string RepositoryRoot() => RomResolver.RepositoryRoot();

    /// <summary>Resolves a disk directory that travels with a bundle; otherwise uses the one beside the ROM.</summary>
    private static string ResolveCompactFlashRoot(string? declared, string romPath, string bundlePath, string? contentRoot) =>
        RomResolver.ResolveDirectory(declared, bundlePath, contentRoot) ?? DeriveCompactFlashRoot(romPath);

    /// <summary>
    /// Path.GetDirectoryName returns null for a root path; the application folder is used then.
    /// </summary>
    private static string DeriveCompactFlashRoot(string romPath) =>
        Path.GetDirectoryName(romPath) ?? AppContext.BaseDirectory;

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        // 64 uppercase hex characters, the form the hash constants above are written in.
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
