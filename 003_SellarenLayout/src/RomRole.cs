namespace Sellaren.Layout;

/// <summary>
/// What a ROM a layout is bound to does. The boards name their program and sound images in their
/// own words, and each of those names stands.
/// </summary>
public enum RomRole
{
    /// <summary>The game program.</summary>
    Game,
    /// <summary>The sound program.</summary>
    Sound,
    /// <summary>The second page of a two-plane game program.</summary>
    GamePageB,
    /// <summary>A program image of a board that names it so.</summary>
    Program,
    /// <summary>The program of the board that hosts a linked cabinet.</summary>
    Master,
    /// <summary>The program of one station of a linked cabinet.</summary>
    Station,
    /// <summary>A game program seated on a linked cabinet's board.</summary>
    GameRom,
    /// <summary>The main image of a single-image layout.</summary>
    Main,
    /// <summary>The main processor's program.</summary>
    MainCpu,
    /// <summary>The first processor's program.</summary>
    CpuPrimary,
    /// <summary>A graphics program.</summary>
    Graph,
    /// <summary>A sound program of a board that names it so.</summary>
    Audio,
    /// <summary>A data image.</summary>
    Data1,
}
