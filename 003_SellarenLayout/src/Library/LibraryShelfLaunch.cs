namespace Sellaren.Layout.Library;

/// <summary>How a shelf launches as one arcade — the one place that knows which of Arcady's settings a shelf carries.</summary>
/// <remarks>
/// <para>
/// A <see cref="Sellaren.Layout.Arcade.ArcadeLibrary"/> is what Arcady persists and what every writer and reader of a
/// launch has to spell out in full. This strips away the two things a shelf does not choose (its name and its
/// machines), so the group ranker and the record a library is stored in can talk about a shelf's settings without
/// either of them having to know what a shelf is called.
/// </para>
/// </remarks>
public sealed record LibraryShelfLaunch(
    int Columns,
    int Rows,
    string Anchor,
    bool StartGeorge,
    bool Sound,
    bool IncludeStats,
    bool Transparent,
    bool DxOnly)
{
    /// <summary>How a ROM board's shelf launches — read off a library, which the ranker never sees.</summary>
    public static LibraryShelfLaunch From(Sellaren.Layout.Arcade.ArcadeLibrary library)
    {
        ArgumentNullException.ThrowIfNull(library);

        // A blank or whitespace anchor is saved as "centre", so a launch built from this always
        // names an anchor.
        return new(
            library.Columns,
            library.Rows,
            string.IsNullOrWhiteSpace(library.Anchor) ? "centre" : library.Anchor,
            library.StartGeorge,
            library.Sound,
            library.IncludeStats,
            library.Transparent,
            library.DxOnly);
    }

    /// <summary>The launch, as one arcade's worth of settings named and pointed at <paramref name="paths"/>.</summary>
    public Sellaren.Layout.Arcade.ArcadeLibrary ToArcadeLibrary(string name, IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(paths);

        // Machines gets its own list, so later changes to the caller's list do not reach the
        // library.
        return new Sellaren.Layout.Arcade.ArcadeLibrary
        {
            Name = name,
            Machines = paths.ToList(),
            Columns = Columns,
            Rows = Rows,
            Anchor = Anchor,
            StartGeorge = StartGeorge,
            Sound = Sound,
            IncludeStats = IncludeStats,
            Transparent = Transparent,
            DxOnly = DxOnly,
        };
    }
}
