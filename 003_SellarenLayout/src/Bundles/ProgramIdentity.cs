using System.Security.Cryptography;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Bundles;

/// <summary>What a file's own content says it is, when its name does not.</summary>
/// <remarks>
/// A game file is identified by the board it names; any other file by its known checksum and then
/// by each layout's own look at its bytes. The choice among the candidates is shown, not made for
/// the user.
/// </remarks>
public static class ProgramIdentity
{
    /// <summary>The largest file read, to refuse a mistake.</summary>
    private const long MaxBytes = 64L * 1024 * 1024;

    /// <summary>A file's bytes, decoded when they are a wrapped image and raw otherwise.</summary>
    private static byte[]? Read(string path)
    {
        // A malformed container is simply not decoded: its raw bytes are used as they are.
        var raw = File.ReadAllBytes(path);
        try { return RomImage.Decode(raw); }
        catch (FormatException) { return raw; }
    }

    /// <returns>
    /// Every layout the file's own content identifies it as, known programs first and then content
    /// claims. Empty when nothing recognises it.
    /// </returns>
    public static IReadOnlyList<ProgramCandidate> Identify(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (!File.Exists(path)) return [];

        // A .gam file is judged only by the system it names, never by its bytes. A system no board
        // claims gives an empty list, with no content fallback.
        if (string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase))
        {
            var gamBoard = ProgramLayouts.BoardForGamSystem(GamFile.ReadSystem(path));
            if (gamBoard == null) return [];
            return [new ProgramCandidate(gamBoard, IdentifiedBy.GamSystem)];
        }

        byte[] bytes;
        try
        {
            // The size is checked before reading, so a file over 64 MiB (67,108,864 bytes) is
            // never loaded and yields no candidates.
            if (new FileInfo(path).Length > MaxBytes) return [];
            bytes = Read(path)!;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // An unreadable or inaccessible file is treated the same as one nothing recognises.
            return [];
        }

        // SHA-1 as 40 lowercase hex characters, the form passed to KnowsProgram.
        var sha1 = Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant();
        var name = Path.GetFileName(path);
        // Sorting by key ordinally fixes the candidate order from run to run, whatever order the
        // dictionary enumerates in.
        var boards = ProgramLayouts.All.OrderBy(b => b.BoardKey, StringComparer.Ordinal).ToArray();
        var claims = new List<ProgramCandidate>();
        claims.AddRange(boards.Where(b => b.KnowsProgram(sha1)).Select(b => new ProgramCandidate(b, IdentifiedBy.KnownProgram)));
        foreach (var board in boards)
        {
            // A board already claiming the file by checksum is not added again by content. Each
            // board therefore appears at most once, with its known-program provenance.
            if (claims.All(c => !ReferenceEquals(c.Board, board)) && board.ClaimsImage(bytes, name))
                claims.Add(new ProgramCandidate(board, IdentifiedBy.Content));
        }
        return claims;
    }

    /// <summary>
    /// Whether a file's extension matches any board's image filters.
    /// </summary>
    public static bool IsImageFile(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var extension = Path.GetExtension(path);
        // Filter patterns such as "*.p1;*.bin" are split, and only "*.ext" entries count. The
        // pattern "*.p1" becomes ".p1", matching GetExtension, which includes the dot. A file with
        // no extension never matches.
        return extension.Length > 0 && ProgramLayouts.AllImageFilters().SelectMany(filter => filter.Pattern
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).Any(pattern =>
            pattern.StartsWith("*.", StringComparison.Ordinal) && string.Equals(pattern[1..], extension, StringComparison.OrdinalIgnoreCase));
    }
}
