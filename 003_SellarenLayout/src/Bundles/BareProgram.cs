using Sellaren.Layout.Import;

namespace Sellaren.Layout.Bundles;

/// A bare ROM or EPROM as the source of a board's starter game set.
///
/// MFME builds a board from a .gam, so a bare program is first synthesised into
/// a minimal one: the chosen system and the ROM file. The image's size is not
/// checked here.
public static class BareProgram
{
    public static GamFile Synthesise(string system, string romFileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(system);
        ArgumentException.ThrowIfNullOrWhiteSpace(romFileName);
        // This builds a two-line set of System then ROM, CRLF-terminated, and parses it as if read
        // from a .gam.
        return GamFile.Parse($"System {system}\r\nROM {romFileName}\r\n");
    }

    public static ProgramLayoutException NotSupported(string boardKey, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(boardKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return new ProgramLayoutException(
            $"'{System.IO.Path.GetFileName(path)}' is a bare program image, and the {boardKey} board builds its starter from an MFME game set (.gam) only so far: open the set's .gam, or add bare-image support for this board.");
    }

    public static bool IsGam(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // The extension comparison ignores case, so ".GAM" counts. A path without an extension is
        // never a game set.
        return string.Equals(System.IO.Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase);
    }
}
