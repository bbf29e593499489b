namespace Sellaren.Layout;

/// <summary>What one ROM file is built from, as far as filenames go.</summary>
public sealed record RomScan(string? GameFile, string? SoundFile, string? GamePageBFile = null);

/// <summary>
/// The filename scan a .sellaren's <c>scan</c> block is built from, kept in one place rather than retyped per
/// authoring tool.
/// </summary>
public static class RomScanner
{
    /// <summary>
    /// The roles a .sellaren's scan block names. A single file is always the game file; with more, the first file
    /// named for sound is the sound file, the first <c>*_pageb.*</c> file is the game's page-B file, and the first
    /// of the rest is the game file.
    /// </summary>
    public static RomScan Scan(IReadOnlyList<string> romFileNames)
    {
        ArgumentNullException.ThrowIfNull(romFileNames);

        if (romFileNames.Count == 0) return new RomScan(null, null);
        // A lone file is the game file even when its name says sound or page B.
        if (romFileNames.Count == 1) return new RomScan(romFileNames[0], null);

        // This is a substring match, so any name containing "snd" counts.
        var sound = romFileNames.FirstOrDefault(IsSoundName);
        var pageB = romFileNames.FirstOrDefault(IsPageBName);

        // The game file is the first name equal to neither pick. It is null when every file is
        // sound or page B, and duplicates of those names are excluded too.
        return new RomScan(
            romFileNames.FirstOrDefault(n => n != sound && n != pageB),
            SoundFile: sound,
            GamePageBFile: pageB);
    }

    private static bool IsSoundName(string fileName)
    {
        // Invariant lowering keeps the match independent of the current culture.
        var lower = fileName.ToLowerInvariant();
        return lower.Contains("snd") || lower.Contains("sound");
    }

    // A page-B file's name ends in "_pageb" before its extension.
    private static bool IsPageBName(string fileName)
        => Path.GetFileNameWithoutExtension(fileName)
            .EndsWith("_pageb", StringComparison.OrdinalIgnoreCase);
}
