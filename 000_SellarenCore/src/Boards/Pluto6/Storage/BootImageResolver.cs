namespace Sellaren.Core.Boards.Pluto6.Storage;

/// <summary>
/// Which image a board boots from and which program it runs. A card's boot sector
/// (<c>boot_sec.mot</c>) loads the game program; a card that booted from the network keeps the
/// program it last loaded beside the boot sector as <c>card_program.s19</c>.
/// </summary>
public static class BootImageResolver
{
    /// <summary>The boot sector a card boots from.</summary>
    public const string BootSector = "boot_sec.mot";

    /// <summary>The program a card keeps beside its boot sector.</summary>
    public const string CardProgramName = "card_program.s19";

    /// <summary>
    /// The boot image behind a pick: a folder's boot sector, or the picked file itself, as a full
    /// path. A folder without a boot sector resolves to where one would be.
    /// </summary>
    public static string Resolve(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var full = Path.GetFullPath(path);
        return Directory.Exists(full) ? Find(full, BootSector) ?? Path.Combine(full, BootSector) : full;
    }

    /// <summary>
    /// The program a boot image runs: the card program kept beside a boot sector, or the image
    /// itself, as a full path, where there is no such program.
    /// </summary>
    public static string CardProgram(string bootImage)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bootImage);
        var full = Path.GetFullPath(bootImage);
        if (!string.Equals(Path.GetFileName(full), BootSector, StringComparison.OrdinalIgnoreCase)
            || Path.GetDirectoryName(full) is not { } folder || !Directory.Exists(folder))
        {
            return full;
        }

        return Find(folder, CardProgramName) ?? full;
    }

    private static string? Find(string folder, string name)
        => Directory.EnumerateFiles(folder)
            .FirstOrDefault(file => string.Equals(Path.GetFileName(file), name, StringComparison.OrdinalIgnoreCase));
}
