namespace Sellaren.Layout.Library.Catalogue;

/// <summary>
/// One ROM a catalogue names. The CRC is its identity: two copies of one game
/// carry the same CRC whatever either is called.
/// </summary>
public sealed record DatRom(string Name, long Size, uint Crc32);

/// <summary>
/// One set a catalogue defines: a good dump of a game, as the group that
/// preserved it named it.
/// </summary>
public sealed record DatSet
{
    /// <summary>The set's name, as the catalogue compiled it.</summary>
    public required string Name { get; init; }

    /// <summary>The game's title, with its parenthesised tags split off.</summary>
    public required string Title { get; init; }

    /// <summary>The maker the name credits, or <c>null</c>.</summary>
    public string? Maker { get; init; }

    /// <summary>The parenthesised tags other than the title, in order.</summary>
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    /// <summary>Whether the set is one of the club's preserved dumps.</summary>
    public bool IsClub { get; init; }

    /// <summary>Every ROM the set names.</summary>
    public IReadOnlyList<DatRom> Roms { get; init; } = Array.Empty<DatRom>();

    /// <summary>Splits a set's name into its title, its tags and its maker.</summary>
    public static DatSet FromName(string name, IReadOnlyList<DatRom> roms)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(roms);
        // Title, maker, tags and the club flag all come from DatSetName; Name keeps the
        // catalogue's string verbatim.
        var parsed = DatSetName.Parse(name);
        // Roms is stored as passed, not copied; the parser hands over a fresh array per game.
        // Record equality compares Tags and Roms by reference, not by content.
        return new DatSet
        {
            Name = name,
            Title = parsed.Title,
            Maker = parsed.Maker,
            Tags = parsed.Tags,
            IsClub = parsed.IsClub,
            Roms = roms
        };
    }
}
