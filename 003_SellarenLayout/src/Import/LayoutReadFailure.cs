/*
 * Turns an exception from opening a layout into a player-facing summary and a one-line technical
 * detail, by probing the file on disk again rather than trusting the exception alone. Describe
 * runs its checks in a fixed order. Access errors come first. Next it asks whether another
 * platform's reader accepts a file its own reader rejects. Then it checks whether the bytes start
 * like a zip or parse as a game file. Only after that does it classify by exception type. Each
 * probe opens the file afresh and catches the failures it expects, so a probe mostly just steers
 * which message is chosen.
 */
using System.Text.Json;
using System.IO;
using System.IO.Compression;

namespace Sellaren.Layout.Import;
#pragma warning disable IDE0005

/// <summary>The reason a layout could not be read, in words a player can act on.</summary>
public static class LayoutReadFailure
{
    /// <summary>The first four bytes of every zip archive.</summary>
    private static ReadOnlySpan<byte> ZipMagic => [0x50, 0x4B, 0x03, 0x04];

    public static LayoutReadProblem Describe(string path, Exception ex)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(ex);

        var name = Path.GetFileName(path);
        var extension = Path.GetExtension(path);
        // Keeps the exception type and flattens the message onto one trimmed line, so an
        // IOException with a two-line message becomes "IOException: first second".
        var detail = $"{ex.GetType().Name}: {ex.Message.ReplaceLineEndings(" ").Trim()}";

        // Access failures are reported before any probing, because every later check reopens the
        // same file and would fail the same way.
        if (ex is IOException or UnauthorizedAccessException)
        {
            return new LayoutReadProblem(
                $"{name} could not be read: {ex.Message.ReplaceLineEndings(" ").Trim()}",
                detail);
        }

        // Other platforms are tried only when the file's own reader fails again on a fresh read;
        // if it now succeeds, the misnamed guess is skipped and the zip and type checks decide.
        if (!OwnReaderReads(path))
        {
            var other = OtherPlatformFor(path);
            if (other != null)
            {
                var source = other.SourceName ?? "another emulator's";
                // Suggests the other platform's first listed extension, while the detail explains
                // why the file's own reader turned it down.
                return new LayoutReadProblem(
                    $"{name} is a {source} layout saved under the {extension} extension. " +
                    $"Rename it to end in {other.Extensions[0]} and open it again.",
                    MisnamedDetail(extension, ex));
            }
        }

        // A file that does not begin with the zip signature cannot be a layout, so only the
        // game-file sniff remains before it is called damaged or foreign.
        if (!StartsLikeZip(path))
        {
            if (LooksLikeGameFile(path))
            {
                return new LayoutReadProblem(
                    $"{name} is an MFME game file under the {extension} extension. " +
                    "Rename it to end in .gam and open that.",
                    detail);
            }

            return new LayoutReadProblem(
                $"{name} is not a layout: it is not a zip archive, so it is damaged or was saved by " +
                "another program.",
                detail);
        }

        // Reached only for files that start like zips. An InvalidDataException counts as damage
        // only when the archive itself fails to open; if the zip opens, it falls through to the
        // last arm, which shows the raw message.
        return ex switch
        {
            UnsupportedFeatureException or UnsupportedSchemaVersionException =>
                new LayoutReadProblem(
                    $"{name} was made with a newer version of SELLAREN. Update SELLAREN to open it.",
                    detail,
                    NeedsNewerBuild: true),
            InvalidDataException when !ZipReads(path) =>
                new LayoutReadProblem(
                    $"{name} is damaged: its zip archive could not be read. Copy it again from where " +
                    "it came from.",
                    detail),
            JsonException =>
                new LayoutReadProblem(
                    $"{name} could not be read: the layout description inside it is damaged or was " +
                    "written by another program.",
                    detail),
            _ => new LayoutReadProblem(ex.Message.ReplaceLineEndings(" ").Trim(), detail),
        };
    }

    private static string MisnamedDetail(string extension, Exception ex)
    {
        // With extension .lay and an UnsupportedFeatureException missing a and b, the result is
        // "Read as a .lay layout: it names features this reader does not know (a, b), which are
        // the other emulator's own."
        var reason = ex switch
        {
            UnsupportedFeatureException uf =>
                "it names features this reader does not know (" +
                string.Join(", ", uf.Missing) + "), which are the other emulator's own",
            UnsupportedSchemaVersionException =>
                "its schema number is not one this reader knows, being the other emulator's own",
            _ => $"{ex.GetType().Name}: {ex.Message.ReplaceLineEndings(" ").Trim()}",
        };

        return $"Read as a {extension} layout: {reason}.";
    }

    /// <summary>The other platform whose reader takes <paramref name="path"/>, if the file even has its ending.</summary>
    private static IImportPlatform? OtherPlatformFor(string path)
    {
        // The platform picked by the file's ending is skipped, because its reader has already
        // failed.
        var own = ImportPlatforms.ForPath(path);
        foreach (var platform in ImportPlatforms.All)
        {
            if (platform == own)
            {
                continue;
            }

            // Each candidate reads from a freshly opened stream, so a partial read by one reader
            // never leaves the next one starting mid-file; the first Import that does not throw
            // wins, in the order of ImportPlatforms.All.
            try
            {
                using FileStream stream = File.OpenRead(path);
                platform.Import(stream);
                return platform;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
            }
        }

        return null;
    }

    private static bool OwnReaderReads(string path)
    {
        try
        {
            // Repeats the normal read so Describe knows whether the failure still happens; any
            // failure other than out-of-memory counts as unreadable.
            ImportPlatforms.ReadFile(path);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }
    }

    private static bool StartsLikeZip(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            Span<byte> header = stackalloc byte[ZipMagic.Length];
            // A file shorter than four bytes gives a short count instead of throwing, and so is
            // not treated as a zip.
            return stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) == header.Length
                   && header.SequenceEqual(ZipMagic);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool ZipReads(string path)
    {
        try
        {
            using ZipArchive archive = ZipFile.OpenRead(path);
            // The comparison holds whenever the entry list loads, so the result is true when
            // opening and listing succeed and false through the catch below.
            return archive.Entries.Count >= 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return false;
        }
    }

    private static bool LooksLikeGameFile(string path)
    {
        try
        {
            // A game file is a few kilobytes; anything bigger was never one.
            if (new FileInfo(path).Length > 1024 * 1024)
            {
                return false;
            }

            var game = GamFile.Parse(File.ReadAllBytes(path));
            var system = game.Value("System");
            // Counts as a game file only when the parse succeeds and yields a non-empty System
            // value.
            return system != null && system.Length > 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or ArgumentException)
        {
            return false;
        }
    }
}

/// <param name="Summary">The one sentence the dialog leads with.</param>
/// <param name="Detail">The underlying reason, for the copy-to-clipboard report.</param>
/// <param name="NeedsNewerBuild">True when a newer SELLAREN reads the same file.</param>
public sealed record LayoutReadProblem(string Summary, string Detail, bool NeedsNewerBuild = false);
