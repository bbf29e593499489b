namespace Sellaren.Core.Boards.Sys5;

/// <summary>The sound hardware a System 5 board carries.</summary>
public enum Sys5SoundChip
{
    /// <summary>The program's own sound port, played as raw levels.</summary>
    Raw,

    /// <summary>A Philips SAA1099.</summary>
    Saa1099,

    /// <summary>The G003 sound card.</summary>
    G003,

    /// <summary>The G301 sound card.</summary>
    G301,
}
