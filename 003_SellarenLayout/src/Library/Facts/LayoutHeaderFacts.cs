using Sellaren.Layout.Import;
using Sellaren.Layout.Import.Fml;

namespace Sellaren.Layout.Library.Facts;

/// <summary>
/// The header of a .fml layout: what the file's workings.LMN says about the game it plays - the 4e
/// result, which is where Poverty taught us a layout stops renaming a joined game (its Name says
/// Poverty while its result says RichOne) - and whether the file says what it is. A download
/// decrypts only the head, ~256 KiB of a multi-megabyte diagram; a layout too big for that is read
/// at its front instead, and the cap is what keeps a bulk requeue's discarded read bounded.
/// </summary>
public sealed record LayoutHeaderFacts(string? Name, string? SecondName)
{
    /// <summary>The head a .fml is decrypted to for the upload - the window the reads below share.</summary>
    public const int MaxPlainBytes = 256 * 1_024;

    private const uint NameSection = 12u;
    private const uint SecondNameSection = 44u;

    /// <summary>What the .fml at this path says, or null where it can't be read as one.</summary>
    public static LayoutHeaderFacts? TryRead(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        try
        {
            // Shared, the way LayoutFile opens the same files: a bulk requeue reads files the
            // importer may still be writing into, and a read that refused that would record a bad
            // .fml as an unreadable one instead of reading its name.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, 4096, FileOptions.RandomAccess);
            return TryRead(stream);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // An unopenable path is reported the same way as an unreadable head: null, with no
            // exception.
            return null;
        }
    }

    /// <summary>What a readable .fml head says, or null where it fails as either shape check - the
    /// name of a game is small text at the front of a file that must itself be one.</summary>
    public static LayoutHeaderFacts? TryRead(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        try
        {
            // The sections are parsed from the decrypted head alone, never from more than
            // MaxPlainBytes of plain text.
            var sections = FmlSections.ReadHead(EclFmlDecryptor.DecryptHead(stream, MaxPlainBytes));
            var name = Clean(sections.Text(NameSection));
            var secondName = Clean(sections.Text(SecondNameSection));
            // One name is enough. The result is null only when both are missing or blank.
            return name is null && secondName is null ? null : new LayoutHeaderFacts(name, secondName);
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException or IOException or OverflowException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whitespace-only text counts as missing. Anything else is returned trimmed.
    /// </summary>
    private static string? Clean(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
