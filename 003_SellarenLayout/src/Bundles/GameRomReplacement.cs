namespace Sellaren.Layout.Bundles;

public static class GameRomReplacement
{
    /// <summary>
    /// The manifest with the game ROM switched to the inserted image, paired with the file it was
    /// supplied under and the image it displaced.
    ///
    /// The digest is pinned only on the first game ROM binding; a layout naming no game ROM binding
    /// gets one added.
    /// </summary>
    public static (LayoutManifest Manifest, string GameFile, byte[] Displaced) Apply(
        LayoutManifest manifest, IDictionary<string, byte[]> roms, byte[] program)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(roms);
        ArgumentNullException.ThrowIfNull(program);

        var files = RomScanner.Scan([.. roms.Keys]);
        var gameFile = files.GameFile ?? throw new InvalidOperationException(
            "The layout carries no game ROM to replace.");
        // The roms dictionary is changed in place: the game file now holds the program, and the
        // image it held is returned so a caller can put it back.
        var displaced = roms[gameFile];
        roms[gameFile] = program;

        // Only the first game binding carries the inserted program's digest, which is what the
        // bundle log credits and what a singular consumer reads (manifest.md §7.2).
        var sha = AssetHash.Sha256Hex(program);
        var pinned = false;
        // The lambda sets pinned, and ToList runs it at once. The check below depends on that: a
        // deferred query would still see pinned as false.
        var bindings = manifest.Roms.Select(b =>
        {
            if (b.Role != RomRole.Game || pinned)
            {
                return b;
            }
            pinned = true;
            return b with { Sha256 = sha };
        }).ToList();

        // A layout naming no game binding gets one, so the inserted program's digest is declared.
        if (!pinned)
        {
            bindings.Add(new RomBinding(RomRole.Game, sha));
        }

        return (manifest with { Roms = bindings }, gameFile, displaced);
    }
}
