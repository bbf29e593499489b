namespace Sellaren.Layout.Library;

/// <summary>What a library game's play light reads. The names the wall and the detail pane give the same
/// reading stand beside one another: <see cref="Playable"/> is <see cref="Plays"/>; <see cref="Boots"/>
/// and <see cref="BootError"/> are <see cref="BootsOnly"/>; <see cref="NoBoot"/> is <see cref="NotWorking"/>;
/// <see cref="Works"/> is <see cref="NotTested"/>, a game that opens and carries no verdict.</summary>
public enum LibraryPlayStatus
{
    /// <summary>It opens, and no play-check has run.</summary>
    NotTested,
    /// <summary>A coin credited and Start turned the reels.</summary>
    Plays,
    /// <summary>It booted, but no game was seen.</summary>
    BootsOnly,
    /// <summary>It does not open, or did not boot.</summary>
    NotWorking,
    Works = NotTested,
    Playable = Plays,
    Boots = BootsOnly,
    BootError = BootsOnly,
    NoBoot = NotWorking,
}
