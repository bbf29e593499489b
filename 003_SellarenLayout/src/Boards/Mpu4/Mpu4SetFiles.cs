using System;
using System.Collections.Generic;

using System.IO;
using System.Linq;

using Sellaren.Core.Boards.Mpu4;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;
using Sellaren.Layout.Import.Fml;

namespace Sellaren.Layout.Boards.Mpu4;

/// <summary>An MPU-4 set's files as its .gam names them in its folder.</summary>
public sealed record Mpu4SetFiles(
    GamFile Gam,
    string ProgramPath,
    IReadOnlyList<string> SoundPaths,
    string? CharacteriserPath,
    string Title)
{
    /// <summary>A program ROM on its own as a runnable MPU-4 set, one that ships no .gam. Claims no sound nor characteriser.</summary>
    public static Mpu4SetFiles ForImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        string path = Path.GetFullPath(romPath);
        if (!File.Exists(path)) throw new InvalidDataException($"There is no program file at {romPath}.");
        // ProgramPieces holds the one path, so LoadProgram reads it alone.
        return new(BareProgram.Synthesise("MPU4", Path.GetFileName(path)), path, Array.Empty<string>(), null, Path.GetFileNameWithoutExtension(path)) { ProgramPieces = new[] { path } };
    }
    /// <summary>The MPU-4 set a .gam names among the files of its folder - its program and sounds by name, the first .chr as its characteriser, a battery and the layout's settings where there are any.</summary>
    public static Mpu4SetFiles Find(string gamPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);
        if (!File.Exists(gamPath)) throw new InvalidDataException($"There is no .gam file at {gamPath}.");
        string[] files = SetFolder.Files(gamPath);

        var gam = GamFile.Load(gamPath);
        // A .gam with no ROM line and one whose ROM is not in the folder fail alike.
        string program = gam.Rom is { } name
            ? Match(files, name) ?? throw new InvalidDataException("The .gam names no program ROM that is in its folder.")
            : throw new InvalidDataException("The .gam names no program ROM that is in its folder.");
        var sounds = new List<string>();
        foreach (string n in gam.Sounds)
        {
            // One missing sound ROM fails the whole set.
            sounds.Add(Match(files, n) ?? throw new InvalidDataException($"The .gam names a sound ROM, {n}, that is not in its folder."));
        }

        // The first .chr in folder order is taken, whatever its name.
        string? characteriser = files.FirstOrDefault(f => f.EndsWith(".chr", StringComparison.OrdinalIgnoreCase));
        // A missing game line, or one that is blank once cut, falls back to the .gam's file name.
        string title = gam.Game is { } g && !string.IsNullOrWhiteSpace(GameTitle(g)) ? GameTitle(g) : Path.GetFileNameWithoutExtension(gamPath);

        // The NVRAM battery, when one is there to find: a 2 KB .ram, the one named after the .gam first.
        string own = Path.ChangeExtension(Path.GetFullPath(gamPath), ".ram");
        // A battery must be exactly 2048 bytes. The one named after the .gam sorts first (key 0),
        // and the rest follow in ordinal path order, so the choice never depends on the order the
        // folder lists its files.
        string? battery = files.Where(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase) && new FileInfo(f).Length == 2048)
            .OrderBy(f => !string.Equals(f, own, StringComparison.OrdinalIgnoreCase) ? 1 : 0).ThenBy(f => f, StringComparer.Ordinal).FirstOrDefault();

        // The head and records are read apart and each gives null on failure, so an unreadable
        // layout leaves every setting at 0 without failing the set.
        var layout = ReadLayoutHead(files, gam);
        var records = ReadLayoutRecords(files, gam);

        // The program pieces the .gam names in order, where there are several and all of them are found.
        var roms = gam.Values("ROM").Select(name => Match(files, name)).ToList();
        // Several pieces are kept only when the .gam names at least two ROM values and every one
        // is found. Otherwise the set falls back to the single program, so LoadProgram reads just
        // that file.
        var built = new Mpu4SetFiles(gam, program, sounds, characteriser, title)
        {
            ProgramPieces = roms is [_, _, ..] && roms.All(p => p is not null) ? roms.Select(p => p!).ToList() : new[] { program },
            BatteryPath = battery,
            LayoutCharacteriser = layout?.Characteriser,
            LayoutLampExtender = layout?.Int(10) ?? 0,
            LayoutReelMux = layout?.Int(6) ?? 0,
            LayoutHopper = layout?.Int(7) ?? 0,
            LayoutAuxInvert = layout?.Int(23) ?? 0,
            LayoutReelRecords = gam.Values("REEL").Count == 0 && records is not null
                ? records.Count(r => r.Type is 3 or 6 or 8) : 0,
            LayoutReelWindows = records is not null ? Mpu4OptoTabs.Windows(records) : Array.Empty<Mpu4ReelIndexWindow>(),
        };
        return built;
    }

    /// <summary>The reel index windows the layout's records give; empty where there is no layout.</summary>
    public IReadOnlyList<Mpu4ReelIndexWindow> LayoutReelWindows { get; init; } = Array.Empty<Mpu4ReelIndexWindow>();
    /// <summary>The auxiliary port's invert mask as the layout's head gives it; 0 where there is no layout.</summary>
    public int LayoutAuxInvert { get; init; }
    /// <summary>The hopper setting as the layout's head gives it; 0 where there is no layout.</summary>
    public int LayoutHopper { get; init; }
    /// <summary>The reel multiplexing setting as the layout's head gives it; 0 where there is no layout.</summary>
    public int LayoutReelMux { get; init; }

    /// <summary>The program pieces in the order the .gam names them, a single-element list when the set ships one program alone.</summary>
    public IReadOnlyList<string> ProgramPieces { get; init; } = Array.Empty<string>();

    /// <summary>The program as the game's own memory reads - the pieces laid end to end, the last named first.</summary>
    public byte[] LoadProgram() => ProgramPieces.Count <= 1 ? RomImage.Load(ProgramPath)
        : ProgramPieces.Reverse().SelectMany(RomImage.Load).ToArray();

    /// <summary>The characteriser the layout's head carries; null where there is no layout or it carries none.</summary>
    public byte[]? LayoutCharacteriser { get; init; }
    /// <summary>The lamp extender setting as the layout's head gives it; 0 where there is no layout.</summary>
    public int LayoutLampExtender { get; init; }
    /// <summary>How many of the layout's records are reel records, where the .gam names no reels; 0 otherwise.</summary>
    public int LayoutReelRecords { get; init; }
    /// <summary>The FML records of the set's own layout file, the one its .gam names. Null where there is none or it does not read.</summary>
    private static IReadOnlyList<FmlRecord>? ReadLayoutRecords(string[] files, GamFile gam)
    {
        string? zip = gam.Layout is { Length: > 0 } name ? Match(files, name) : null;
        if (zip is null) return null;
        try
        {
            byte[] plain = new EclFmlDecryptor().Decrypt(File.ReadAllBytes(zip));
            var sections = FmlSections.Read(plain);
            // Form records are preferred; the stream reader only runs when they give none,
            // starting where the sections end.
            return FmlImporter.FormRecords(plain, sections) ?? FmlStreamReader.Read(plain, sections.End);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException or ArgumentException or IndexOutOfRangeException or OverflowException or System.Security.Cryptography.CryptographicException) { return null; }
    }

    // The layout's head alone, decrypted from the start of its file; null where there is none or it does not read.
    private static FmlSections? ReadLayoutHead(string[] files, GamFile gam)
    {
        string? zip = gam.Layout is { Length: > 0 } name ? Match(files, name) : null;
        if (zip is null) return null;
        try
        {
            // Sharing read-write and delete lets the file open while another process holds it.
            using var stream = new FileStream(zip, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 0x1000, FileOptions.RandomAccess);
            // Only the head is needed, so this reads through a stream rather than loading the
            // whole file as ReadLayoutRecords does.
            return FmlSections.ReadHead(EclFmlDecryptor.DecryptHead(stream, 262144));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException or OverflowException or System.Security.Cryptography.CryptographicException) { return null; }
    }

    /// <summary>The 2 KB NVRAM battery file in the set's folder, the one named after the .gam first. Null where there is no battery file in the folder.</summary>
    public string? BatteryPath { get; init; }

    /// <summary>A .gam's game line as a title - trimmed, and cut before the first run of three spaces where there is one.</summary>
    public static string GameTitle(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        string title = value.Trim();
        int company = title.IndexOf("   ", StringComparison.Ordinal);
        // After Trim the text cannot start with a space, so this index is never 0 and a miss is
        // -1. For example, "Hi Lo   Maker" becomes "Hi Lo".
        return company <= 0 ? title : title[..company].Trim();
    }

    /// <summary>
    /// Only the file name is compared, case-insensitively and against the trimmed name, and the
    /// first file in folder order wins.
    /// </summary>
    private static string? Match(string[] files, string name) => files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase));
}
